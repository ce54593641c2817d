/*
 * Named external source that assets can be linked to, with an enabled flag, plus the enum for
 * filtering assets by link state.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.AssetLinks;

public class AssetLinkSource : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string Name { get; set; }
    public bool IsEnabled { get; set; }
    public string? Description { get; set; }
}

public enum AssetLinkSourceType
{
    All,
    NotLinked,
    IsLinked,
    /// <summary>
    /// Aliases share values with the first three members. NotBind equals All (0), NotDetected
    /// equals NotLinked (1), and Detected equals IsLinked (2).
    /// </summary>
    NotBind = All,
    NotDetected = NotLinked,
    Detected = IsLinked
}
