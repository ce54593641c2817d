/*
 * Read and write DTOs for a spare-part usage record; both carry only the owning asset's id.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.AssetManagement.AssetSparepartUsageRecords.Dtos;

public class AssetSparepartUsageRecordDto : EntityDto<Guid>
{
    public Guid AssetId { get; set; }
}

public class CreateUpdateAssetSparepartUsageRecordDto
{
    public Guid AssetId { get; set; }
}
