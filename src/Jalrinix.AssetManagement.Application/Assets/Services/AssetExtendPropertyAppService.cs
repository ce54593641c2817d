/*
 * Manages the extra properties of assets for the current tenant by joining generic extend-property
 * and template services to a pool of asset column configurations. Calls that create, update and
 * list properties and templates are passed on with the entity type fixed to the asset type and no
 * entity id. Applying properties, directly or from a template, binds each chosen property to a
 * configuration by column name, takes a free configuration when none matches, and can disable the
 * others for one adscription. Applying a template also stores its id in a tenant setting, which
 * GetCurrentExtraPropertyTemplateSettingAsync reads back. The listing method adds enabled state
 * and adscription names from the configurations to each property.
 */
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.SettingManagement;
using Volo.Abp.Uow;

namespace Jalrinix.AssetManagement.Assets
{
    /// <summary>
    /// 资产扩展属性
    /// </summary>
    [Authorize]
    public class AssetExtendPropertyAppService : AssetManagementAppService, IAssetExtendPropertyAppService
    {
        /// <summary>
        /// Configurations pair an asset column with a property field name through ColumnName;
        /// properties and templates come from the shared extend-property services.
        /// </summary>
        private readonly IAssetExtraPropertyConfigRepository _assetExtraPropertyConfigRepository;
        private readonly IAssetExtraPropertyRepository _assetExtraPropertyRepository;
        private readonly IExtendPropertyRepository _extendPropertyRepository;
        private readonly IAssetExtraPropertyConfigManager _assetExtraPropertyConfigManager;
        private readonly IAssetAdscriptionRepository _assetAdscriptionRepository;
        private readonly IExtendPropertyTemplateAppService _extendPropertyTemplateAppService;
        private readonly IExtendPropertyAppService _extendPropertyAppService;

        /// <summary>
        /// Holds the tenant-level setting that records the last template applied through
        /// SetExtraPropertiesByTemplateIdAsync.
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
        ///通过模板设置资产额外属性配置
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task SetExtraPropertiesByTemplateIdAsync(SetAssetExtraPropertiesByTemplateDto input)
        {
            // The template's Properties are the extend-property ids that become the
            // ExtraProperties input below, so applying a template works the same as selecting its
            // properties by hand.
            var extendPropertyTemplateDto = await _extendPropertyTemplateAppService.GetAsync(input.ExtendPropertyTemplateId).ConfigureAwait(false);

            await SetExtraPropertiesAsync(new SetAssetExtraPropertiesDto
            {
                ExtraProperties = extendPropertyTemplateDto.Properties,
                DisableNotContains = input.DisableNotContains,
                AdscriptionId = input.AdscriptionId
            }).ConfigureAwait(false);
            // The template id is stored only after the configurations were applied, so an
            // exception there, such as running out of free configurations, leaves the previous
            // setting in place.
            await SettingManager.SetForCurrentTenantAsync("AssetManagement.CurrentExtendPropertyTemplateId", input.ExtendPropertyTemplateId.ToString()).ConfigureAwait(false);
        }
        /// <summary>
        /// 获取当前资产配置怕模板Id
        /// </summary>
        /// <returns></returns>

        public async Task<Guid> GetCurrentExtraPropertyTemplateSettingAsync()
        {
            var settingValue = await SettingManager.GetOrNullForCurrentTenantAsync("AssetManagement.CurrentExtendPropertyTemplateId").ConfigureAwait(false);
            // When the stored value equals this literal, Guid.Empty is returned; any other value
            // is parsed as a Guid.
            if (settingValue == "扩展属性模板")
            {
                return Guid.Empty;
            }
            return Guid.Parse(settingValue);
        }

        /// <summary>
        /// 批量更新资产额外属性配置
        /// </summary>
        /// <remarks>
        /// 1.根据传入的额外属性批量设置，默认是启用，ExtraProperties参数是一个数组，数组中的额外属性将被设置为启用状态
        /// 2.DisableNotContains参数成true时，未传入的额外属性将被禁用
        /// 3.AdscriptionId参数用于设置资产归属
        /// </remarks>
        [UnitOfWork]
        public async Task SetExtraPropertiesAsync(SetAssetExtraPropertiesDto input)
        {
            // The manager returns the full pool of configurations; those with an empty ColumnName
            // are free slots that can later be bound to a property.
            var configurations = await _assetExtraPropertyConfigManager.GetConfigurationsOrAddAsync().ConfigureAwait(false);
            // Flushes any pending changes from the call above inside this unit of work before the
            // lookups and updates that follow.
            await CurrentUnitOfWork.SaveChangesAsync().ConfigureAwait(false);
            var properties = await _extendPropertyRepository.GetListByIdAsync(input.ExtraProperties).ConfigureAwait(false);
            // Configurations whose ColumnName matches none of the requested field names; this
            // covers both bound configurations for other properties and free ones.
            var notMappedConfigurations = configurations.Where(x => !properties.Select(p => p.FieldName).Contains(x.ColumnName)).ToList();

            if (input.DisableNotContains)
            {
                // Only bound configurations of the same adscription are disabled, so free slots
                // and configurations that belong to other adscriptions are left as they are.
                var wasUnnecessaryAssetExtraPropertyConfigs = notMappedConfigurations.Where(x => x.AdscriptionId == input.AdscriptionId && !x.ColumnName.IsNullOrEmpty()).ToList();

                if (wasUnnecessaryAssetExtraPropertyConfigs.Any())
                {
                    wasUnnecessaryAssetExtraPropertyConfigs.ForEach(x => x.Disable());
                    foreach (var item in wasUnnecessaryAssetExtraPropertyConfigs)
                    {
                        await _assetExtraPropertyConfigRepository.UpdateAsync(item).ConfigureAwait(false);
                    }
                }
            }

            // Free slots are taken from this list and removed once used, so two new properties in
            // one call never share a configuration. Example: with free slots C and D and new
            // fields "Weight" and "Height", Weight takes C and Height takes D, and a third new
            // field would throw.
            List<AssetExtraPropertyConfig> nullColumnNameConfigurations = notMappedConfigurations.Where(x => x.ColumnName.IsNullOrEmpty()).ToList();
            // Configurations already bound to one of the requested fields; they are enabled again
            // in place, which keeps the column the field already has.
            List<AssetExtraPropertyConfig> mappedConfigurations = configurations.Where(x => properties.Select(p => p.FieldName).Contains(x.ColumnName)).ToList();
            foreach (var property in properties)
            {
                // If more than one configuration has the same ColumnName, only the first one is
                // updated.
                AssetExtraPropertyConfig assetExtraPropertyConfig = mappedConfigurations.Where(x => x.ColumnName == property.FieldName).FirstOrDefault();
                if (assetExtraPropertyConfig != null)
                {
                    assetExtraPropertyConfig.SetAdscriptionId(input.AdscriptionId);
                    assetExtraPropertyConfig.Enable();
                }
                else
                {
                    // When every configuration is bound and none has an empty ColumnName, no new
                    // field can be placed and the call stops with a user-facing error.
                    assetExtraPropertyConfig = nullColumnNameConfigurations.FirstOrDefault() ?? throw new Volo.Abp.UserFriendlyException("没有可用的扩展属性配置！");
                    nullColumnNameConfigurations.Remove(assetExtraPropertyConfig);
                    assetExtraPropertyConfig.SetAdscriptionId(input.AdscriptionId);
                    assetExtraPropertyConfig.Enable();
                    assetExtraPropertyConfig.ColumnName = property.FieldName;
                }
                // Each changed configuration is saved on its own; the unit of work on this method
                // wraps all these updates and the disables above.
                assetExtraPropertyConfig = await _assetExtraPropertyConfigRepository.UpdateAsync(assetExtraPropertyConfig).ConfigureAwait(false);
            }
        }

        #region 资产通用扩展属性 
        /// <summary>
        /// 资产额外属性列表
        /// 
        /// <para>需要控制资产额外属性的启用状态</para>
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<AssetExtendPropertyDto>> GetExtendPropertiesAsync(GetAssetExtendPropertiesRequestDto input)
        {
            // Lists asset-wide properties (no entity id) for the asset entity type, matching how
            // CreateExtendPropertyAsync stores them, paged and sorted as the caller asks.
            var extendPropertyDtos = await _extendPropertyAppService.GetListAsync(
                new GetExtendPropertyRequestDto
                {
                    EntityId = null,
                    EntityTypeName = Asset.EntityTypeName,
                    SkipCount = input.SkipCount,
                    MaxResultCount = input.MaxResultCount,
                    Sorting = input.Sorting
                }
                ).ConfigureAwait(false);
            List<AssetExtendPropertyDto> result = ObjectMapper.Map<List<ExtendPropertyDto>, List<AssetExtendPropertyDto>>(extendPropertyDtos.Items.ToList());
            List<AssetExtraPropertyConfig> configurations = await _assetExtraPropertyConfigManager.GetConfigurationsOrAddAsync().ConfigureAwait(false);
            // Only configurations that have an adscription add ids, so the lookup below loads all
            // needed adscriptions in a single query.
            var adscriptionIds = configurations.Where(c => (c.AdscriptionId != null)).Select(c => c.AdscriptionId).ToList()!;
            var adscriptions = await _assetAdscriptionRepository.GetListAsync(x => adscriptionIds.Contains(x.Id)).ConfigureAwait(false);
            // Called with its defaults, so this is the full set of enabled properties with no
            // adscription filter.
            var enabledExtendProperties = await GetEnabledExtendPropertiesAsync().ConfigureAwait(false);

            foreach (var item in result)
            {
                // IsEnable is only ever set to true here; properties not in the enabled set keep
                // the value that came from the mapping.
                if (enabledExtendProperties.Items.Select(x => x.Id).Contains(item.Id))
                    item.IsEnable = true;
                AssetExtraPropertyConfig? configuration = configurations.FirstOrDefault(x => x.ColumnName == item.FieldName);
                // A property with no matching configuration gives a null AdscriptionId here, which
                // matches no adscription, so both fields below stay null.
                AssetAdscription? adscription = adscriptions.FirstOrDefault(x => x.Id == configuration?.AdscriptionId);
                item.AdscriptionId = adscription?.Id;
                item.AdscriptionName = adscription?.Name;
            }

            // The total is the count of the underlying property page, not of the mapped list.
            return new PagedResultDto<AssetExtendPropertyDto>(extendPropertyDtos.TotalCount, result);
        }

        /// <summary>
        /// 创建资产额外属性
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ExtendPropertyDto> CreateExtendPropertyAsync(CreateAssetExtendPropertyDto input)
        {
            // EntityId is null and the entity type is fixed to the asset type, so the property
            // applies to all assets and shows up in GetExtendPropertiesAsync.
            return await _extendPropertyAppService.CreateAsync(new CreateUpdateExtendPropertyDto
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
                DataTypeId = input.DataTypeId,
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 更新资产额外属性
        /// </summary>
        /// <param name="id"></param>
        /// <param name="input"></param>
        public async Task<ExtendPropertyDto> UpdateExtendPropertyAsync(Guid id, UpdateAssetExtendPropertyDto input)
        {
            // Uses the same fixed EntityId and entity type as creation, so an update cannot move a
            // property away from the asset type.
            return await _extendPropertyAppService.UpdateAsync(id, new CreateUpdateExtendPropertyDto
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
                DataTypeId = input.DataTypeId,
            }).ConfigureAwait(false);
        }

        #endregion 资产通用扩展属性

        #region 资产扩展属性模板
        /// <summary>
        /// 资产扩展属性模板列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<ExtendPropertyTemplateDto>> GetExtendPropertyTemplatesAsync(GetAssetExtendPropertyTemplateRequestDto input)
        {
            // The entity type filter limits the results to templates made for assets.
            return await _extendPropertyTemplateAppService.GetListAsync(new GetExtendPropertyTemplateInput()
            {
                SkipCount = input.SkipCount,
                MaxResultCount = input.MaxResultCount,
                Filter = input.Filter,
                EntityTypeName = Asset.EntityTypeName,
                Sorting = input.Sorting,
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 创建资产扩展属性模板
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ExtendPropertyTemplateDto?> CreateExtendPropertyTemplateAsync(CreateAssetExtendPropertyTemplateDto input)
        {
            // Properties holds the ids that SetExtraPropertiesByTemplateIdAsync later applies as
            // extra properties.
            return await _extendPropertyTemplateAppService.CreateAsync(new CreateExtendPropertyTemplateDto
            {
                Name = input.Name,
                Description = input.Description,
                EntityTypeName = Asset.EntityTypeName,
                Properties = input.Properties,
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 更新资产扩展属性模板
        /// </summary>
        /// <param name="id"></param>
        /// <param name="input"></param>
        public async Task<ExtendPropertyTemplateDto?> UpdateExtendPropertyTemplateAsync(Guid id, UpdateAssetExtendPropertyTemplateDto input)
        {
            // The entity type is set again on update, so the template stays in the asset template
            // list.
            return await _extendPropertyTemplateAppService.UpdateAsync(id, new UpdateExtendPropertyTemplateDto
            {
                Name = input.Name,
                Description = input.Description,
                EntityTypeName = Asset.EntityTypeName,
                Properties = input.Properties,
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 获取已启用的资产扩展属性
        /// </summary>
        /// <param name="adscriptionId">归属Id</param>
        /// <param name="isAll">是否全部为Null的都返回</param>
        /// <returns>已启用的资产扩展属性列表</returns>
        public async Task<ListResultDto<ExtendPropertyDto>> GetEnabledExtendPropertiesAsync(Guid? adscriptionId = null, bool isAll = true)
        {
            // The manager selects the enabled properties for the given adscription and isAll flag;
            // this method only maps its entities to DTOs.
            var properties = await _assetExtraPropertyConfigManager.GetEnabledExtendPropertiesAsync(adscriptionId, isAll).ConfigureAwait(false);
            return new ListResultDto<ExtendPropertyDto>(ObjectMapper.Map<List<ExtendProperty>, List<ExtendPropertyDto>>(properties));
        }
        #endregion

    }
}
