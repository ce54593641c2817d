/*
 * Named group of extra-property column names for one asset business area, with in-memory
 * repository storage. Members are kept unique per column name.
 */
using Jalrinix.AssetManagement.Assets;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.AssetExtraPropertyGroups;

public class AssetExtraPropertyGroup : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string Name { get; set; }
    public AssetBusiness Business { get; set; }
    public List<AssetExtraPropertyGroupMember> Members { get; protected set; } = new();

    /// <summary>
    /// A column that is already a member is ignored. The new member takes the group's Id as it is
    /// at the time of the call.
    /// </summary>
    public void AddMember(string columnName)
    {
        if (Members.All(x => x.ColumnName != columnName))
        {
            Members.Add(new AssetExtraPropertyGroupMember(Id, columnName));
        }
    }

    public void RemoveMember(string columnName) => Members.RemoveAll(x => x.ColumnName == columnName);
}

public class AssetExtraPropertyGroupMember(Guid groupId, string columnName) : Entity
{
    public Guid GroupId { get; protected set; } = groupId;
    public string ColumnName { get; protected set; } = columnName;

    /// <summary>
    /// The key is the pair of group and column, matching the uniqueness that AddMember keeps.
    /// </summary>
    public override object?[] GetKeys() => [GroupId, ColumnName];
}

public interface IAssetExtraPropertyGroupRepository : IRepository<AssetExtraPropertyGroup, Guid>
{
}

public class AssetExtraPropertyGroupRepository : MemoryDbRepository<AssetExtraPropertyGroup, Guid>, IAssetExtraPropertyGroupRepository
{
}
