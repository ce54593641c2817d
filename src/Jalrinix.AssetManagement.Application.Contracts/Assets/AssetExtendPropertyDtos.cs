/*
 * DTOs for asset extend properties and their templates. The read DTO adds enablement and
 * adscription data to the shared ExtendPropertyDto, and the create and update shapes mirror each
 * other. Two setter DTOs choose the active properties, one from a template and one from an
 * explicit id list.
 */
using System;
using System.Collections.Generic;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.AssetManagement.Assets;

public class AssetExtendPropertyDto : ExtendPropertyDto
{
    public bool IsEnable { get; set; }
    /// <summary>
    /// Starts as an empty dictionary rather than null.
    /// </summary>
    public Dictionary<string, string> Adscriptions { get; set; } = new();
    public Guid? AdscriptionId { get; set; }
    public string? AdscriptionName { get; set; }
}

public class CreateAssetExtendPropertyDto
{
    public string DataType { get; set; }
    public string FieldName { get; set; }
    public string? Description { get; set; }
    public string DisplayName { get; set; }
    public int Sort { get; set; }
    public bool Editabled { get; set; }
    /// <summary>
    /// EntityId is required on create but nullable on update; this is the only type difference
    /// between the two shapes.
    /// </summary>
    public Guid EntityId { get; set; }
    public string? ListId { get; set; }
    public bool Required { get; set; }
    public string? Value { get; set; }
    /// <summary>
    /// Both limits are nullable, so either bound can be left unset.
    /// </summary>
    public int? MaxLimit { get; set; }
    public int? MinLimit { get; set; }
    public string? DataTypeId { get; set; }
}

public class UpdateAssetExtendPropertyDto
{
    public string DataType { get; set; }
    public string FieldName { get; set; }
    public string? Description { get; set; }
    public string DisplayName { get; set; }
    public int Sort { get; set; }
    public bool Editabled { get; set; }
    public Guid? EntityId { get; set; }
    public string? ListId { get; set; }
    public bool Required { get; set; }
    public string? Value { get; set; }
    public int? MaxLimit { get; set; }
    public int? MinLimit { get; set; }
    public string? DataTypeId { get; set; }
}

public class SetAssetExtraPropertiesByTemplateDto
{
    public Guid ExtendPropertyTemplateId { get; set; }
    /// <summary>
    /// SetAssetExtraPropertiesDto carries the same flag and the same optional adscription id, but
    /// takes an id list in place of this template id.
    /// </summary>
    public bool DisableNotContains { get; set; }
    public Guid? AdscriptionId { get; set; }
}

public class SetAssetExtraPropertiesDto
{
    /// <summary>
    /// Extend property ids chosen directly instead of through a template.
    /// </summary>
    public List<Guid> ExtraProperties { get; set; } = new();
    public bool DisableNotContains { get; set; }
    public Guid? AdscriptionId { get; set; }
}

public class GetAssetExtendPropertiesRequestDto : PagedAndSortedResultRequestDto
{
}

/// <summary>
/// Unlike GetAssetExtendPropertiesRequestDto, this request also carries a text Filter.
/// </summary>
public class GetAssetExtendPropertyTemplateRequestDto : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
}

public class CreateAssetExtendPropertyTemplateDto
{
    public string Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Holds the extend property ids included in the template; the update DTO reuses this shape.
    /// </summary>
    public List<Guid> Properties { get; set; } = new();
}

public class UpdateAssetExtendPropertyTemplateDto : CreateAssetExtendPropertyTemplateDto
{
}
