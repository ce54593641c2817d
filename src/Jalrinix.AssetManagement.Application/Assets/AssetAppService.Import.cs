/*
 * Checks a batch of asset rows decoded from a base64 payload and rewrites each row's display
 * values (storage place, user names, department codes, extension property values) into ids. It
 * queues a background import job only if no row produced an error. ImportWithBase64Async loads all
 * lookup data once before the row loop: users, organization units, enabled extension properties,
 * asset categories, link sources and the identifiers of every existing asset. It then checks each
 * row in order and adds errors to one shared result object. Rows are changed in place, so the
 * queued job receives the rewritten list, not the raw input.
 */
using Jalrinix.AbpExtensions.EpPlusExtensions;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.Basals.BaseDatas.Dtos;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Users;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Volo.Abp.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Json;
using Volo.Abp.Users;
using Jalrinix.AssetManagement.AssetExtraProperties;
using Jalrinix.Utility;
using Jalrinix.AssetManagement.Assets;
using System.Runtime.InteropServices;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.Coder;

namespace Jalrinix.AssetManagement.Assets;

[Authorize]
[RemoteService(isEnabled: false)]
public partial class AssetAppService : CrudAppService<Asset, AssetDto, Guid, GetAssetRequestDto, AssetCreateDto, AssetUpdateDto>, IAssetAppService
{
    public async Task<ImportAssetResultDto> ImportWithBase64Async(Base64Dto base64Dto)
    {
        // Users and organization units are each fetched once as full lists, and every name or code
        // lookup in the loop is done in memory.
        var userAppService = LazyServiceProvider.LazyGetRequiredService<IHdUserAppService>();
        var users = (await userAppService.GetListAllAsync()).Items;
        var organizationUnitLookupAppService = LazyServiceProvider.LazyGetRequiredService<IHdOrganizationUnitLookupAppService>();
        var orgs = (await organizationUnitLookupAppService.GetListAllAsync()).Items;
        var baseDataAppService = LazyServiceProvider.LazyGetRequiredService<IBaseDataAppService>();
        var enableExtraProperties = await _assetExtraPropertyConfigManager.GetEnabledExtendPropertiesAsync();

        var hasBaseDataExtraProperties = enableExtraProperties.Where(x => x.DataType == ExtendPropertyDataTypes.BaseDataSingle).ToList();


        // Cache of base data records already resolved during this import. It is shared by the
        // storage place lookup and by BaseDataSingle extension properties, so repeated full names
        // call the remote service only once.
        var baseDataDtos = new List<BaseDataDto>();
        var assetCategories = await _assetCategoryRepository.GetListAllAsync();
        var assetLinkSources = await _assetLinkSourceRepository.GetListAsync();
        var query = await _assetRepository.GetQueryableAsync();
        // Only the three identifier columns of every existing asset are loaded. They are used to
        // check whether a code is unique or already exists.
        var existAssets = await AsyncExecuter.ToListAsync(
            query
            .Select(x => new { x.DeviceCode, x.Code, x.AssetCode })
        );
        var dtos = base64Dto.ConvertFromBase64<AssetCreateDto>();

        // The job is queued only if result still reports success after all rows have been checked.
        var result = ImportAssetResultDto.Success;
        // Error messages add 4 to the zero-based index, so dtos[0] is reported as row 4.
        var start = 4;
        for (int i = 0; i < dtos.Count; i++)
        {
            var item = dtos[i];
            Logger.LogInformation($"资产{i}");
            #region 资产基础信息验证
            if (item.Name.IsNullOrEmpty())
            {
                result.AddError($"第{i + start}行资产名称不能为空！");
                // Each continue that skips to the next row leaves that row's later checks unrun,
                // so a row reports at most one of those errors per import.
                continue;
            }
            // A blank asset code is stored as "N/A", and so is a literal "N/A". Both skip all
            // uniqueness checks.
            if (item.AssetCode.IsNullOrWhiteSpace() || item.AssetCode == "N/A")
            {
                item.AssetCode = "N/A";
                //The asset code is wrong, skip it and proceed to the next one
            }
            else
            {
                // The count runs over the whole batch, so two rows with the same asset code both
                // get a duplicate error, not just the second one.
                if (dtos.Count(x => x.AssetCode == item.AssetCode) > 1)
                {
                    result.AddError($"第{i + start}行的资产编码【{item.AssetCode}】重复！");
                    continue;
                }
                // A row without a system Code is a new asset, so its asset code must not match any
                // existing asset.
                if (item.Code.IsNullOrEmpty())
                {
                    if (existAssets.Any(x => x.AssetCode == item.AssetCode))
                    {
                        result.AddError($"第{i + start}行的资产编码【{item.AssetCode}】已存在！");
                        continue;
                    }
                }
                else
                {
                    // A row with a Code targets an existing asset, so that Code must already
                    // exist.
                    if (!existAssets.Any(dto => dto.Code == item.Code))
                    {
                        result.AddError($"第{i + start}行的资产系统编码【{item.Code}】不存在！");
                        continue;
                    }
                    // The asset code may be reused only by the same asset being updated. For
                    // example, asset code A1 owned by Code X passes for a row with Code X and
                    // fails for a row with Code Y.
                    if (existAssets.Any(x => x.AssetCode == item.AssetCode && x.Code != item.Code))
                    {
                        result.AddError($"第{i + start}行的资产编码【{item.AssetCode}】已存在！");
                        continue;
                    }
                }
            }
            //SN为N/A表示SN码错误，跳过，继续
            if (item.DeviceCode.IsNullOrWhiteSpace() || item.DeviceCode == "N/A")
            {
                // Unlike the asset code, a blank or "N/A" device code becomes null.
                item.DeviceCode = null;
            }
            else
            {
                // The device code follows the same rules as the asset code: it must be unique in
                // the batch, must not exist when the row is new, and may be reused only by the
                // same asset when the row is an update.
                if (dtos.Count(x => x.DeviceCode == item.DeviceCode) > 1)
                {
                    result.AddError($"第{i + start}行的设备编码【{item.DeviceCode}】重复！");
                    continue;
                }
                if (item.Code.IsNullOrEmpty())//根据设备编码匹配
                {
                    if (existAssets.Any(x => x.DeviceCode == item.DeviceCode))
                    {
                        result.AddError($"第{i + start}行的设备编码【{item.DeviceCode}】已存在！");
                        continue;
                    }
                }
                else
                {
                    if (existAssets.Any(x => x.DeviceCode == item.DeviceCode && x.Code != item.Code))
                    {
                        result.AddError($"第{i + start}行的设备编码【{item.DeviceCode}】已存在！");
                        continue;
                    }
                }
            }
            //存放位置需要存储在basedata里面,匹配依据为存放位置的全称
            if (!item.PlaceOfStorage.IsNullOrWhiteSpace())
            {
                var baseDataDto = baseDataDtos.FirstOrDefault(entity => entity.Category == "positions" && entity.FullName == item.PlaceOfStorage);
                // The remote lookup runs only when the local cache misses.
                baseDataDto ??= await baseDataAppService.GetByFullNameAsync(new GetByFullNameInput() { Category = "positions", FullName = item.PlaceOfStorage });
                if (baseDataDto == null)
                {
                    result.AddError($"第{i + start}行存放位置【{item.PlaceOfStorage}】不存在！");
                    continue;
                }

                //新增的basedata需要放到临时变量中，后面可能用到
                if (!baseDataDtos.Any(x => x == baseDataDto)) baseDataDtos.Add(baseDataDto);

                // PlaceOfStorage now holds the base data id as a string, and that is what the job
                // receives.
                item.PlaceOfStorage = baseDataDto.Id.ToString();
            }

            if (!item.LinkSourceName.IsNullOrWhiteSpace())
            {
                // Names are split on commas and are not trimmed. A missing name adds an error but
                // does not skip the row, so later checks still add their own errors.
                var parts = item.LinkSourceName.Split(",");
                foreach (var sourceName in parts)
                {
                    if (!sourceName.IsNullOrWhiteSpace())
                    {
                        if (assetLinkSources.FirstOrDefault(x => x.Name == sourceName) == null)
                        {
                            result.AddError($"第{i + start}行管理类别【{sourceName}】不存在！");
                        }
                    }
                }

            }

            //资产分类,匹配依据为资产分类的编码
            if (!item.CategoryCode.IsNullOrWhiteSpace())
            {
                // Categories are matched by exact CategoryCode. A match fills CategoryId and
                // leaves CategoryCode unchanged.
                var assetCategory = assetCategories.FirstOrDefault(assetCategory => assetCategory.CategoryCode == item.CategoryCode);
                if (assetCategory == null)
                {
                    result.AddError($"第{i + start}行资产分类【{item.CategoryCode}】不存在！");
                }
                else
                {
                    item.CategoryId = assetCategory.Id;
                }
            }

            //使用部门,匹配依据为使用部门的编码
            if (!item.UsageOrganizationUnit.IsNullOrWhiteSpace())
            {
                //try update the UsageOrganizationUnitId
                var org = orgs.FirstOrDefault(org => org.Code == item.UsageOrganizationUnit);
                // The department code is matched exactly against organization unit Code, and the
                // id is written to a separate field. The managing and owning departments below
                // follow the same pattern.
                if (org != null)
                {
                    item.UsageOrganizationUnitId = org.Id;
                }
                else
                {
                    result.AddError($"第{i + start}行使用部门【{item.UsageOrganizationUnit}】不存在！");
                }
            }

            //管理部门,匹配依据为管理部门的编码
            if (!item.ManageOrganizationUnit.IsNullOrWhiteSpace())
            {
                //try update the ManageOrganizationUnitId
                var org = orgs.FirstOrDefault(org => org.Code == item.ManageOrganizationUnit);
                if (org != null)
                {
                    item.ManageOrganizationUnitId = org.Id;
                }
                else
                {
                    result.AddError($"第{i + start}行管理部门【{item.ManageOrganizationUnit}】不存在！");
                }
            }

            //归属部门,匹配依据为归属部门的编码
            if (!item.BelongToOrganizationUnit.IsNullOrWhiteSpace())
            {
                //try update the BelongToOrganizationUnitId
                var org = orgs.FirstOrDefault(org => org.Code == item.BelongToOrganizationUnit);
                if (org != null)
                {
                    item.BelongToOrganizationUnitId = org.Id;
                }
                else
                {
                    result.AddError($"第{i + start}行归属部门【{item.BelongToOrganizationUnit}】不存在！");
                }
            }

            //使用人,匹配依据为用户名或者名称
            if (!item.UsageUser.IsNullOrWhiteSpace())
            {
                // An exact user name match is tried first. If there is none, the display name is
                // used, but only when exactly one user has that name. Two users with the same name
                // give an error that asks for the user name instead.
                var user = users.FirstOrDefault(u => u.UserName == item.UsageUser);
                if (user == null)
                {
                    var shoudBeOneUsers = users.Where(u => u.Name == item.UsageUser);
                    if (shoudBeOneUsers.Count() > 1)
                    {
                        result.AddError($"第{i + start}行【使用人】的名称【{item.UsageUser}】重复，请使用用户名！");
                        continue;
                    }
                    user = shoudBeOneUsers.FirstOrDefault();
                    if (user == null)
                    {
                        result.AddError($"第{i + start}行【使用人】的名称【{item.UsageUser}】不存在！");
                        continue;
                    }
                }
                // UsageUser is overwritten with the user id string. The operator user below is
                // handled the same way.
                item.UsageUser = user.Id.ToString();
            }

            //经办人,匹配依据为用户名或者名称
            if (!item.OperatorUser.IsNullOrWhiteSpace())
            {
                var user = users.FirstOrDefault(u => u.UserName == item.OperatorUser);
                if (user == null)
                {
                    var shoudBeOneUsers = users.Where(u => u.Name == item.OperatorUser);
                    if (shoudBeOneUsers.Count() > 1)
                    {
                        result.AddError($"第{i + start}行【经办人】的名称【{item.OperatorUser}】重复，请使用用户名！");
                        continue;
                    }

                    user = shoudBeOneUsers.FirstOrDefault();
                    if (user == null)
                    {
                        result.AddError($"第{i + start}行【经办人】的名称【{item.OperatorUser}】不存在！");
                        continue;
                    }
                }
                item.OperatorUser = user.Id.ToString();
            }

            #endregion
            #region 扩展属性验证
            // Each extension property is processed on its own. Blank values, and fields whose code
            // is not among the enabled properties, are left unchanged.
            foreach (var extraProperty in item.ExtraProperties)
            {
                if (extraProperty.Value.IsNullOrWhiteSpace()) continue;
                var enableExtraProperty = enableExtraProperties.FirstOrDefault(x => x.Code == extraProperty.FieldName);
                if (enableExtraProperty == null) continue;
                if (enableExtraProperty.DataType == ExtendPropertyDataTypes.UserSingle)
                {
                    // Unlike UsageUser, a UserSingle property matches only on UserName, with no
                    // display name fallback.
                    var shoudBeOneUsers = users.Where(x => x.UserName == extraProperty.Value).ToList();
                    if (shoudBeOneUsers.Count > 1)
                    {
                        result.AddError($"第{i + start}行【{extraProperty.FieldName}】的【{extraProperty.Value}】重复，请手动修改！");
                        // This continue and the others in this loop move on to the next property,
                        // not the next row. The remaining properties are still checked and the
                        // error still makes the import fail.
                        continue;
                    }

                    var user = shoudBeOneUsers.FirstOrDefault(x => x.UserName == extraProperty.Value);
                    if (user != null)
                    {
                        extraProperty.Value = user.Id.ToString();
                    }
                    else
                    {
                        result.AddError($"第{i + start}行【{extraProperty.FieldName}】的【{extraProperty.Value}】不存在！");
                        continue;
                    }
                }

                // The DataType checks are separate if statements. A property whose value was
                // already rewritten above would be tested again only if its DataType also matched
                // here.
                if (enableExtraProperty.DataType == ExtendPropertyDataTypes.DepartmentSingle)
                {
                    var org = orgs.FirstOrDefault(x => x.Code == extraProperty.Value);
                    if (org != null)
                    {
                        extraProperty.Value = org.Id.ToString();
                    }
                    else
                    {
                        result.AddError($"第{i + start}行【{extraProperty.FieldName}】的【{extraProperty.Value}】不存在！");
                        continue;
                    }
                }

                if (enableExtraProperty.DataType == ExtendPropertyDataTypes.BaseDataSingle)
                {
                    // The base data category comes from the property's DataTypeId, and the shared
                    // cache is checked before the remote service.
                    var baseDataDto = baseDataDtos.FirstOrDefault(entity => entity.Category == enableExtraProperty.DataTypeId && entity.FullName == extraProperty.Value);
                    baseDataDto ??= await baseDataAppService.GetByFullNameAsync(new GetByFullNameInput() { Category = enableExtraProperty.DataTypeId, FullName = extraProperty.Value });
                    if (baseDataDto == null)
                    {
                        result.AddError($"第{i + start}行【{extraProperty.FieldName}】的【{extraProperty.Value}】不存在！");
                        continue;
                    }

                    //新增的basedata需要放到临时变量中，后面可能用到
                    if (!baseDataDtos.Any(x => x == baseDataDto)) baseDataDtos.Add(baseDataDto);
                    extraProperty.Value = baseDataDto.Id.ToString();
                }
            }

            #endregion
        }

        #region 开始导入



        if (result.Successed)
        {
            // The job receives every row, including those normalized to "N/A" or a null device
            // code, along with the tenant and the importing user's id. The actual insert or update
            // happens asynchronously.
            await _backgroundJobManager.EnqueueAsync(
                new AssetImportsArgs
                {
                    TenantId = CurrentTenant.Id,
                    ImportUserId = CurrentUser.GetId(),
                    Assets = dtos
                },
                BackgroundJobPriority.Normal
                );
        }

        #endregion

        // A successful result means the rows passed these checks and the job was queued. It does
        // not mean the assets have already been written.
        return result;
    }
}
