/*
 * DTOs for actions on a single asset: link records, image upload, sync and removal, linked
 * positions, coordinates, asset-to-asset links, and bulk product id updates.
 */
using System;
using System.Collections.Generic;
using Jalrinix.AttachmentManagement.Attachments;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.AssetManagement.Assets.Dtos;

public class AssetLinkDto : EntityDto<Guid>
{
    public Guid AssetId { get; set; }
    public Guid AssetLinkSourceId { get; set; }
    public string DataKey { get; set; }
    public string? Remark { get; set; }
}

public class AddAssetImageDto
{
    public Guid AssetId { get; set; }
    public AttachmentDto Attachment { get; set; }
}

public class AddAssetImagesDto
{
    public Guid AssetId { get; set; }
    /// <summary>
    /// SyncImagesAsync uses this to pass a whole set of images for one asset.
    /// </summary>
    public List<AttachmentDto> Attachments { get; set; } = new();
}

public class RemoveAssetImageDto
{
    public Guid AssetId { get; set; }
    /// <summary>
    /// Images are removed by file token alone, while adding one takes a full AttachmentDto.
    /// </summary>
    public string FileToken { get; set; }
}

public class AssetLinkedPositionsDto
{
    public Guid AssetId { get; set; }
    public List<Guid> AssetLinkedPositionIds { get; set; } = new();
}

public class CoordinateDto
{
    /// <summary>
    /// Either the code or the id can identify the asset, so both are nullable.
    /// </summary>
    public string? AssetCode { get; set; }
    public Guid? AssetId { get; set; }
    /// <summary>
    /// Coordinates are passed as strings, not numbers.
    /// </summary>
    public string Latitude { get; set; }
    public string Longitude { get; set; }
}

public class LinkAssetDto
{
    /// <summary>
    /// Each instance is one link pair; IAssetAppService takes lists of these to add or remove many
    /// links in one call.
    /// </summary>
    public Guid MainAssetId { get; set; }
    public Guid ToAssetId { get; set; }
}

public class UpdateProductIdDto
{
    public List<Guid> AssetIds { get; set; } = new();
    /// <summary>
    /// One product id is applied to every listed asset, and it may be null.
    /// </summary>
    public string? ProductId { get; set; }
}
