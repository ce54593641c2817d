/*
 * Creation-audited record that ties an asset to an external link source through a data key.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.AssetLinks;

public class AssetLink : CreationAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid AssetId { get; protected set; }
    public Guid AssetLinkSourceId { get; protected set; }
    public string DataKey { get; protected set; }
    public string? Remark { get; protected set; }
    /// <summary>
    /// Navigation property that the constructor leaves unset. AssetLinkRepository.WithDetailsAsync
    /// fills it.
    /// </summary>
    public AssetLinkSource? Source { get; set; }

    protected AssetLink() { }

    public AssetLink(Guid id, Guid assetId, Guid assetLinkSourceId, string dataKey, string? remark) : base(id)
    {
        AssetId = assetId;
        AssetLinkSourceId = assetLinkSourceId;
        DataKey = dataKey;
        Remark = remark;
    }
}
