/*
 * Read and write shapes for one recorded change to an asset's extra property. Either value may be
 * null, and the read DTO adds creation audit fields from its ABP base class.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.AssetManagement.AssetExtraProperties.Dtos;

public class AssetExtraPropertyChangeDto : CreationAuditedEntityDto<Guid>
{
    public Guid AssetId { get; set; }
    public string FieldName { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
}

public class CreateUpdateAssetExtraPropertyChangeDto
{
    public Guid AssetId { get; set; }
    public string FieldName { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
}
