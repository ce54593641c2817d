// Stand-in for Jalrinix.AttachmentManagement: module and object mappings.
using AutoMapper;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.AttachmentManagement.PhotoAlbums;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;

namespace Jalrinix.AttachmentManagement;

[DependsOn(typeof(AbpAutoMapperModule))]
public class AttachmentManagementModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context) =>
        Configure<AbpAutoMapperOptions>(o => o.AddMaps<AttachmentManagementModule>(validate: true));
}

public class AttachmentManagementAutoMapperProfile : Profile
{
    public AttachmentManagementAutoMapperProfile()
    {
        CreateMap<Attachment, AttachmentDto>();
        CreateMap<PhotoAlbumItem, PhotoAlbumItemDto>();
        CreateMap<PhotoAlbum, PhotoAlbumDto>();
    }
}
