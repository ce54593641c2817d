/*
 * DTOs for the asset category tree. The read DTO adds code, level, child count and a nested
 * Children list. Create and update supply only the parent, category code, display name, unit and
 * description.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.AssetManagement.Assets.Dtos;

public class AssetCategoryDto : EntityDto<Guid>
{
    public Guid? ParentId { get; set; }
    public string Code { get; set; }
    public string CategoryCode { get; set; }
    public string DisplayName { get; set; }
    public int Level { get; set; }
    public int ChildrenCount { get; set; }
    public string? Unit { get; set; }
    public string? Description { get; set; }
    public string? Adscription { get; set; }
    /// <summary>
    /// Not initialized, so it can be null when children were not loaded.
    /// </summary>
    public List<AssetCategoryDto> Children { get; set; }
}

public class AssetCategoryCreateDto
{
    public Guid? ParentId { get; set; }
    public string CategoryCode { get; set; }
    public string DisplayName { get; set; }
    public string? Unit { get; set; }
    public string? Description { get; set; }
}

public class AssetCategoryUpdateDto : AssetCategoryCreateDto
{
}

public class GetAssetCategoryRequestDto : PagedAndSortedResultRequestDto
{
}

public class GetAllAssetCategoriesRequestDto
{
    public Guid? CurrentId { get; set; }
    public Guid? ParentId { get; set; }
    /// <summary>
    /// Request for the category service's GetListAllAsync: a current id, a parent id and a
    /// recursion flag.
    /// </summary>
    public bool Recursive { get; set; }
}
