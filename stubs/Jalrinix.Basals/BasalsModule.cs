// Stand-in for Jalrinix.Basals: module and object mappings.
using AutoMapper;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.Basals.BaseDatas.Dtos;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;

namespace Jalrinix.Basals;

public class BasalsModule : AbpModule;

public class BasalsAutoMapperProfile : Profile
{
    public BasalsAutoMapperProfile()
    {
        CreateMap<BaseData, BaseDataDto>().Ignore(x => x.Children);
    }
}
