/*
 * Entity linking a spare-part usage record to an asset by id.
 */
using Volo.Abp.Domain.Entities;

namespace Jalrinix.AssetManagement.AssetSparepartUsageRecords;

public class AssetSparepartUsageRecord : Entity<Guid>
{
    public Guid AssetId { get; set; }
}
