/*
 * Application service for asset adscriptions, built on the ABP CrudAppService base, with
 * permission policies on every operation. Before a create or an update it checks that the name and
 * key are unique, and before a delete it checks that the adscription is not in use. Listing loads
 * one page of adscriptions with details, then fetches the matching extend property definitions for
 * the asset entity type in a single query. Each DTO then receives only the definitions named by
 * its own configs. Other methods look adscriptions up by name, and link or unlink extra property
 * configs by field name, either through the link repository directly or through the adscription's
 * own collection.
 */
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.AssetAdscriptions.Dtos;
using Jalrinix.AssetManagement.Localization;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.AssetManagement.AssetAdscriptions
{
    /// <summary>
    /// The class-level policy covers reads; the create, delete and update policies below are
    /// checked in addition, and RemoteService disabled keeps ABP from exposing this service as an
    /// automatic HTTP API.
    /// </summary>
    [Authorize("AssetManagement.AssetAdscription")]
    [RemoteService(IsEnabled = false)]
    public class AssetAdscriptionAppService :
        CrudAppService<AssetAdscription, AssetAdscriptionDto, Guid, GetAssetAdscriptionRequestDto, AssetAdscriptionCreateDto, AssetAdscriptionUpdateDto>,
        IAssetAdscriptionAppService
    {
        private readonly IRepository<AssetAdscriptionRelation> _assetAdscriptionRelationRepository;
        /// <summary>
        /// This is the same instance handed to the base as Repository, kept under its specific
        /// interface for FindByNameAsync and the filtered count and list calls.
        /// </summary>
        private readonly IAssetAdscriptionRepository _assetAdscriptionRepository;
        private readonly IAssetExtraPropertyConfigRepository _assetExtraPropertyConfigRepository;

        private readonly IExtendPropertyRepository _extendPropertyRepository;

        /// <summary>
        /// The base class checks this policy before CreateAsync runs; the update policy below uses
        /// the "Edit" suffix rather than "Update".
        /// </summary>
        protected override string CreatePolicyName
        {
            get { return "AssetManagement.AssetAdscription.Create"; }
        }

        protected override string DeletePolicyName
        {
            get { return "AssetManagement.AssetAdscription.Delete"; }
        }

        protected override string UpdatePolicyName
        {
            get { return "AssetManagement.AssetAdscription.Edit"; }
        }

        public AssetAdscriptionAppService(
            IRepository<AssetAdscriptionRelation> assetAdscriptionRelationRepository,
            IAssetAdscriptionRepository repository,
            IAssetExtraPropertyConfigRepository assetExtraPropertyConfigRepository,
            IExtendPropertyRepository extendPropertyRepository)
            : base(repository)
        {
            // This makes L resolve keys such as "NameHasBeenUsed" from AssetManagementResource,
            // and ObjectMapper use this module's mapping configuration.
            LocalizationResource = typeof(AssetManagementResource);
            ObjectMapperContext = typeof(AssetManagementApplicationModule);
            _assetAdscriptionRelationRepository = assetAdscriptionRelationRepository;
            _assetAdscriptionRepository = repository;
            _assetExtraPropertyConfigRepository = assetExtraPropertyConfigRepository;
            _extendPropertyRepository = extendPropertyRepository;
        }

        /// <summary>
        /// Deletion is refused while any relation row still references this adscription; the check
        /// runs before the base delete, so nothing is removed when it throws.
        /// </summary>
        protected override async Task DeleteByIdAsync(Guid id)
        {

            if (await _assetAdscriptionRelationRepository.AnyAsync(x=>x.AssetAdscriptionId==id))
            {
                throw new UserFriendlyException(L["DataHasBeenUsedCannotBeDeleted"],logLevel:LogLevel.Warning);
            }
            await base.DeleteByIdAsync(id);
        }

        /// <summary>
        /// 创建资产归属
        /// </summary>
        public override async Task<AssetAdscriptionDto> CreateAsync(AssetAdscriptionCreateDto input)
        {
            //名称重复验证
            if (await _assetAdscriptionRepository.AnyAsync(x => x.Name == input.Name || x.Key == input.Key))
            {
                // A clash on either the name or the key gives this same message; for example,
                // input Name "B", Key "k1" is rejected if any row already has Key "k1".
                throw new UserFriendlyException(L["NameHasBeenUsed"], logLevel: LogLevel.Warning);
            }

            return await base.CreateAsync(input);
        }

        /// <summary>
        /// 修改资产归属
        /// </summary>
        public override async Task<AssetAdscriptionDto> UpdateAsync(Guid id, AssetAdscriptionUpdateDto input)
        {
            //名称重复验证
            if (await _assetAdscriptionRepository.AnyAsync(x => x.Id != id && (x.Name == input.Name || x.Key == input.Key)))
            {
                // Excluding the row's own id lets an update keep its current name and key, while
                // any other row holding either value still blocks it.
                throw new UserFriendlyException(L["NameHasBeenUsed"], logLevel: LogLevel.Warning);
            }

            return await base.UpdateAsync(id,input);
        }


        public override async Task<PagedResultDto<AssetAdscriptionDto>> GetListAsync(GetAssetAdscriptionRequestDto input)
        {
            // The count uses the same filter but no paging, so TotalCount reflects all matches
            // while the items cover only one page.
            var count = await _assetAdscriptionRepository.GetCountAsync(input.Filter);
            var list = await _assetAdscriptionRepository.GetListAsync(input.Filter, sorting: input.Sorting, skipCount: input.SkipCount, maxResultCount: input.MaxResultCount, includeDetails: true);

            // These configs are gathered from every adscription on the page, so the extend
            // property query below runs once per page rather than once per item.
            var configurations = new List<AssetExtraPropertyConfig>();
            foreach (var adscription in list)
            {
                configurations.AddRange(adscription.AssetExtraProperties.Select(ap => ap.AssetExtraPropertyConfig).ToList());
            }

            var query = await _extendPropertyRepository.GetQueryableAsync();
            // Only the asset entity type's definitions are fetched, and only those whose FieldName
            // equals some config's ColumnName; an empty page gives an empty list here.
            var extendProperties = await query.Where(x => x.EntityTypeName == Asset.EntityTypeName).Where(x => configurations.Select(c => c.ColumnName).Contains(x.FieldName)).ToDynamicListAsync<ExtendProperty>();
            var items = new List<AssetAdscriptionDto>();
            foreach (var item in list)
            {
                var confs = item.AssetExtraProperties.Select(x => x.AssetExtraPropertyConfig).ToList();
                // This filtering runs in memory: an item whose configs have the columns "Color"
                // and "Size" gets only the extend properties with those two field names.
                var props=extendProperties.Where(x => confs.Select(c => c.ColumnName).Contains(x.FieldName)).ToList();
                var itemDto= ObjectMapper.Map<AssetAdscription, AssetAdscriptionDto>(item);
                itemDto.ExtendPropertys=ObjectMapper.Map<List<ExtendProperty>, List<ExtendPropertyDto>>(props);
                items.Add(itemDto);
            }
            return new PagedResultDto<AssetAdscriptionDto>(count, items);
        }

        /// <summary>
        /// 通过名称获取资产归属
        /// </summary>
        public async Task<AssetAdscriptionDto> GetByNameAsync(string name)
        {
            // A missing name returns null here, which becomes a user-friendly warning instead of a
            // null DTO.
            var adscription = await _assetAdscriptionRepository.FindByNameAsync(name);
            //验证
            if (adscription == null)
            {
                throw new UserFriendlyException(L["EntityIsNotExist"], logLevel: LogLevel.Warning);
            }

            return MapToGetOutputDto(adscription);
        }

        /// <summary>
        /// 通过多个名称获取多个资产归属
        /// </summary>
        [AllowAnonymous]
        public async Task<ListResultDto<AssetAdscriptionDto>> GetByNamesAsync(List<string> names)
        {
            // AllowAnonymous lifts the class-level policy for this method; names with no match are
            // simply absent, so the result can be shorter than the input.
            var adscriptions = await _assetAdscriptionRepository.GetListAsync(x=>names.Contains(x.Name));
            return new ListResultDto<AssetAdscriptionDto>(await MapToGetListOutputDtosAsync(adscriptions));
        }

        /// <summary>
        /// 批量添加自定义附加属性
        /// </summary>
        public async Task AddAdscriptionExtraPropertyAsync(List<AdscriptionExtraPropertyDto> adscriptionExtraPropertys)
        {
            // The link repository is resolved on demand because it is not a constructor
            // dependency.
            var adscriptionExtraPropertyRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<AdscriptionExtraProperty>>();
            var addExtraProperties = new List<AdscriptionExtraProperty>();

            // A single query loads the configs for all requested field names, and each item is
            // then matched against them in memory.
            var configurations =
                await _assetExtraPropertyConfigRepository.GetListAsync(x =>
                    adscriptionExtraPropertys.Select(a => a.FieldName).Contains(x.ColumnName));

            foreach (var item in adscriptionExtraPropertys)
            {
                var configuration = configurations.FirstOrDefault(p => p.ColumnName == item.FieldName);
                // Items whose FieldName matches no config are skipped without error.
                if (configuration == null) continue;
                // The resolved id is written back into the input DTO, and the existence check and
                // the new link both read it from there.
                item.AssetExtraPropertyConfigId = configuration.Id;

                // A link already stored for this adscription and config is not inserted again.
                if (await adscriptionExtraPropertyRepository.FirstOrDefaultAsync(p =>
                    p.AssetAdscriptionId == item.AssetAdscriptionId &&
                    p.AssetExtraPropertyConfigId == item.AssetExtraPropertyConfigId) == null)
                {
                    addExtraProperties.Add(new AdscriptionExtraProperty(item.AssetAdscriptionId,
                        item.AssetExtraPropertyConfigId));
                }
            }

            // InsertManyAsync is called only when at least one new link was found.
            if (addExtraProperties.Count > 0)
            {
                await adscriptionExtraPropertyRepository.InsertManyAsync(addExtraProperties);
            }
        }

        /// <summary>
        /// 批量移除自定义附加属性
        /// </summary>
        public async Task RemoveAdscriptionExtraPropertyAsync(List<AdscriptionExtraPropertyDto> adscriptionExtraPropertys)
        {
            var adscriptionExtraPropertyRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<AdscriptionExtraProperty>>();
            var configurations =
                await _assetExtraPropertyConfigRepository.GetListAsync(x =>
                    adscriptionExtraPropertys.Select(a => a.FieldName).Contains(x.ColumnName));
            foreach (var item in adscriptionExtraPropertys)
            {
                // Config ids are resolved before mapping, so the entities passed to
                // DeleteManyAsync carry the config id for each field name.
                item.AssetExtraPropertyConfigId =
                    configurations.FirstOrDefault(p => p.ColumnName == item.FieldName)?.Id ?? Guid.Empty;
            }

            await adscriptionExtraPropertyRepository.DeleteManyAsync(ObjectMapper
                .Map<List<AdscriptionExtraPropertyDto>, List<AdscriptionExtraProperty>>(adscriptionExtraPropertys));
        }

        /// <summary>
        /// GetAsync loads the aggregate, and links are added to its collection only for configs it
        /// lacks; UpdateAsync then saves the collection changes.
        /// </summary>
        public async Task AddAdscriptionExtraPropertiesAsync(AddOrRemoveExtendPropertiesInput input)
        {
            var adscription = await _assetAdscriptionRepository.GetAsync(input.AssetAdscriptionId);
            foreach (var configuration in await _assetExtraPropertyConfigRepository.GetListAsync(x =>
                         input.FieldNames.Contains(x.ColumnName)))
            {
                if (!adscription.AssetExtraProperties.Any(x =>
                        x.AssetExtraPropertyConfigId == configuration.Id))
                {
                    adscription.AssetExtraProperties.Add(
                        new AdscriptionExtraProperty(adscription.Id, configuration.Id));
                }
            }

            await _assetAdscriptionRepository.UpdateAsync(adscription);
        }

        public async Task RemoveAdscriptionExtraPropertiesAsync(AddOrRemoveExtendPropertiesInput input)
        {
            var adscription = await _assetAdscriptionRepository.GetAsync(input.AssetAdscriptionId);
            var configurations =
                await _assetExtraPropertyConfigRepository.GetListAsync(x =>
                    input.FieldNames.Contains(x.ColumnName));
            // Every link whose config id belongs to any matched config is removed, and field names
            // with no config remove nothing.
            adscription.AssetExtraProperties.RemoveAll(x =>
                configurations.Select(c => c.Id).Contains(x.AssetExtraPropertyConfigId));
            
            await _assetAdscriptionRepository.UpdateAsync(adscription);
        }
    }

}
