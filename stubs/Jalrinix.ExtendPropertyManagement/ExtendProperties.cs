// Stand-in for Jalrinix.ExtendPropertyManagement: extend-property and template entities, data types, repository, manager.
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.ExtendPropertyManagement.ExtendProperties;

public class ExtendProperty : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string EntityTypeName { get; set; }
    public virtual string? EntityId { get; set; }
    public virtual string FieldName { get; set; }
    public virtual string Code => FieldName;
    public virtual string DisplayName { get; set; }
    public virtual string? Description { get; set; }
    public virtual string DataType { get; set; }
    public virtual string? DataTypeId { get; set; }
    public virtual string? ListId { get; set; }
    public virtual string? Value { get; set; }
    public virtual int Sort { get; set; }
    public virtual bool Editabled { get; set; }
    public virtual bool Required { get; set; }
    public virtual int? MaxLimit { get; set; }
    public virtual int? MinLimit { get; set; }

    protected ExtendProperty() { }
    public ExtendProperty(Guid id) : base(id) { }
}

public class ExtendPropertyTemplate : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Name { get; set; }
    public virtual string? Description { get; set; }
    public virtual string EntityTypeName { get; set; }
    public virtual List<Guid> Properties { get; set; } = new();

    protected ExtendPropertyTemplate() { }
    public ExtendPropertyTemplate(Guid id) : base(id) { }
}

// One family for export (User/FlexOrganization/BaseData) and import (…Single): same values, so both paths agree.
public static class ExtendPropertyDataTypes
{
    public const string User = "User";
    public const string UserSingle = User;
    public const string MultiUser = "MultiUser";
    public const string FlexOrganization = "Department";
    public const string DepartmentSingle = FlexOrganization;
    public const string BaseData = "BaseData";
    public const string BaseDataSingle = BaseData;
    public const string Person = "Person";
    public const string Quote = "Quote";
}

public interface IExtendPropertyRepository : IRepository<ExtendProperty, Guid>
{
    Task<List<ExtendProperty>> GetListByIdAsync(IEnumerable<Guid> ids);
}

public class ExtendPropertyRepository : MemoryDbRepository<ExtendProperty, Guid>, IExtendPropertyRepository
{
    public async Task<List<ExtendProperty>> GetListByIdAsync(IEnumerable<Guid> ids)
    {
        var set = ids?.ToHashSet() ?? new();
        return (await GetQueryableAsync()).Where(x => set.Contains(x.Id)).OrderBy(x => x.Sort).ToList();
    }
}

public interface IExtendPropertyManager
{
    string ToEntityId(Guid id);
}

public class ExtendPropertyManager : DomainService, IExtendPropertyManager
{
    public string ToEntityId(Guid id) => id.ToString();
}
