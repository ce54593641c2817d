// Stand-in for Jalrinix.ExtendPropertyManagement: application services over the in-memory extend properties and templates.
using System.Linq.Dynamic.Core;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.ExtendPropertyManagement.ExtendProperties;

public interface IExtendPropertyAppService : IApplicationService
{
    Task<PagedResultDto<ExtendPropertyDto>> GetListAsync(GetExtendPropertyRequestDto input);
    Task<ExtendPropertyDto> CreateAsync(CreateUpdateExtendPropertyDto input);
    Task<ExtendPropertyDto> UpdateAsync(Guid id, CreateUpdateExtendPropertyDto input);
}

public interface IExtendPropertyTemplateAppService : IApplicationService
{
    Task<ExtendPropertyTemplateDto> GetAsync(Guid id);
    Task<PagedResultDto<ExtendPropertyTemplateDto>> GetListAsync(GetExtendPropertyTemplateInput input);
    Task<ExtendPropertyTemplateDto> CreateAsync(CreateExtendPropertyTemplateDto input);
    Task<ExtendPropertyTemplateDto> UpdateAsync(Guid id, UpdateExtendPropertyTemplateDto input);
}

public class ExtendPropertyAppService(IExtendPropertyRepository repository) : ApplicationService, IExtendPropertyAppService
{
    public async Task<PagedResultDto<ExtendPropertyDto>> GetListAsync(GetExtendPropertyRequestDto input)
    {
        var query = (await repository.GetQueryableAsync())
            .Where(x => string.IsNullOrEmpty(input.EntityTypeName) || x.EntityTypeName == input.EntityTypeName)
            .Where(x => string.IsNullOrEmpty(input.EntityId) ? string.IsNullOrEmpty(x.EntityId) : x.EntityId == input.EntityId);
        var items = query.OrderBy(string.IsNullOrWhiteSpace(input.Sorting) ? "Sort, FieldName" : input.Sorting)
            .Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
        return new PagedResultDto<ExtendPropertyDto>(query.Count(), items.Select(ToDto).ToList());
    }

    public async Task<ExtendPropertyDto> CreateAsync(CreateUpdateExtendPropertyDto input) =>
        ToDto(await repository.InsertAsync(ObjectMapper.Map(input, new ExtendProperty(GuidGenerator.Create()))));

    public async Task<ExtendPropertyDto> UpdateAsync(Guid id, CreateUpdateExtendPropertyDto input) =>
        ToDto(await repository.UpdateAsync(ObjectMapper.Map(input, await repository.GetAsync(id))));

    private ExtendPropertyDto ToDto(ExtendProperty entity) => ObjectMapper.Map<ExtendProperty, ExtendPropertyDto>(entity);
}

public class ExtendPropertyTemplateAppService(IRepository<ExtendPropertyTemplate, Guid> repository) : ApplicationService, IExtendPropertyTemplateAppService
{
    public async Task<ExtendPropertyTemplateDto> GetAsync(Guid id) => ToDto(await repository.GetAsync(id));

    public async Task<PagedResultDto<ExtendPropertyTemplateDto>> GetListAsync(GetExtendPropertyTemplateInput input)
    {
        var query = (await repository.GetQueryableAsync())
            .Where(x => string.IsNullOrEmpty(input.EntityTypeName) || x.EntityTypeName == input.EntityTypeName)
            .Where(x => string.IsNullOrEmpty(input.Filter) || x.Name.Contains(input.Filter) || (x.Description != null && x.Description.Contains(input.Filter)));
        var items = query.OrderBy(string.IsNullOrWhiteSpace(input.Sorting) ? "Name" : input.Sorting)
            .Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
        return new PagedResultDto<ExtendPropertyTemplateDto>(query.Count(), items.Select(ToDto).ToList());
    }

    public async Task<ExtendPropertyTemplateDto> CreateAsync(CreateExtendPropertyTemplateDto input) =>
        ToDto(await repository.InsertAsync(ObjectMapper.Map(input, new ExtendPropertyTemplate(GuidGenerator.Create()))));

    public async Task<ExtendPropertyTemplateDto> UpdateAsync(Guid id, UpdateExtendPropertyTemplateDto input) =>
        ToDto(await repository.UpdateAsync(ObjectMapper.Map(input, await repository.GetAsync(id))));

    private ExtendPropertyTemplateDto ToDto(ExtendPropertyTemplate entity) => ObjectMapper.Map<ExtendPropertyTemplate, ExtendPropertyTemplateDto>(entity);
}
