// Stand-in for Volo.Abp (Application.Services): the application service base and the CRUD application service.
using System.Linq.Dynamic.Core;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Auditing;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Services;

public interface IApplicationService;

public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput> : IApplicationService
{
    Task<TEntityDto> GetAsync(TKey id);
    Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);
    Task<TEntityDto> CreateAsync(TCreateInput input);
    Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);
    Task DeleteAsync(TKey id);
}

public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateUpdateInput>
    : ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateUpdateInput, TCreateUpdateInput>;

public abstract class ApplicationService : IApplicationService
{
    private IStringLocalizer? _localizer;

    public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;
    protected Type? LocalizationResource { get; set; }
    protected Type? ObjectMapperContext { get; set; }

    protected IStringLocalizer L => _localizer ??= LazyServiceProvider.LazyGetRequiredService<IStringLocalizerFactory>().Create(LocalizationResource ?? GetType());
    protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
    protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
    protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
    protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
    protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
    protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
    /// <summary>
    /// IUnitOfWork is resolved here as a required service, so this throws when none is registered;
    /// ABP instead returns the current unit of work of its unit-of-work manager, which is null
    /// outside a unit of work.
    /// </summary>
    protected IUnitOfWork? CurrentUnitOfWork => LazyServiceProvider.LazyGetRequiredService<IUnitOfWork>();
    protected ILogger Logger => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName!);
}

public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
    : ApplicationService, ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
    where TEntity : class, IEntity<TKey>
{
    protected IRepository<TEntity, TKey> Repository { get; }

    /// <summary>
    /// These policy names are never checked by any method of this stub, so every CRUD call runs
    /// without a permission check, while ABP's CrudAppService checks each set policy before the
    /// matching operation.
    /// </summary>
    protected virtual string? GetPolicyName { get; set; }
    protected virtual string? GetListPolicyName { get; set; }
    protected virtual string? CreatePolicyName { get; set; }
    protected virtual string? UpdatePolicyName { get; set; }
    protected virtual string? DeletePolicyName { get; set; }

    protected CrudAppService(IRepository<TEntity, TKey> repository) { Repository = repository; }

    public virtual async Task<TEntityDto> GetAsync(TKey id) => await MapToGetOutputDtoAsync(await Repository.GetAsync(id));

    public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
    {
        var query = await CreateFilteredQueryAsync(input);
        var totalCount = query.Count();
        if (totalCount == 0) return new PagedResultDto<TEntityDto>(0, new List<TEntityDto>());
        query = input is ISortedResultRequest { Sorting: { } sorting } && !string.IsNullOrWhiteSpace(sorting) ? query.OrderBy(sorting)
            : typeof(ICreationAuditedObject).IsAssignableFrom(typeof(TEntity)) ? query.OrderByDescending(e => ((ICreationAuditedObject)e).CreationTime)
            : query.OrderByDescending(e => e.Id);
        if (input is IPagedResultRequest paged) query = query.Skip(paged.SkipCount).Take(paged.MaxResultCount);
        return new PagedResultDto<TEntityDto>(totalCount, await MapToGetListOutputDtosAsync(query.ToList()));
    }

    public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
    {
        var entity = await MapToEntityAsync(input);
        await Repository.InsertAsync(entity, autoSave: true);
        return await MapToGetOutputDtoAsync(entity);
    }

    public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
    {
        var entity = await Repository.GetAsync(id);
        await MapToEntityAsync(input, entity);
        await Repository.UpdateAsync(entity, autoSave: true);
        return await MapToGetOutputDtoAsync(entity);
    }

    public virtual Task DeleteAsync(TKey id) => DeleteByIdAsync(id);

    protected virtual Task DeleteByIdAsync(TKey id) => Repository.DeleteAsync(id);

    protected virtual Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input) => Repository.GetQueryableAsync();

    protected virtual Task<TEntityDto> MapToGetOutputDtoAsync(TEntity entity) => Task.FromResult(MapToGetOutputDto(entity));

    protected virtual TEntityDto MapToGetOutputDto(TEntity entity) => ObjectMapper.Map<TEntity, TEntityDto>(entity);

    protected virtual Task<TEntityDto> MapToGetListOutputDtoAsync(TEntity entity) => Task.FromResult(MapToGetOutputDto(entity));

    protected virtual async Task<List<TEntityDto>> MapToGetListOutputDtosAsync(List<TEntity> entities)
    {
        var dtos = new List<TEntityDto>();
        foreach (var entity in entities) dtos.Add(await MapToGetListOutputDtoAsync(entity));
        return dtos;
    }

    protected virtual Task<TEntity> MapToEntityAsync(TCreateInput createInput)
    {
        var entity = ObjectMapper.Map<TCreateInput, TEntity>(createInput);
        if (entity is IEntity<Guid> { Id: var id } && id == Guid.Empty)
            Domain.Repositories.MemoryDb.EntityHelper.Set(entity, "Id", GuidGenerator.Create());
        return Task.FromResult(entity);
    }

    protected virtual Task MapToEntityAsync(TUpdateInput updateInput, TEntity entity)
    {
        if (updateInput is IEntityDto<TKey> entityDto) entityDto.Id = entity.Id;
        ObjectMapper.Map(updateInput, entity);
        return Task.CompletedTask;
    }
}
