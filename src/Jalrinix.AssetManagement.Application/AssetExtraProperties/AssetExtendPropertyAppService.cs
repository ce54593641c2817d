/*
 * Manages which extend properties of the asset entity type are active by binding each one to a
 * configuration drawn from a pool of asset extra-property configurations. Create, update and list
 * calls for asset properties and templates are forwarded to the generic extend-property services
 * with the entity type fixed to Asset. A configuration counts as free while its ColumnName is
 * empty. Enabling a property either re-enables the configuration already holding its field name or
 * claims the first free one, and every path that changes configurations ends by clearing the
 * configuration manager's cache. Applying a template stores its id in a tenant setting, which can
 * be read back later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetExtraProperties.Dtos;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Jalrinix.ValueTaker;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.SettingManagement;
using Volo.Abp.Uow;

namespace Jalrinix.AssetManagement.AssetExtraProperties
{
    /// <summary>
    /// Calls require an authorized user, and RemoteService(false) keeps ABP from exposing this
    /// service as an automatic API controller.
    /// </summary>
    [Authorize]
    [RemoteService(false)]
    public class AssetExtendPropertyAppService :AssetManagementAppService, IAssetExtendPropertyAppService
    {
        private readonly IAssetExtraPropertyConfigRepository _assetExtraPropertyConfigRepository;
        private readonly IAssetExtraPropertyRepository _assetExtraPropertyRepository;
        private readonly IExtendPropertyRepository _extendPropertyRepository;
        /// <summary>
        /// Supplies the configuration pool, the enabled properties and the cache that each
        /// configuration change must clear.
        /// </summary>
        private readonly IAssetExtraPropertyConfigManager _assetExtraPropertyConfigManager;
        private readonly IAssetAdscriptionRepository _assetAdscriptionRepository;
        private readonly IExtendPropertyTemplateAppService _extendPropertyTemplateAppService;
        private readonly IExtendPropertyAppService _extendPropertyAppService;

        /// <summary>
        /// Holds the per-tenant setting "AssetManagement.CurrentExtendPropertyTemplateId", written
        /// by SetExtraPropertiesByTemplateIdAsync and read by
        /// GetCurrentExtraPropertyTemplateSettingAsync.
        /// </summary>
        protected ISettingManager SettingManager { get; set; }

        public AssetExtendPropertyAppService(
            ISettingManager settingManager,
            IAssetExtraPropertyConfigRepository assetExtraPropertyConfigRepository,
            IAssetExtraPropertyRepository assetExtraPropertyRepository,
            IExtendPropertyRepository extendPropertyRepository,
            IAssetExtraPropertyConfigManager assetExtraPropertyConfigManager,
            IAssetAdscriptionRepository assetAdscriptionRepository,
            IExtendPropertyTemplateAppService extendPropertyTemplateAppService,
            IExtendPropertyAppService extendPropertyAppService)
        {
            SettingManager = settingManager;
            _assetExtraPropertyConfigRepository = assetExtraPropertyConfigRepository;
            _assetExtraPropertyRepository = assetExtraPropertyRepository;
            _extendPropertyRepository = extendPropertyRepository;
            _assetExtraPropertyConfigManager = assetExtraPropertyConfigManager;
            _assetAdscriptionRepository = assetAdscriptionRepository;
            _extendPropertyTemplateAppService = extendPropertyTemplateAppService;
            _extendPropertyAppService = extendPropertyAppService;
        }

        /// <summary>
        /// 根据模板设置固资扩展属性
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task SetExtraPropertiesByTemplateIdAsync(SetAssetExtraPropertiesByTemplateDto input)
        {
            // The template's Properties list of property ids becomes the set handed to
            // SetExtraPropertiesAsync.
            var template = await _extendPropertyTemplateAppService.GetAsync(input.ExtendPropertyTemplateId)
                .ConfigureAwait(false);

            await SetExtraPropertiesAsync(new SetAssetExtraPropertiesDto()
            {
                ExtraProperties = template.Properties,
                DisableNotContains = input.DisableNotContains,
                AdscriptionId = input.AdscriptionId
            }).ConfigureAwait(false);

            // The setting is written only after SetExtraPropertiesAsync returns, so if that call
            // throws (for example when no free configuration is left), the stored template id
            // stays unchanged.
            await SettingManager
                .SetForCurrentTenantAsync("AssetManagement.CurrentExtendPropertyTemplateId",
                    input.ExtendPropertyTemplateId.ToString()).ConfigureAwait(false);
        }

        public async Task<Guid> GetCurrentExtraPropertyTemplateSettingAsync()
        {
            // Reads the same key that SetExtraPropertiesByTemplateIdAsync writes.
            var str = await SettingManager.GetOrNullForCurrentTenantAsync(
                "AssetManagement.CurrentExtendPropertyTemplateId").ConfigureAwait(false);
            // When the stored text equals this literal, Guid.Empty is returned; any other value
            // goes to Guid.Parse, which throws if the text is null or not a GUID.
            if (str == "扩展属性模板") return Guid.Empty;
            return Guid.Parse(str);
        }


        /// <summary>
        /// 设置属性配置
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task SetExtraPropertiesAsync(SetAssetExtraPropertiesDto input)
        {
            // The configuration pool is loaded first; the save that follows persists pending
            // changes from this call before properties are loaded and configurations are updated.
            var configurations = await _assetExtraPropertyConfigManager.GetConfigurationsOrAddAsync().ConfigureAwait(false);
            await CurrentUnitOfWork.SaveChangesAsync().ConfigureAwait(false);
            var properties = await _extendPropertyRepository.GetListByIdAsync(input.ExtraProperties).ConfigureAwait(false);

            // With DisableNotContains set, each configuration that holds a column name missing
            // from the requested properties is disabled; free configurations (empty ColumnName)
            // are skipped, and without the flag, configurations outside the request are left as
            // they are.
            if (input.DisableNotContains)
            {
                foreach (var c in configurations
                             .Where(x => !properties.Select(p => p.FieldName).Contains(x.ColumnName))
                             .Where(x => !x.ColumnName.IsNullOrEmpty())
                             .ToList())
                {
                    c.Disable();
                }

                // The whole pool is written back, not only the disabled entries.
                await _assetExtraPropertyConfigRepository.UpdateManyAsync(configurations).ConfigureAwait(false);
            }

            // Configurations already bound to one of the requested field names, which are
            // re-enabled rather than reassigned.
            var mappedConfigurations = configurations
                .Where(x =>
                    properties.Select(p => p.FieldName).Contains(x.ColumnName))
                .ToList();

            // Free configurations; each one claimed in the loop is removed from this list so that
            // two new properties never share a configuration.
            var nullColumnNameConfigurations =
                configurations.Where(x => x.ColumnName.IsNullOrEmpty()).ToList();

            // Example: configurations [A, D, empty, empty] and properties with field names A, B,
            // C. A re-enables the first configuration, B takes the third, and C takes the fourth;
            // a fourth new field name would throw because no free configuration is left. With
            // DisableNotContains, D is disabled earlier.
            foreach (var property in properties)
            {
                // 查询是否已存在
                var config = mappedConfigurations.FirstOrDefault(x => x.ColumnName == property.FieldName);
                if (config != null)
                {
                    config.Enable();
                }
                else
                {
                    // 设置为与指定实体相关的字段
                    config = nullColumnNameConfigurations.FirstOrDefault() ?? throw new UserFriendlyException("没有可用的扩展属性配置！");
                    nullColumnNameConfigurations.Remove(config);
                    config.Enable();
                    config.ColumnName = property.FieldName;
                }

                // Each configuration touched by the loop is saved individually; the cache is
                // cleared only once, after the loop.
                config = await _assetExtraPropertyConfigRepository.UpdateAsync(config).ConfigureAwait(false);
            }

            await _assetExtraPropertyConfigManager.ClearCacheAsync().ConfigureAwait(false);
        }


        /// <summary>
        /// 获取属性配置
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<AssetExtendPropertyDto>> GetExtendPropertiesAsync(
            GetAssetExtendPropertiesRequestDto input)
        {
            // Pages over the extend properties of the Asset type that have a null EntityId; the
            // paging and sorting of the result come from this query.
            var dtos = await _extendPropertyAppService.GetListAsync(
                new GetExtendPropertyRequestDto()
                {
                    SkipCount = input.SkipCount,
                    MaxResultCount = input.MaxResultCount,
                    EntityId = null,
                    EntityTypeName = Asset.EntityTypeName,
                    Sorting = input.Sorting
                }).ConfigureAwait(false);

            var result =
                ObjectMapper.Map<List<ExtendPropertyDto>, List<AssetExtendPropertyDto>>(dtos.Items.ToList());

            // Only the enabled configurations whose column name appears on the current page are
            // kept, so the lookups below involve just this page.
            var configurations = await _assetExtraPropertyConfigManager.GetEnabledExtendPropertyConfigurationsAsync()
                .ConfigureAwait(false);
            configurations = configurations.Where(x => result.Select(p => p.FieldName).Contains(x.ColumnName)).ToList();

            // 启用该属性的目录
            var adscriptions = await _assetAdscriptionRepository.GetListAllAsync(null,
                    configurations.Select(x => x.Id).ToList(), true)
                .ConfigureAwait(false);

            // Example: the page holds fields A and B, and an enabled configuration with id X holds
            // A. A gets IsEnable true plus the adscriptions linked to X, such as {k1: n1}. B stays
            // disabled with an empty dictionary.
            foreach (var item in result)
            {
                if (configurations.Select(x => x.ColumnName).Contains(item.FieldName))
                {
                    item.IsEnable = true;
                }

                var enabledAdscriptions = new List<AssetAdscription>();
                var configuration = configurations.FirstOrDefault(x => x.ColumnName == item.FieldName);
                if (configuration != null)
                {
                    // An adscription counts for this property when one of its AssetExtraProperties
                    // entries points at the matching configuration id.
                    enabledAdscriptions = adscriptions
                        .Where(x => x.AssetExtraProperties.Any(p => p.AssetExtraPropertyConfigId == configuration.Id))
                        .ToList();
                }

                var dic = new Dictionary<string, string>();
                foreach (var adscription in enabledAdscriptions)
                {
                    // Dictionary.Add throws if two linked adscriptions share the same Key.
                    dic.Add(adscription.Key, adscription.Name);
                }

                item.Adscriptions = dic;
            }

            // TotalCount comes from the underlying property query, so it describes all matching
            // properties, not just those that are enabled.
            return new PagedResultDto<AssetExtendPropertyDto>(dtos.TotalCount, result);
        }


        public async Task<ExtendPropertyDto> CreateExtendPropertyAsync(CreateAssetExtendPropertyDto input)
        {
            // EntityId is null and EntityTypeName is fixed to Asset's, so the created property
            // belongs to the asset type as a whole and appears in GetExtendPropertiesAsync.
            return await _extendPropertyAppService.CreateAsync(new CreateUpdateExtendPropertyDto()
            {
                DataType = input.DataType,
                FieldName = input.FieldName,
                Description = input.Description,
                DisplayName = input.DisplayName,
                Sort = input.Sort,
                Editabled = input.Editabled,
                EntityId = null,
                ListId = input.ListId,
                Required = input.Required,
                Value = input.Value,
                MaxLimit = input.MaxLimit,
                MinLimit = input.MinLimit,
                EntityTypeName = Asset.EntityTypeName,
                DataTypeId = input.DataTypeId
            }).ConfigureAwait(false);
        }

        public async Task<ExtendPropertyDto> UpdateExtendPropertyAsync(Guid id,
            UpdateAssetExtendPropertyDto input)
        {
            // The same field mapping as in creation, applied to the property with the given id.
            return await _extendPropertyAppService.UpdateAsync(id, new CreateUpdateExtendPropertyDto()
            {
                DataType = input.DataType,
                FieldName = input.FieldName,
                Description = input.Description,
                DisplayName = input.DisplayName,
                Sort = input.Sort,
                Editabled = input.Editabled,
                EntityId = null,
                ListId = input.ListId,
                Required = input.Required,
                Value = input.Value,
                MaxLimit = input.MaxLimit,
                MinLimit = input.MinLimit,
                EntityTypeName = Asset.EntityTypeName,
                DataTypeId = input.DataTypeId
            }).ConfigureAwait(false);
        }


        /// <summary>
        /// 获取固资扩展属性模板
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<ExtendPropertyTemplateDto>> GetExtendPropertyTemplatesAsync(
            GetAssetExtendPropertyTemplateRequestDto input)
        {
            // Restricts template listing to Asset templates; other paging and filter values pass
            // through unchanged.
            return await _extendPropertyTemplateAppService.GetListAsync(new GetExtendPropertyTemplateInput()
            {
                SkipCount = input.SkipCount,
                MaxResultCount = input.MaxResultCount,
                Filter = input.Filter,
                EntityTypeName = Asset.EntityTypeName,
                Sorting = input.Sorting
            }).ConfigureAwait(false);
        }

        public async Task<ExtendPropertyTemplateDto> CreateExtendPropertyTemplateAsync(
            CreateAssetExtendPropertyTemplateDto input)
        {
            // Properties holds the ids that SetExtraPropertiesByTemplateIdAsync later enables when
            // this template is applied.
            return await _extendPropertyTemplateAppService.CreateAsync(new CreateExtendPropertyTemplateDto()
            {
                Name = input.Name,
                Description = input.Description,
                EntityTypeName = Asset.EntityTypeName,
                Properties = input.Properties
            }).ConfigureAwait(false);
        }

        public async Task<ExtendPropertyTemplateDto> UpdateExtendPropertyTemplateAsync(Guid id,
            UpdateAssetExtendPropertyTemplateDto input)
        {
            return await _extendPropertyTemplateAppService.UpdateAsync(id, new UpdateExtendPropertyTemplateDto()
            {
                Name = input.Name,
                Description = input.Description,
                EntityTypeName = Asset.EntityTypeName,
                Properties = input.Properties
            }).ConfigureAwait(false);
        }


        /// <summary>
        /// With neither argument given, all enabled properties are returned unmarked. Otherwise the
        /// result is built from the adscription-specific part and the global part, each added only
        /// when requested. With adscriptionKeys null and isAddGlobal false, the result is an empty
        /// list.
        /// </summary>
        public async Task<ListResultDto<ExtendPropertyDto>> GetEnabledExtendPropertiesAsync(
            string? adscriptionKeys = null, bool? isAddGlobal = null)
        {
            if (adscriptionKeys.IsNullOrWhiteSpace() && !isAddGlobal.HasValue)
            {
                var properties = await _assetExtraPropertyConfigManager.GetEnabledExtendPropertiesAsync(null, null).ConfigureAwait(false);
                return new ListResultDto<ExtendPropertyDto>(
                    ObjectMapper.Map<List<ExtendProperty>, List<ExtendPropertyDto>>(properties));
            }

            var result = new List<ExtendPropertyDto>();

            if (adscriptionKeys != null)
            {
                // Keys are comma-separated and trimmed, so "k1, k2" becomes ["k1", "k2"]; a
                // non-null blank string yields a single empty key.
                var keys = adscriptionKeys.Split(',').Select(x => x.Trim()).ToArray();
                var adscriptionIds = (await _assetAdscriptionRepository.GetListAsync(x => keys.Contains(x.Key))
                    .ConfigureAwait(false)).Select(x => x.Id).ToList();
                // The second argument is false here and true in the global branch below.
                var properties = await _assetExtraPropertyConfigManager.GetEnabledExtendPropertiesAsync(adscriptionIds, false)
                    .ConfigureAwait(false);

                result.AddRange(
                    ObjectMapper.Map<List<ExtendProperty>, List<ExtendPropertyDto>>(properties));
            }

            if (isAddGlobal.GetValueOrDefault())
            {
                var properties = await _assetExtraPropertyConfigManager
                    .GetEnabledExtendPropertiesAsync(null, true)
                    .ConfigureAwait(false);
                var dtos =
                    ObjectMapper.Map<List<ExtendProperty>, List<ExtendPropertyDto>>(properties);
                foreach (var extendPropertyDto in dtos)
                {
                    // Global entries are tagged through the DTO's extra properties so that callers
                    // can tell them apart from adscription-specific ones in the combined list.
                    extendPropertyDto.SetProperty("isGlobal", true);
                }

                result.AddRange(dtos);
            }

            return new ListResultDto<ExtendPropertyDto>(result);
        }


        /// <summary>
        /// 启用属性配置
        /// </summary>
        /// <param name="extendPropertyId"></param>
        public async Task EnableAsync(Guid extendPropertyId)
        {
            // This follows the same pattern as SetExtraPropertiesAsync, applied to a single
            // property: load or add the pool, persist it, and then bind the property.
            var configurations = await _assetExtraPropertyConfigManager.GetConfigurationsOrAddAsync().ConfigureAwait(false);
            await CurrentUnitOfWork.SaveChangesAsync().ConfigureAwait(false);
            // GetAsync throws when no property has this id, so nothing is changed in that case.
            var property = await _extendPropertyRepository.GetAsync(extendPropertyId).ConfigureAwait(false);

            AssetExtraPropertyConfig? config = configurations.FirstOrDefault(x => x.ColumnName == property.FieldName);
            if (config != null)
            {
                config.Enable();
            }
            else
            {
                // If no configuration holds the field name yet, the first free one is claimed;
                // when none is free, a user-facing error is thrown.
                config = configurations.FirstOrDefault(x => x.ColumnName.IsNullOrEmpty()) ?? throw new UserFriendlyException("没有可用的扩展属性配置！");
                config.ColumnName = property.FieldName;
                config.Enable();
            }

            // The configuration is saved before the cache is cleared, so later reads through the
            // manager see the new binding.
            config = await _assetExtraPropertyConfigRepository.UpdateAsync(config).ConfigureAwait(false);
            await _assetExtraPropertyConfigManager.ClearCacheAsync().ConfigureAwait(false);
        }


        /// <summary>
        /// 未启用属性配置
        /// </summary>
        /// <param name="extendPropertyId"></param>
        public async Task DisableAsync(Guid extendPropertyId)
        {
            // Only the configuration holding this property's field name is affected. If none
            // exists, the null-conditional call makes the method a no-op, apart from clearing the
            // cache.
            var property = await _extendPropertyRepository.GetAsync(extendPropertyId).ConfigureAwait(false);
            (await _assetExtraPropertyConfigRepository.FirstOrDefaultAsync(
                x => x.ColumnName == property.FieldName).ConfigureAwait(false))?.Disable();
            await _assetExtraPropertyConfigManager.ClearCacheAsync().ConfigureAwait(false);
        }
    }
}
