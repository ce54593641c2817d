// Stand-in for Jalrinix.AttachmentManagement: module and object mappings.
using AutoMapper;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.AttachmentManagement.PhotoAlbums;
using Volo.Abp.Modularity;

namespace Jalrinix.AttachmentManagement;

public class AttachmentManagementModule : AbpModule;

public class AttachmentManagementAutoMapperProfile : Profile
{
    public AttachmentManagementAutoMapperProfile()
    {
        CreateMap<Attachment, AttachmentDto>();
        CreateMap<PhotoAlbumItem, PhotoAlbumItemDto>();
        CreateMap<PhotoAlbum, PhotoAlbumDto>();
    }
}
