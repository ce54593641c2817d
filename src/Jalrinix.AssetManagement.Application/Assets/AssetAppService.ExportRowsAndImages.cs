/*
 * Exports assets into the first worksheet of an Excel package, fills in codes for assets that have
 * none, and manages asset photos. For export, SetAssetDataToExcel first calls
 * SetAssetExtraPropertiesDataToExcel, which writes the headers for the extended-property columns
 * and returns each field's column. It then writes one row per asset, turning ids into readable
 * names using user, organization, position and base-data lists. The image methods all address one
 * photo album, keyed by the asset entity type name, the asset id as a string and
 * "PhotoAlbum.Assets".
 */
using Jalrinix.AssetManagement.AssetExtraProperties;
using Jalrinix.AssetManagement.Assets.Dtos;
using Microsoft.AspNetCore.Authorization;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.AttachmentManagement.PhotoAlbums;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.Basals.BaseDatas.Dtos;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.Users;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Users;
using System.Linq.Dynamic.Core;
using System.Dynamic;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Uow;
using System.Linq.Expressions;
using Microsoft.Extensions.Options;
using OfficeOpenXml;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp;

namespace Jalrinix.AssetManagement.Assets;

public partial class AssetAppService : CrudAppService<Asset, AssetDto, Guid, GetAssetRequestDto, AssetCreateDto, AssetUpdateDto>, IAssetAppService
{
    /// <summary>
    /// Writes each asset in items to its own row, with the fixed fields in columns 1 to 22 and
    /// extended properties in the columns from the header mapping. The caller supplies positions
    /// and assetAdscriptions, which serve only as in-memory lookup lists.
    /// </summary>
    private async Task SetAssetDataToExcel(ExcelPackage package, List<AssetDto> items, int start = 3, List<BaseDataDto> positions = null, List<AssetAdscriptions.AssetAdscription> assetAdscriptions = null)
    {
        // The extended-property headers are written before any rows so that each field's FieldCol
        // is known when values are placed.
        var fieldDtos = await SetAssetExtraPropertiesDataToExcel(package).ConfigureAwait(false);

        var baseDataAppService = LazyServiceProvider.LazyGetRequiredService<IBaseDataAppService>();

        // Caches base-data records found during this export, so an id repeated across rows is
        // fetched from the service only once.
        var baseDatadtos = new List<BaseDataDto>();

        // All users and organization units are loaded once, up front, and then searched in memory
        // for every row instead of being queried per row.
        var userDtos = (await LazyServiceProvider.LazyGetRequiredService<DataPipeline.Application.Contracts.Users.IHdUserAppService>().GetListAllAsync().ConfigureAwait(false)).Items;

        var orginDtos = (await LazyServiceProvider.LazyGetRequiredService<IHdOrganizationUnitLookupAppService>().GetListAllAsync().ConfigureAwait(false)).Items;

        var worksheet = package.Workbook.Worksheets[0];
        int i = 0;
        while (i < items.Count)
        {
            var item = items[i];
            // Rows are offset by start plus one, so with the default start of 3 the first item (i
            // = 0) lands on row 4.
            int row = start + i + 1; // 行
            worksheet.Cells[row, 1].Value = item.Code;
            worksheet.Cells[row, 2].Value = item.AssetCode;
            worksheet.Cells[row, 3].Value = item.Name;
            worksheet.Cells[row, 4].Value = item.Status.ToString();
            // Boolean flags are written as the Chinese yes/no words rather than as true/false.
            worksheet.Cells[row, 5].Value = item.IsVirtual ? "是" : "否";
            worksheet.Cells[row, 6].Value = item.IsCrucial ? "是" : "否";
            worksheet.Cells[row, 7].Value = item.DeviceCode;
            // Keys are split on commas and deduplicated. The names of the matching adscriptions
            // are then joined with commas, in the order of the adscription list; for example,
            // "a,b,a" gives the names for a and b.
            var keys = item.AssetAdscriptionKeys.Split(',').Distinct().ToList();
            worksheet.Cells[row, 8].Value = assetAdscriptions.Where(x => keys.Contains(x.Key)).Select(x => x.Name).JoinAsString(",");
            worksheet.Cells[row, 9].Value = item.Specification;
            worksheet.Cells[row, 10].Value = item.Factory;
            worksheet.Cells[row, 11].Value = item.UnitNumber;
            worksheet.Cells[row, 12].Value = item.Country;
            worksheet.Cells[row, 13].Value = item.Supplier;
            worksheet.Cells[row, 14].Value = item.Sequence;
            // Dates are written as yyyy-MM-dd text; a null date leaves the cell empty.
            if (item.EnableDate.HasValue) { worksheet.Cells[row, 15].Value = item.EnableDate.Value.ToString("yyyy-MM-dd"); }
            if (item.ExpireDate.HasValue) { worksheet.Cells[row, 16].Value = item.ExpireDate.Value.ToString("yyyy-MM-dd"); }
            // Each organization id is resolved to its display name. An id with no match in the
            // loaded list leaves the cell blank.
            if (item.UsageOrganizationUnitId != null)
            {
                var org = orginDtos.FirstOrDefault(x => x.Id == item.UsageOrganizationUnitId);
                if (org != null)
                {
                    worksheet.Cells[row, 17].Value = org.DisplayName;
                }
            }
            if (item.ManageOrganizationUnitId != null)
            {
                var org = orginDtos.FirstOrDefault(x => x.Id == item.ManageOrganizationUnitId);
                if (org != null)
                {
                    worksheet.Cells[row, 18].Value = org.DisplayName;
                }
            }
            if (item.BelongToOrganizationUnitId != null)
            {
                var org = orginDtos.FirstOrDefault(x => x.Id == item.BelongToOrganizationUnitId);
                if (org != null)
                {
                    worksheet.Cells[row, 19].Value = org.DisplayName;
                }
            }
            // The storage place holds either a position id or free text.
            if (!item.PlaceOfStorage.IsNullOrEmpty())
            {


                Guid curGuid;

                // A value that parses as a Guid is looked up among positions and written as its
                // FullName, and an unmatched Guid leaves the cell blank. Any other text is written
                // as it is.
                if (Guid.TryParse(item.PlaceOfStorage, out curGuid))
                {
                    var pos = positions.FirstOrDefault(x => x.Id == curGuid);
                    if (pos != null)
                    {
                        worksheet.Cells[row, 20].Value = pos.FullName;
                    }
                }
                else
                {
                    worksheet.Cells[row, 20].Value = item.PlaceOfStorage;
                }
            }
            // The usage user follows the same rule: a Guid is resolved to a user, and any other
            // text is copied.
            if (!item.UsageUser.IsNullOrEmpty())
            {
                Guid curGuid;
                if (Guid.TryParse(item.UsageUser, out curGuid))
                {
                    var user = userDtos.FirstOrDefault(s => s.Id == curGuid);
                    if (user != null)
                    {
                        // The surname and given name are joined with no separator.
                        worksheet.Cells[row, 21].Value = user.Surname + user.Name;
                    }
                }
                else
                {
                    worksheet.Cells[row, 21].Value = item.UsageUser;
                }
            }
            worksheet.Cells[row, 22].Value = item.Description;
            // Each extended property with a non-null value is written to the column of the field
            // whose FieldName matches. A property with no matching field, including the types
            // excluded from the headers, gets no cell.
            if (item.ExtraProperties != null && item.ExtraProperties.Count > 0)
            {
                foreach (var exp in item.ExtraProperties)
                {
                    if (exp.Value != null)
                    {
                        var fieldDto = fieldDtos.FirstOrDefault(s => s.FieldName == exp.FieldName);
                        if (fieldDto != null)
                        {
                            // User, FlexOrganization and BaseData values are Guids resolved to
                            // names; an unparseable or unknown Guid leaves the cell blank. All
                            // other types are written as raw text.
                            if (fieldDto.DataType == ExtendPropertyDataTypes.User)
                            {
                                Guid curGuid;
                                if (Guid.TryParse(exp.Value, out curGuid))
                                {
                                    var user = userDtos.FirstOrDefault(s => s.Id == curGuid);
                                    if (user != null)
                                    {
                                        worksheet.Cells[row, fieldDto.FieldCol].Value = user.Surname + user.Name;
                                    }
                                }
                            }
                            else if (fieldDto.DataType == ExtendPropertyDataTypes.MultiUser)
                            {
                                // MultiUser values are skipped; that type is also filtered out of
                                // the header mapping, so it never has a column.
                                continue;
                            }
                            else if (fieldDto.DataType == ExtendPropertyDataTypes.FlexOrganization)
                            {
                                Guid curGuid;
                                if (Guid.TryParse(exp.Value, out curGuid))
                                {
                                    var org = orginDtos.FirstOrDefault(x => x.Id == curGuid);
                                    if (org != null)
                                    {
                                        worksheet.Cells[row, fieldDto.FieldCol].Value = org.DisplayName;
                                    }
                                }
                            }
                            else if (fieldDto.DataType == ExtendPropertyDataTypes.BaseData)
                            {
                                Guid curGuid;
                                if (Guid.TryParse(exp.Value, out curGuid))
                                {
                                    // The row cache is checked first, and FindAsync is called only
                                    // on a miss. A record that is found is added to the cache so
                                    // later rows can reuse it.
                                    BaseDataDto? baseData = baseDatadtos.FirstOrDefault(x => x.Id == curGuid);
                                    if (baseData == null)
                                    {
                                        baseData = await baseDataAppService.FindAsync(curGuid).ConfigureAwait(false);
                                    }
                                    if (baseData != null)
                                    {
                                        worksheet.Cells[row, fieldDto.FieldCol].Value = baseData.FullName;
                                        baseDatadtos.AddIfNotContains(baseData);
                                    }
                                }

                            }
                            else
                            { worksheet.Cells[row, fieldDto.FieldCol].Value = exp.Value; }
                        }
                    }
                }
            }
            i++;
        }
    }
    /// <summary>
    /// Writes one header column per enabled extended property and returns the field-to-column
    /// mapping. The display name goes in row StartIdx - 1 and the field name in row StartIdx, at
    /// column i + BeginColIdx; for example, with BeginColIdx 23 the third property goes to column
    /// 25.
    /// </summary>
    private async Task<List<ExportAssetExtraFieldDto>> SetAssetExtraPropertiesDataToExcel(ExcelPackage package)
    {
        var startIdx = Options.StartIdx;
        var beginColIdx = Options.BeginColIdx;
        var worksheet = package.Workbook.Worksheets[0];
        var eps = await _assetExtraPropertyConfigManager.GetEnabledExtendPropertiesAsync().ConfigureAwait(false);
        var fieldDtos = new List<ExportAssetExtraFieldDto>();
        // Quote, Person and MultiUser properties get no export column, and the remaining
        // properties keep their original order.
        eps = eps.Where(s => s.DataType != ExtendPropertyDataTypes.Quote
        && s.DataType != ExtendPropertyDataTypes.Person
        && s.DataType != ExtendPropertyDataTypes.MultiUser).ToList();

        for (var i = 0; i < eps.Count; i++)
        {
            var attr = eps[i];
            worksheet.Cells[startIdx - 1, i + beginColIdx].Value = attr.DisplayName;
            worksheet.Cells[startIdx, i + beginColIdx].Value = attr.FieldName;
            fieldDtos.Add(new ExportAssetExtraFieldDto
            {
                DisplayName = attr.DisplayName,
                FieldName = attr.FieldName,
                DataType = attr.DataType,
                FieldCol = i + beginColIdx
            });
        }
        return fieldDtos;
    }


    /// <summary>
    /// Gives a generated code to every asset whose Code is null, empty or whitespace. The codes are
    /// assigned in list order and saved in one batch within a unit of work. If the generator
    /// returns a different number of codes than there are assets, it throws before any asset is
    /// changed.
    /// </summary>
    [UnitOfWork]
    public virtual async Task UpdateCodesAsync()
    {
        // 查询 code 为 null 的所有数据
        var nullCodeAssets = await _assetRepository.GetListAsync(x => string.IsNullOrWhiteSpace(x.Code)).ConfigureAwait(false);
        
        // 生成足够数量的 code
        var codes = await _assetCodeGenerator.CreateManyAsync(nullCodeAssets.Count).ConfigureAwait(false);
        
        // 检查数量是否匹配
        if (nullCodeAssets.Count != codes.Count)
        {
            throw new UserFriendlyException("重置编码失败!编码生成失败");
        }
        
        // 为每个数据分配生成的 code
        for (var i = 0; i < codes.Count; i++)
        {
            var code = codes[i];
            nullCodeAssets[i].SetCode(code);
        }
        
        // 批量更新
        await _assetRepository.UpdateManyAsync(nullCodeAssets).ConfigureAwait(false);
    }
    /// <summary>
    /// 添加资产图片
    /// </summary>
    [Authorize("AssetManagement.Asset.ImageEdit")]
    public async Task UploadImageAsync(AddAssetImageDto input)
    {
        // Builds a new attachment with a fresh id and the current tenant, taking the token, name,
        // type, size and sort number from the uploaded file data.
        var attachment = new Jalrinix.AttachmentManagement.Attachments.Attachment(GuidGenerator.Create(),
            input.Attachment.FileToken,
            input.Attachment.FileName,
            input.Attachment.FileType,
            input.Attachment.FileSize,
            input.Attachment.SortNum,
            CurrentTenant.Id
            );
        // The attachment is added to the asset's album, found by entity type name, asset id and
        // album name.
        await _photoAlbumManager.AddPhotosAsync(Asset.EntityTypeName, input.AssetId.ToString(),
            new List<Jalrinix.AttachmentManagement.Attachments.Attachment>() { attachment },
            "PhotoAlbum.Assets"
            ).ConfigureAwait(false);
    }

    /// <summary>
    /// 删除资产图片
    /// </summary>
    [Authorize("AssetManagement.Asset.ImageDelete")]
    public async Task RemoveImageAsync(RemoveAssetImageDto input)
    {
        // The attachment is looked up by token before the album entry is removed, because its id
        // is needed for the delete that follows.
        var attachment = await _attachmentManager.FindByTokenAsync(input.FileToken).ConfigureAwait(false);

        await _photoAlbumManager.RemoveFileAsync(Asset.EntityTypeName, input.AssetId.ToString(), "PhotoAlbum.Assets", input.FileToken).ConfigureAwait(false);
        // The attachment record is deleted only after its token has been taken out of the album.
        await _attachmentManager.DeleteAsync(attachment.Id).ConfigureAwait(false);

    }

    /// <summary>
    /// 获取资产图片
    /// </summary>
    public async Task<ListResultDto<AttachmentDto>> GetImagesAsync(Guid id)
    {
        // An asset with no album yields an empty list. Otherwise the attachment of each photo is
        // mapped to an AttachmentDto.
        var album = await _photoAlbumManager.FindAsync(Asset.EntityTypeName, id.ToString(), "PhotoAlbum.Assets").ConfigureAwait(false);
        if (album == null)
        {
            return new ListResultDto<AttachmentDto>();
        }
        else
        {
            return new ListResultDto<AttachmentDto>(album.Photos.Select(x => ObjectMapper.Map<Attachment, AttachmentDto>(x.Attachment)).ToList());
        }
    }

  
}
