// Stand-in for Jalrinix.ExtendPropertyManagement: module and object mappings.
using AutoMapper;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;

namespace Jalrinix.ExtendPropertyManagement;

// Adds the maps of every stand-in module: they all live in this one assembly.
[DependsOn(typeof(AbpAutoMapperModule))]
public class ExtendPropertyManagementApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context) =>
        Configure<AbpAutoMapperOptions>(o => o.AddMaps<ExtendPropertyManagementApplicationModule>(validate: true));
}

public class ExtendPropertyManagementAutoMapperProfile : Profile
{
    public ExtendPropertyManagementAutoMapperProfile()
    {
        CreateMap<ExtendProperty, ExtendPropertyDto>();
        CreateMap<CreateUpdateExtendPropertyDto, ExtendProperty>(MemberList.Source);
        CreateMap<ExtendPropertyTemplate, ExtendPropertyTemplateDto>();
        CreateMap<CreateExtendPropertyTemplateDto, ExtendPropertyTemplate>(MemberList.Source);
        CreateMap<UpdateExtendPropertyTemplateDto, ExtendPropertyTemplate>(MemberList.Source);
    }
}
