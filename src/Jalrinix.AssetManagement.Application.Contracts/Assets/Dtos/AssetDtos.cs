/*
 * DTOs for assets. They include a full read DTO with related tags, category, albums, attachments,
 * links, positions and adscriptions, and an update DTO. A create DTO also accepts codes and
 * organization unit names as text. The file adds filter and paging requests, plus result shapes
 * for change polling, import and export. Extra properties travel as lists of
 * ExtendPropertyDescriptorDto, which ExtendPropertyDescriptorExtensions converts to and from
 * dictionaries keyed by field name.
 */
using System;
using System.Collections.Generic;
using Jalrinix.AssetManagement.AssetAdscriptions.Dtos;
using Jalrinix.AssetManagement.AssetExtraProperties.Dtos;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Tags.Dtos;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.AttachmentManagement.PhotoAlbums;
using Jalrinix.Utility.Linqs;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.AssetManagement.Assets.Dtos;

public class AssetDto : FullAuditedEntityDto<Guid>
{
    /// <summary>
    /// Code and AssetCode are separate fields: AssetCode is settable through AssetUpdateDto, while
    /// Code appears only on AssetCreateDto.
    /// </summary>
    public string Code { get; set; }
    public string AssetCode { get; set; }
    public string Name { get; set; }
    public AssetStatus Status { get; set; }
    public bool IsVirtual { get; set; }
    public bool IsCrucial { get; set; }
    public string? DeviceCode { get; set; }
    /// <summary>
    /// A single string of adscription keys; the matching adscription objects are listed in
    /// AssetAdscriptions.
    /// </summary>
    public string AssetAdscriptionKeys { get; set; }
    public string? Specification { get; set; }
    public string? Factory { get; set; }
    public string? UnitNumber { get; set; }
    public string? Country { get; set; }
    public string? Supplier { get; set; }
    public string? Sequence { get; set; }
    public DateTime? EnableDate { get; set; }
    public DateTime? ExpireDate { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? UsageOrganizationUnitId { get; set; }
    public Guid? ManageOrganizationUnitId { get; set; }
    public Guid? BelongToOrganizationUnitId { get; set; }
    public string? PlaceOfStorage { get; set; }
    public string? UsageUser { get; set; }
    public string? OperatorUser { get; set; }
    public string? Description { get; set; }
    public bool IsInStore { get; set; }
    public string? ProductId { get; set; }
    public Guid? AssetScrapId { get; set; }
    /// <summary>
    /// Every list property on this DTO starts empty, not null.
    /// </summary>
    public List<ExtendPropertyDescriptorDto> ExtraProperties { get; set; } = new();
    public string? FileTokens { get; set; }
    public List<TagDto> Tags { get; set; } = new();
    public AssetCategoryDto? AssetCategory { get; set; }
    public List<PhotoAlbumDto> PhotoAlbums { get; set; } = new();
    public List<AttachmentDto> Attachments { get; set; } = new();
    public List<AssetLinkDto> AssetLinks { get; set; } = new();
    /// <summary>
    /// Position ids, the same kind of ids that AddLinkedPositionsAsync and
    /// RemoveLinkedPositionsAsync take.
    /// </summary>
    public List<Guid> LinkedPositions { get; set; } = new();
    public List<AssetAdscriptionDto> AssetAdscriptions { get; set; } = new();
}

/// <summary>
/// Holds the editable fields; AssetCreateDto extends it, so every field here is also accepted on
/// create.
/// </summary>
public class AssetUpdateDto
{
    /// <summary>
    /// Nullable here, although it is non-nullable on AssetDto.
    /// </summary>
    public string? AssetCode { get; set; }
    public string Name { get; set; }
    public AssetStatus Status { get; set; }
    public bool IsVirtual { get; set; }
    public bool IsCrucial { get; set; }
    public string? DeviceCode { get; set; }
    public string? AssetAdscriptionKeys { get; set; }
    /// <summary>
    /// Has no counterpart on AssetDto and appears only in requests.
    /// </summary>
    public string? LinkSourceName { get; set; }
    public string? Specification { get; set; }
    public string? Factory { get; set; }
    public string? UnitNumber { get; set; }
    public string? Country { get; set; }
    public string? Supplier { get; set; }
    public string? Sequence { get; set; }
    public DateTime? EnableDate { get; set; }
    public DateTime? ExpireDate { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? UsageOrganizationUnitId { get; set; }
    public Guid? ManageOrganizationUnitId { get; set; }
    public Guid? BelongToOrganizationUnitId { get; set; }
    public string? PlaceOfStorage { get; set; }
    public string? UsageUser { get; set; }
    public string? OperatorUser { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Tags are sent as plain strings but come back as TagDto objects; the list itself is nullable.
    /// </summary>
    public List<string>? Tags { get; set; }
    /// <summary>
    /// Starts as an empty list; ExtendPropertyDescriptorExtensions.Convert turns it into a
    /// dictionary and drops blank field names.
    /// </summary>
    public List<ExtendPropertyDescriptorDto> ExtraProperties { get; set; } = new();
}

/// <summary>
/// Adds codes and organization unit names as text alongside the inherited id fields, so a create
/// request can name a category or organization unit by text as well as by id.
/// </summary>
public class AssetCreateDto : AssetUpdateDto
{
    public string? Code { get; set; }
    public string? CategoryCode { get; set; }
    public string? UsageOrganizationUnit { get; set; }
    public string? ManageOrganizationUnit { get; set; }
    public string? BelongToOrganizationUnit { get; set; }
}

public class SearchExtendPropertyInput
{
    public string FieldName { get; set; }
    public string Value { get; set; }
}

/// <summary>
/// Filter set used by GetListAllAsync, GetIdsAsync and ExportExcelAssetDataAsync, and inherited by
/// the paged request.
/// </summary>
public class GetListAllAssetRequestDto
{
    public string? Filter { get; set; }
    public AssetStatus? Status { get; set; }
    public List<string>? Tags { get; set; }
    public bool? IsLinked { get; set; }
    public List<Guid>? AssetLinkSourceIds { get; set; }
    public AssetLinkSourceType? LinkSourceType { get; set; }
    public string? AssetAdscriptionKeys { get; set; }
    /// <summary>
    /// Conditions use DynamicCondition from Jalrinix.Utility.Linqs.
    /// </summary>
    public List<DynamicCondition>? Conditions { get; set; }
    /// <summary>
    /// The type is nullable, but the property is initialized to an empty list.
    /// </summary>
    public List<SearchExtendPropertyInput>? ExtendProperties { get; set; } = new();
}

/// <summary>
/// Implements IPagedResultRequest directly rather than deriving from ABP's paged DTOs. Paging
/// therefore uses its own SkipCount and MaxResultCount, and sorting comes in as Sorting1 and
/// Sorting2 rather than a single Sorting.
/// </summary>
public class GetAssetRequestDto : GetListAllAssetRequestDto, IPagedResultRequest
{
    public int SkipCount { get; set; }
    /// <summary>
    /// With the default of 10, a SkipCount of 20 requests the third page of ten items.
    /// </summary>
    public int MaxResultCount { get; set; } = 10;
    public string? Sorting1 { get; set; }
    public string? Sorting2 { get; set; }
}

public class GetAssetsByIdsRequestDto
{
    public List<Guid> Ids { get; set; } = new();
}

public class DeleteManyInput
{
    public List<Guid> AssetIds { get; set; } = new();
}

/// <summary>
/// Holds the changes since a given time: created and updated assets in full, deleted assets by id
/// only, plus a QueryTime.
/// </summary>
public class AssetChangeDetailsDto
{
    public DateTime QueryTime { get; set; }
    public List<AssetDto> Create { get; set; } = new();
    public List<AssetDto> Update { get; set; } = new();
    public List<Guid> Delete { get; set; } = new();
}

public class ImportAssetResultDto
{
    /// <summary>
    /// Expression-bodied, so each read returns a new instance, and errors never build up in a
    /// shared result across imports.
    /// </summary>
    public static ImportAssetResultDto Success => new();
    public List<string> Errors { get; set; } = new();
    /// <summary>
    /// True only while Errors is empty; a single AddError call makes it false.
    /// </summary>
    public bool Successed => Errors.Count == 0;
    public void AddError(string error) => Errors.Add(error);
}

public class ExportAssetExtraFieldDto
{
    public string DisplayName { get; set; }
    public string FieldName { get; set; }
    public string DataType { get; set; }
    public int FieldCol { get; set; }
}
