/*
 * Creation-audited record of one extra-property field change on an asset, with the old and new
 * values as strings.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace Jalrinix.AssetManagement.AssetExtraProperties;

public class AssetExtraPropertyChange : CreationAuditedEntity<Guid>
{
    public Guid AssetId { get; set; }
    public string FieldName { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
}
