/*
 * Contracts for the asset service and the asset category service. Beyond CRUD, assets can be
 * filtered in paged and unpaged forms, fetched by ids or device code, polled for changes, and
 * imported or exported. They can also be edited through images, linked positions, coordinates,
 * asset links and product ids. AssetImportsArgs bundles a batch of create DTOs with the tenant and
 * the importing user.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions.EpPlus;
using Jalrinix.AbpExtensions.EpPlusExtensions;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.Assets;

/// <summary>
/// GetListAsync, inherited from the CRUD base, takes the paged GetAssetRequestDto; the unpaged
/// calls below take its base type, GetListAllAssetRequestDto.
/// </summary>
public interface IAssetAppService : ICrudAppService<AssetDto, Guid, GetAssetRequestDto, AssetCreateDto, AssetUpdateDto>
{
    Task DeleteByIdsAsync(DeleteManyInput input);
    Task<ListResultDto<AssetDto>> GetListAllAsync(GetListAllAssetRequestDto input);
    /// <summary>
    /// Uses the same filter as GetListAllAsync but returns only ids.
    /// </summary>
    Task<List<Guid>> GetIdsAsync(GetListAllAssetRequestDto input);
    Task<AssetDto> GetByDeviceCodeAsync(string deviceCode);
    /// <summary>
    /// Takes a bare id list and returns a bare list, whereas GetAssetsByIdsAsync takes the ids
    /// inside a request DTO and returns a ListResultDto.
    /// </summary>
    Task<List<AssetDto>> GetByIdsAsync(List<Guid> assetIds);
    Task<ListResultDto<AssetDto>> GetAssetsByIdsAsync(GetAssetsByIdsRequestDto input);
    /// <summary>
    /// The result carries its own QueryTime alongside the created, updated and deleted assets.
    /// </summary>
    Task<AssetChangeDetailsDto> GetAssetChangeDetailsAsync(DateTime lastQueryTime);
    Task<ListResultDto<ExtendPropertyDto>> GetExtendPropertiesAsync(Guid id);
    Task<ExtendPropertyDto> CreateExtendPropertyAsync(CreateAssetExtendPropertyDto input);
    Task<ExtendPropertyDto> UpdateExtendPropertyAsync(Guid id, UpdateAssetExtendPropertyDto input);
    Task<FileDto> GetAssetImportTemplateAsync(string root);
    /// <summary>
    /// Takes the unpaged filter, so the export is not limited by a page size.
    /// </summary>
    Task<FileDto> ExportExcelAssetDataAsync(GetListAllAssetRequestDto input);
    /// <summary>
    /// Reports problems as a list of error strings in ImportAssetResultDto, with Successed showing
    /// whether that list is empty.
    /// </summary>
    Task<ImportAssetResultDto> ImportWithBase64Async(Base64Dto base64Dto);
    Task UpdateCodesAsync();
    Task UploadImageAsync(AddAssetImageDto input);
    Task RemoveImageAsync(RemoveAssetImageDto input);
    Task<ListResultDto<AttachmentDto>> GetImagesAsync(Guid id);
    Task SyncImagesAsync(AddAssetImagesDto input);
    Task AddLinkedPositionsAsync(AssetLinkedPositionsDto input);
    Task RemoveLinkedPositionsAsync(AssetLinkedPositionsDto input);
    Task<AssetDto> UpdateCoordinateAsync(CoordinateDto input);
    /// <summary>
    /// Both link calls take lists of main and target pairs, so many links can change in one call.
    /// </summary>
    Task AddLinkAssetAsync(List<LinkAssetDto> linkAssets);
    Task RemoveLinkAssetAsync(List<LinkAssetDto> linkAssets);
    Task<ListResultDto<AssetDto>> GetLinkAssetAsync(Guid assetId);
    Task UpdateProductIdAsync(UpdateProductIdDto input);
    Task<AssetDto> LookupAsync(Guid id);
}

public interface IAssetCategoryAppService : ICrudAppService<AssetCategoryDto, Guid, GetAssetCategoryRequestDto, AssetCategoryCreateDto, AssetCategoryUpdateDto>
{
    /// <summary>
    /// Takes GetAllAssetCategoriesRequestDto rather than a paged request.
    /// </summary>
    Task<ListResultDto<AssetCategoryDto>> GetListAllAsync(GetAllAssetCategoriesRequestDto input);
}

/// <summary>
/// Carries a batch of assets to import, together with a tenant id that may be null and the
/// importing user's id.
/// </summary>
public class AssetImportsArgs
{
    public Guid? TenantId { get; set; }
    public Guid ImportUserId { get; set; }
    public List<AssetCreateDto> Assets { get; set; } = new();
}
