/*
 * Read and template operations of the asset application service. The list and id queries run the
 * same pipeline: they check the dynamic conditions and extend-property filters, resolve asset
 * adscription keys to ids, and check the link source type. They then pass everything to the asset
 * repository and map each detailed entity through MapEntityWithDetailToDtoAsync. The change feed
 * sorts recent assets into created, updated and deleted sets within a time window. The import
 * template copies a workbook from the given root into a temp file and fills it with extra-property
 * columns, positions, organization units and an asset-type sheet.
 */
using Jalrinix.AbpExtensions.EpPlus;
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetExtraProperties.Dtos;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Jalrinix.Utility.Linqs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Linq.Dynamic.Core;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.IO;

namespace Jalrinix.AssetManagement.Assets;

/// <summary>
/// 资产信息，包括资产类型、使用部门、使用人、所属区域、负责人、资产状态、资产标签等
/// </summary>
public partial class AssetAppService : CrudAppService<Asset, AssetDto, Guid, GetAssetRequestDto, AssetCreateDto, AssetUpdateDto>, IAssetAppService
{
    /// <summary>
    /// 获取资产明细表列表
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<ListResultDto<AssetDto>> GetListAllAsync(GetListAllAssetRequestDto input)
    {
        // Each filter input is checked or converted before the repository query, so a bad
        // condition or extend property stops the call before any data is loaded.
        var conditions = CheckDynamicCondition(input.Conditions);

        var extendProperties = await CheckExtendProperties(input.ExtendProperties).ConfigureAwait(false);

        // Callers pass adscription keys, but the repository filters by id, so the keys are
        // resolved to ids here.
        var assetAdscriptionIds = await GetAssetAdscriptionIdsAsync(input.AssetAdscriptionKeys).ConfigureAwait(false);
        await CheckLinkSourceType(input).ConfigureAwait(false);

        var entities = await _assetRepository
            .GetListWithDetailAsync(
                input.Filter,
                input.Status,
                input.IsLinked,
                input.AssetLinkSourceIds,
                input.Tags,
                assetAdscriptionIds,
                extendProperties,
                conditions
            )
            .ConfigureAwait(false);

        var dtos = new List<AssetDto>();
        // Each entity is mapped and awaited one at a time, so the DTOs keep the repository's
        // order.
        foreach (var item in entities)
        {
            var dto = await MapEntityWithDetailToDtoAsync(item).ConfigureAwait(false);
            dtos.Add(dto);
        }

        return new ListResultDto<AssetDto>(dtos);
    }

    /// <summary>
    /// 获取符合条件的Id
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<List<Guid>> GetIdsAsync(GetListAllAssetRequestDto input)
    {
        // This is the same checking sequence as GetListAllAsync and feeds the repository the same
        // filters, so the ids match the assets that list would return; change both together.
        var conditions = CheckDynamicCondition(input.Conditions);
        var extendProperties = await CheckExtendProperties(input.ExtendProperties).ConfigureAwait(false);

        var assetAdscriptionIds = await GetAssetAdscriptionIdsAsync(input.AssetAdscriptionKeys).ConfigureAwait(false);
        await CheckLinkSourceType(input).ConfigureAwait(false);

        return await _assetRepository
            .GeIdsAsync(
                input.Filter,
                input.Status,
                input.IsLinked,
                input.AssetLinkSourceIds,
                input.Tags,
                assetAdscriptionIds,
                extendProperties,
                conditions
            )
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 根据设备编码获取资产信息
    /// </summary>
    /// <param name="deviceCode"></param>
    /// <returns></returns>
    public async Task<AssetDto> GetByDeviceCodeAsync(string deviceCode)
    {
        // The log line records the tenant because the lookup runs under the current tenant.
        Logger.LogInformation($"deviceCode={deviceCode} tenantId={CurrentTenant.Id}   ");
        // ABP's GetAsync throws an entity-not-found exception when no asset has this device code,
        // so a missing code never reaches the extra-property lookup.
        var asset = await _assetRepository.GetAsync(x => x.DeviceCode == deviceCode).ConfigureAwait(false);
        // The extra-property row is optional; when none exists, null goes into AssetWithDetail.
        var assetExtraProperties = await _assetExtraPropertyRepository.FirstOrDefaultAsync(x => x.AssetId == asset.Id).ConfigureAwait(false);
        return await MapEntityWithDetailToDtoAsync(new AssetWithDetail(asset, assetExtraProperties)).ConfigureAwait(false);
    }

    /// <summary>
    /// 根据资产Id批量查询
    /// </summary>
    /// <param name="assetIds"></param>
    /// <returns></returns>
    public async Task<List<AssetDto>> GetByIdsAsync(List<Guid> assetIds)
    {
        // Only the base entity is mapped here, without extra details; GetAssetsByIdsAsync is the
        // detailed variant. An empty id list yields an empty result.
        var assets = await _assetRepository.GetListAsync(x => assetIds.Contains(x.Id)).ConfigureAwait(false);
        return ObjectMapper.Map<List<Asset>, List<AssetDto>>(assets);
    }

    public async Task<ListResultDto<AssetDto>> GetAssetsByIdsAsync(GetAssetsByIdsRequestDto input)
    {
        // The repository loads the assets with their details in one call; each is then mapped in
        // order, as in the other list methods.
        var assetWithDetails = await _assetRepository.GetByIdsWithDetailAsync(input.Ids.ToArray()).ConfigureAwait(false);

        var dtos = new List<AssetDto>();
        foreach (var assetWithDetail in assetWithDetails)
        {
            var dto = await MapEntityWithDetailToDtoAsync(assetWithDetail).ConfigureAwait(false);
            dtos.Add(dto);
        }

        return new ListResultDto<AssetDto>(dtos);
    }

    /// <summary>
    /// 获取增量数据
    /// </summary>
    /// <param name="lastQueryTime">上一次查询时间</param>
    /// <returns></returns>
    public async Task<AssetChangeDetailsDto> GetAssetChangeDetailsAsync(DateTime lastQueryTime)
    {
        // The current local time becomes the window's upper bound and is returned as QueryTime, so
        // passing it back as the next lastQueryTime makes successive windows adjoin.
        var queryTime = DateTime.Now;
        var assetWithDetails = await _assetRepository.GetAssetChangeWithDetailAsync(lastQueryTime, queryTime).ConfigureAwait(false);

        var dtos = new List<AssetDto>();
        foreach (var assetWithDetail in assetWithDetails)
        {
            var dto = await MapEntityWithDetailToDtoAsync(assetWithDetail).ConfigureAwait(false);
            dtos.Add(dto);
        }

        // A DTO with a DeletionTime counts as deleted even if it was created in this window, and
        // only its id is returned.
        var delete = dtos.Where(x => x.DeletionTime != null).ToList();
        // Created means created inside the window (both ends inclusive) and not deleted. For
        // example, an asset created one minute after lastQueryTime and still live lands here, not
        // in the update list.
        var create = dtos.Where(x => x.CreationTime >= lastQueryTime && x.CreationTime <= queryTime && x.DeletionTime == null).ToList();
        // The update list is the remainder. An asset created before lastQueryTime that is still
        // live, returned by the repository for this window, counts as an update.
        var update = dtos.Where(x => !delete.Any(d => d.Id == x.Id) && !create.Any(c => c.Id == x.Id)).ToList();

        return new AssetChangeDetailsDto()
               {
                   QueryTime = queryTime,
                   Create = create,
                   Delete = delete.Select(x => x.Id).ToList(),
                   Update = update,
               };
    }

    /// <summary>
    /// 获取资产的扩展属性
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [Authorize]
    public async Task<ListResultDto<ExtendPropertyDto>> GetExtendPropertiesAsync(Guid id)
    {
        // Extend properties store the entity id as a string, so the Guid goes through the
        // manager's conversion before the comparison.
        var entityId = _extendPropertyManager.ToEntityId(id);
        // The filter is scoped to the asset type name and rejects empty entity ids, so rows
        // without an id are never matched.
        var extendPropertyList = await (await _extendPropertyRepository.GetQueryableAsync().ConfigureAwait(false))
                                     .Where(x => x.EntityTypeName == Asset.EntityTypeName)
                                     .Where(x => !string.IsNullOrEmpty(x.EntityId) && x.EntityId == entityId).ToDynamicListAsync<ExtendProperty>().ConfigureAwait(false);
        return new ListResultDto<ExtendPropertyDto>(ObjectMapper.Map<List<ExtendProperty>, List<ExtendPropertyDto>>(extendPropertyList));
    }

    /// <summary>
    /// 创建资产拓展字段
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [Authorize]
    public async Task<ExtendPropertyDto> CreateExtendPropertyAsync(CreateAssetExtendPropertyDto input)
    {
        // The creation is delegated to the general extend-property service. EntityTypeName is
        // always the asset type, and the entity id is converted through Asset.GetEntntyId, so
        // GetExtendPropertiesAsync can find the new row.
        return await _extendPropertyAppService.CreateAsync(new CreateUpdateExtendPropertyDto
                                                           {
                                                               DataType = input.DataType,
                                                               FieldName = input.FieldName,
                                                               Description = input.Description,
                                                               DisplayName = input.DisplayName,
                                                               Sort = input.Sort,
                                                               Editabled = input.Editabled,
                                                               EntityId = Asset.GetEntntyId(input.EntityId),
                                                               ListId = input.ListId,
                                                               Required = input.Required,
                                                               Value = input.Value,
                                                               MaxLimit = input.MaxLimit,
                                                               MinLimit = input.MinLimit,
                                                               EntityTypeName = Asset.EntityTypeName,
                                                           })
                                              .ConfigureAwait(false);
    }

    /// <summary>
    /// 更新资产拓展字段
    /// </summary>
    /// <param name="id"></param>
    /// <param name="input"></param>
    /// <returns></returns>
    [Authorize]
    public async Task<ExtendPropertyDto> UpdateExtendPropertyAsync(Guid id, UpdateAssetExtendPropertyDto input)
    {
        // A null EntityId is passed on as null instead of being converted; every other field is
        // copied as given, and the type name is pinned to assets as on creation.
        return await _extendPropertyAppService.UpdateAsync(id, new CreateUpdateExtendPropertyDto
                                                               {
                                                                   DataType = input.DataType,
                                                                   FieldName = input.FieldName,
                                                                   Description = input.Description,
                                                                   DisplayName = input.DisplayName,
                                                                   Sort = input.Sort,
                                                                   Editabled = input.Editabled,
                                                                   EntityId = input.EntityId == null ? null : Asset.GetEntntyId(input.EntityId.Value),
                                                                   ListId = input.ListId,
                                                                   Required = input.Required,
                                                                   Value = input.Value,
                                                                   MaxLimit = input.MaxLimit,
                                                                   MinLimit = input.MinLimit,
                                                                   EntityTypeName = Asset.EntityTypeName
                                                               })
                                              .ConfigureAwait(false);
    }

    /// <summary>
    /// 获取资产导入模板表
    /// </summary>
    /// <param name="root"></param>
    /// <returns></returns>
    [Authorize]
    public async Task<FileDto> GetAssetImportTemplateAsync(string root)
    {
        // When the template file is missing, the method returns null instead of throwing.
        var path = Path.Combine(root, AssetTemplateFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        // Every request gets its own file, named by a fresh Guid in a temp folder under the root,
        // so concurrent downloads do not overwrite each other.
        var temp = Path.Combine(root, "temp");
        DirectoryHelper.CreateIfNotExists(temp);

        var tempPath = Path.Combine(temp, GuidGenerator.Create().ToString());

        try
        {
            // The temp file is created first, so the catch block can remove it if any later step
            // fails, and the exception is rethrown after logging.
            File.Copy(path, tempPath);

            // The lookup data is loaded before the package opens, so the package only stays open
            // while the sheets are written.
            var positions = await GetBaseDataDtosByCategoryAsync("positions").ConfigureAwait(false);
            var assetAdscriptions = await _assetAdscriptionRepository.GetListAllAsync(null, null, false).ConfigureAwait(false);

            // The package reads the original template and is saved under the temp path, so the
            // template at the root is not written to.
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                // The extra-property columns go into the first worksheet. Positions, organization
                // units and asset types are then written by the helper methods.
                await SetAssetExtraPropertiesToExcel(package).ConfigureAwait(false);

                SetPositionsToExcel(package, positions);
                await SetOrganizationUnitsToExcel(package).ConfigureAwait(false);
                SetAdscriptionsToExcel(package, assetAdscriptions);

                package.SaveAs(new FileInfo(tempPath));
            }
        }
        catch (Exception e)
        {
            FileHelper.DeleteIfExists(tempPath);
            Logger.LogException(e);
            throw;
        }

        // The file name returned is the Guid name; the spreadsheet content type tells the client
        // it is an xlsx file.
        return new FileDto
               {
                   FilePath = tempPath,
                   FileName = Path.GetFileName(tempPath),
                   FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
               };
    }

    /// <summary>
    /// The first worksheet gets one column per enabled extra property, starting at BeginColIdx. The
    /// display name goes one row above StartIdx and the field name on StartIdx. For example, with
    /// StartIdx 3, BeginColIdx 10 and two properties, rows 2 and 3 of columns 10 and 11 are filled.
    /// StartIdx must be at least 2, since EPPlus rows start at 1.
    /// </summary>
    private async Task SetAssetExtraPropertiesToExcel(ExcelPackage package)
    {
        var worksheet = package.Workbook.Worksheets[0];
        var extendProperties = await _assetExtraPropertyConfigManager.GetEnabledExtendPropertiesAsync().ConfigureAwait(false);

        var row = Options.StartIdx;
        var col = Options.BeginColIdx;
        for (var i = 0; i < extendProperties.Count; i++)
        {
            var extendProperty = extendProperties[i];
            worksheet.Cells[row - 1, i + col].Value = extendProperty.DisplayName;
            worksheet.Cells[row, i + col].Value = extendProperty.FieldName;
        }
    }

    private static void SetAdscriptionsToExcel(
        ExcelPackage package,
        List<AssetAdscription> assetAdscriptions
    )
    {
        // A separate sheet lists the asset types. It has a merged title across columns 1 to 4 in
        // row 1 and bold headers for id, name, code and description in row 2.
        var worksheet = package.Workbook.Worksheets.Add("资产类型");

        worksheet.Cells[1, 1, 1, 4].Merge = true;
        worksheet.Cells[1, 1, 1, 4].Value = "资产类型数据";
        worksheet.Cells[1, 1, 1, 4].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

        worksheet.Cells[2, 1, 2, 4].Style.Font.Bold = true;
        worksheet.Cells[2, 1].Value = "ID";
        worksheet.Cells[2, 2].Value = "名称";
        worksheet.Cells[2, 3].Value = "编码";
        worksheet.Cells[2, 4].Value = "说明";
        // The data starts on row 3: item i goes on row 2 + i + 1, so the first item is on row 3
        // and the tenth on row 12. The id is written as text so spreadsheet tools keep it intact.
        for (var i = 0; i < assetAdscriptions.Count; i++)
        {
            var item = assetAdscriptions[i];
            worksheet.Cells[2 + i + 1, 1].Value = item.Id.ToString();
            worksheet.Cells[2 + i + 1, 2].Value = item.Name.ToString();
            worksheet.Cells[2 + i + 1, 3].Value = item.Key.ToString();
            worksheet.Cells[2 + i + 1, 4].Value = item.Description;
        }
    }

}
