// Stand-in for Jalrinix.Basals: base data (e.g. category "positions" = storage locations) kept as a tree per category.
using Jalrinix.Basals.BaseDatas.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.Basals.BaseDatas;

public class BaseData : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Category { get; set; }
    public virtual string Code { get; set; }
    public virtual string Name { get; set; }
    public virtual string FullName { get; set; }
    public virtual Guid? ParentId { get; set; }

    protected BaseData() { }

    public BaseData(Guid id, string category, string code, string name, string fullName, Guid? parentId = null) : base(id)
    {
        Category = category;
        Code = code;
        Name = name;
        FullName = fullName;
        ParentId = parentId;
    }
}

public interface IBaseDataAppService : IApplicationService
{
    Task<ListResultDto<BaseDataDto>> GetListByCategoryAsync(GetListByCategoryInput input);
    Task<BaseDataDto?> FindAsync(Guid id);
    Task<BaseDataDto?> GetByFullNameAsync(GetByFullNameInput input);
}

public class BaseDataAppService(IRepository<BaseData, Guid> repository) : ApplicationService, IBaseDataAppService
{
    public async Task<ListResultDto<BaseDataDto>> GetListByCategoryAsync(GetListByCategoryInput input)
    {
        var dtos = ObjectMapper.Map<List<BaseData>, List<BaseDataDto>>(
            (await repository.GetListAsync(x => x.Category == input.Category)).OrderBy(x => x.Code).ToList());
        foreach (var dto in dtos)
        {
            dto.Children = dtos.Where(x => x.ParentId == dto.Id).ToList();
        }
        return new ListResultDto<BaseDataDto>(dtos.Where(x => x.ParentId == null || dtos.All(p => p.Id != x.ParentId)).ToList());
    }

    public async Task<BaseDataDto?> FindAsync(Guid id) => Map(await repository.FindAsync(id));

    public async Task<BaseDataDto?> GetByFullNameAsync(GetByFullNameInput input) =>
        Map(await repository.FirstOrDefaultAsync(x => x.Category == input.Category && x.FullName == input.FullName));

    private BaseDataDto? Map(BaseData? entity) => entity == null ? null : ObjectMapper.Map<BaseData, BaseDataDto>(entity);
}
