/*
 * Serves asset records through the ABP CRUD service, adding detailed single and paged reads, bulk
 * delete and helpers that rebind an asset's link sources and adscriptions from comma-separated
 * names or keys. Reads go through the asset repository's detail queries, which return an asset
 * bundled with its category, extra property configs, extend properties, albums, attachments, links
 * and tags; MapEntityWithDetailToDtoAsync flattens each bundle into one AssetDto. Before a list
 * query runs, its filter inputs are normalised: dynamic conditions are validated, extend property
 * filters are renamed to storage columns, adscription keys become ids and the link source type is
 * turned into IsLinked and AssetLinkSourceIds on the request itself.
 */
using DataPipeline.Application;
using DataPipeline.Application.Contracts;
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.AssetManagement.AssetExtraProperties.Dtos;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Assets.Extensions;
using Jalrinix.AssetManagement.Devices;
using Jalrinix.AssetManagement.Localization;
using Jalrinix.AssetManagement.Tags;
using Jalrinix.AssetManagement.Tags.Dtos;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.AttachmentManagement.PhotoAlbums;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Jalrinix.Utility.Linqs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Http;
using Volo.Abp.Json;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Guids;
using Jalrinix.AbpExtensions.EpPlusExtensions;
using Jalrinix.AssetManagement.Assets.Options;
using Volo.Abp.Uow;
using Volo.Abp.Auditing;

namespace Jalrinix.AssetManagement.Assets
{
    [Authorize]
    [RemoteService(IsEnabled = false)]
    public partial class AssetAppService :
        CrudAppService<
            Asset,
            AssetDto,
            Guid,
            GetAssetRequestDto,
            AssetCreateDto,
            AssetUpdateDto>
        ,
        IAssetAppService
    {
        /// <summary>
        /// Only create, edit and delete get named permissions, which the base CRUD methods check;
        /// reads are gated only by the class-level Authorize.
        /// </summary>
        protected override string CreatePolicyName => "AssetManagement.Asset.Create";

        protected override string DeletePolicyName => "AssetManagement.Asset.Delete";

        protected override string UpdatePolicyName => "AssetManagement.Asset.Edit";


        /// <summary>
        /// Typed copy of the repository also handed to the base class, kept so the custom detail
        /// and count queries can be called.
        /// </summary>
        private readonly IAssetRepository _assetRepository;
        private readonly IAssetAdscriptionRepository _assetAdscriptionRepository;
        private readonly ITagManager _tagManager;
        private readonly IAssetCodeGenerator _assetCodeGenerator;
        private readonly IExtendPropertyRepository _extendPropertyRepository;
        private readonly IAssetExtraPropertyConfigManager _assetExtraPropertyConfigManager;
        private readonly IExtendPropertyAppService _extendPropertyAppService;
        private readonly IExtendPropertyManager _extendPropertyManager;
        private readonly IAssetExtraPropertyManager _assetExtraPropertyManager;
        private readonly IAssetExtraPropertyRepository _assetExtraPropertyRepository;
        private readonly IAssetCategoryRepository _assetCategoryRepository;
        private readonly IPhotoAlbumManager _photoAlbumManager;
        private readonly IAttachmentManager _attachmentManager;
        private readonly IAssetLinkRepository _assetLinkRepository;
        private readonly IAssetLinkSourceRepository _assetLinkSourceRepository;
        private readonly ITagRepository _tagRepository;
        private readonly IAssetLinkSourceManager _assetLinkSourceManager;
        private readonly ICurrentTenant _currentTenant;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly IBackgroundJobManager _backgroundJobManager;

        /// <summary>
        /// Relative path of the import template workbook.
        /// </summary>
        protected string AssetTemplateFileName => "temp/asset-template.xlsx";
        protected ImportAssetOptions Options { get; }
        /// <summary>
        /// Resolved lazily from LazyServiceProvider when the property is read rather than injected
        /// through the constructor.
        /// </summary>
        protected IDeviceDataProvider DeviceDataProvider => LazyServiceProvider.LazyGetRequiredService<IDeviceDataProvider>();

        public AssetAppService
            (IOptions<ImportAssetOptions> options
            , ITagManager tagManager
            , IAssetCodeGenerator assetCodeGenerator
            , IAssetRepository repository
            , IAssetAdscriptionRepository assetAdscriptionRepository
            , IExtendPropertyRepository extendPropertyRepository
            , IAssetCategoryRepository assetCategoryRepository
            , IAssetExtraPropertyConfigManager assetExtraPropertyConfigManager
            , IExtendPropertyAppService extendPropertyAppService
            , IExtendPropertyManager extendPropertyManager
            , IAssetExtraPropertyManager assetExtraPropertyManager
            , IPhotoAlbumManager photoAlbumManager
            , IAttachmentManager attachmentManager
            , IAssetLinkRepository assetLinkRepository
            , IAssetLinkSourceRepository assetLinkSourceRepository
            , IAssetExtraPropertyRepository assetExtraPropertyRepository
            , ITagRepository tagRepository
            , IAssetLinkSourceManager assetLinkSourceManager
            , ICurrentTenant currentTenant
            , IJsonSerializer jsonSerializer, IBackgroundJobManager backgroundJobManager
            ) : base(repository)
        {
            // Set first so that L[...] lookups, such as the dynamic condition errors, read from
            // the asset management resource.
            LocalizationResource = typeof(AssetManagementResource);

            Options = options.Value;
            _tagManager = tagManager;
            _assetRepository = repository;
            _assetAdscriptionRepository = assetAdscriptionRepository;
            _assetCodeGenerator = assetCodeGenerator;
            _extendPropertyRepository = extendPropertyRepository;
            _assetExtraPropertyConfigManager = assetExtraPropertyConfigManager;
            _extendPropertyAppService = extendPropertyAppService;
            _extendPropertyManager = extendPropertyManager;
            _assetExtraPropertyManager = assetExtraPropertyManager;
            _assetCategoryRepository = assetCategoryRepository;
            _photoAlbumManager = photoAlbumManager;
            _attachmentManager = attachmentManager;
            _assetLinkRepository = assetLinkRepository;
            _assetLinkSourceRepository = assetLinkSourceRepository;
            _assetExtraPropertyRepository = assetExtraPropertyRepository;
            _tagRepository = tagRepository;
            _assetLinkSourceManager = assetLinkSourceManager;
            _currentTenant = currentTenant;
            _jsonSerializer = jsonSerializer;
            _backgroundJobManager = backgroundJobManager;
        }


        /// <summary>
        /// 映射资产的数据到Dto
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private async Task<AssetDto> MapEntityWithDetailToDtoAsync(AssetWithDetail item)
        {

            // The base asset is mapped first, then the extra config values and extend properties
            // are written onto the same DTO before the related collections are attached.
            var resultDto = ObjectMapper.Map<Asset, AssetDto>(item.Asset);
            MapExtraConfigValues(resultDto, item.AssetExtraPropertyConfigs);
            MapExtendPropertyAsync(resultDto, item.ExtendProperties);
            resultDto.AssetCategory = ObjectMapper.Map<AssetCategory, AssetCategoryDto>(item.AssetCategory);
            resultDto.PhotoAlbums = ObjectMapper.Map<List<PhotoAlbum>, List<PhotoAlbumDto>>(item.PhotoAlbums);
            resultDto.Attachments = ObjectMapper.Map<List<Attachment>, List<AttachmentDto>>(item.Attachments);
            resultDto.AssetLinks = ObjectMapper.Map<List<AssetLink>, List<AssetLinkDto>>(item.AssetLinks);
            resultDto.Tags = ObjectMapper.Map<List<Tag>, List<TagDto>>(item.Tags);

            return resultDto;

        }

        /// <summary>
        /// 设置资产的关联来源
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="linkSourceNames"></param>
        /// <returns></returns>
        private async Task SetAssetLinkSource(Asset entity, string linkSourceNames)
        {
            // A blank value leaves the existing link sources untouched; only a non-blank value
            // replaces them.
            if (!linkSourceNames.IsNullOrWhiteSpace()) // 如果linkSourceNames不为空值,
            {
                entity.AssetLinkSources.Clear(); //取消已有的关系,
                // For "A, B ,X" this yields "A", "B" and "X"; each name is looked up separately,
                // and names with no existing link source are skipped, so if X is unknown only A
                // and B end up bound.
                var assetSources = linkSourceNames.Split(",").Select(x => x.Trim()).ToArray();
                foreach (var assetSource in assetSources)
                {
                    var assetLinkSource = await _assetLinkSourceManager.FindByNameAsync(assetSource); //只能绑定已有的数据
                    if (assetLinkSource != null)
                    {
                        entity.SetAssetLinkSource(assetLinkSource.Id);
                    }
                }

            }

        }

        /// <summary>
        /// Same replace-or-keep rule as SetAssetLinkSource: blank keys keep the current
        /// adscriptions, otherwise they are cleared and rebuilt from the keys that match an
        /// existing adscription, with unknown keys dropped silently.
        /// </summary>
        private async Task SetAssetAdscriptionKeys(Asset asset, string assetAdscriptionKeys)
        {
            if (!assetAdscriptionKeys.IsNullOrWhiteSpace())
            {
                asset.AssetAdscriptions.Clear();
                foreach (var assetAdscriptionId in await GetAssetAdscriptionIdsAsync(assetAdscriptionKeys))
                {
                    asset.AddAssetAdscription(assetAdscriptionId);
                }
            }
        }

        /// <summary>
        /// Deletes one id at a time through DeleteAsync, so each id passes the same delete policy
        /// check and deletion path as a single delete; an exception on one id stops the loop.
        /// </summary>
        public async Task DeleteByIdsAsync(DeleteManyInput input)
        {
            foreach (var id in input.AssetIds)
            {
                await DeleteAsync(id);
            }
        }


        /// <summary>
        /// 获取单个资产
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        public override async Task<AssetDto> GetAsync(Guid id)
        {
            // Reuses the batch detail query with a one-element array so a single asset is loaded
            // with the same related data as list results.
            var assetWithDetails = await _assetRepository.GetByIdsWithDetailAsync(new Guid[] { id });

            if (assetWithDetails.IsNullOrEmpty())
            {
                throw new UserFriendlyException($"没有找到id{id}对应的实体", logLevel: LogLevel.Warning);
            }

            // The empty check above guarantees at least one element, which is why the
            // null-forgiving operator holds here.
            return await MapEntityWithDetailToDtoAsync(assetWithDetails.FirstOrDefault()!);
        }

        /// <summary>
        /// 检验扩展字段条件
        /// </summary>
        /// <param name="searchExtendPropertyInputs"></param>
        /// <returns></returns>
        private async Task<List<NameValue>> CheckExtendProperties(List<SearchExtendPropertyInput>? searchExtendPropertyInputs)
        {
            // A null or empty input skips the config lookup; null comes back as a new empty list
            // and an empty list maps to an empty list.
            if (!searchExtendPropertyInputs.IsNullOrEmpty())
            {
                var propertyConfigurations = await _assetExtraPropertyConfigManager.GetEnabledExtendPropertyConfigurationsAsync();

                // Filters naming a column that is not an enabled extend property config are
                // dropped rather than rejected.
                searchExtendPropertyInputs = searchExtendPropertyInputs.Where(x => propertyConfigurations.Any(p => p.ColumnName == x.FieldName)).ToList();

                searchExtendPropertyInputs.ForEach(item =>
                {
                    var config = propertyConfigurations.FirstOrDefault(x => x.ColumnName == item.FieldName);
                    // The input item is renamed in place to the config's ColumnValue; for example
                    // a filter on FieldName "Color" whose config has ColumnValue "Ext1" becomes
                    // NameValue("Ext1", value). The Where above ensures config is found.
                    item.FieldName = config!.ColumnValue;
                });

            }
            return searchExtendPropertyInputs?.Select(x => new NameValue(x.FieldName, x.Value)).ToList() ?? new List<NameValue>();
        }

        /// <summary>
        /// 检验动态条件
        /// </summary>
        /// <param name="dynamicConditions"></param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        private List<DynamicCondition>? CheckDynamicCondition(List<DynamicCondition>? dynamicConditions)
        {
            // Null or empty condition lists pass through unchanged and are returned as given.
            if (!dynamicConditions.IsNullOrEmpty())
            {
                foreach (var dynamicCondition in dynamicConditions)
                {
                    if (dynamicCondition.Name.IsNullOrEmpty())
                    {
                        // A condition without a name fails the whole request instead of being
                        // skipped.
                        throw new UserFriendlyException(L["DynamicParamsErrorMessage"], logLevel: LogLevel.Warning);
                    }

                    if (dynamicCondition.Exp.IsNullOrEmpty())
                    {
                        throw new UserFriendlyException(L["DynamicParamsExpNull", dynamicCondition.Name], logLevel: LogLevel.Warning);
                    }

                    // Upper-cases the first character, so "status" becomes "Status"; the list is
                    // modified in place and the same instance is returned.
                    dynamicCondition.Name = dynamicCondition.Name.ToUpperFirst();
                }
            }
            return dynamicConditions;
        }

        /// <summary>
        /// 按资产类型编码获取资产类型Id
        /// </summary>
        /// <param name="assetAdscriptionKeys"></param>
        /// <returns></returns>
        private async Task<List<Guid>> GetAssetAdscriptionIdsAsync(string? assetAdscriptionKeys)
        {
            // Blank keys produce an empty list, which callers pass on as no adscription ids.
            var assetAdscriptionIds = new List<Guid>();
            if (!assetAdscriptionKeys.IsNullOrWhiteSpace())
            {
                var assetAdscriptionKeyList = assetAdscriptionKeys.Split(",").Select(x => x.Trim()).ToList();
                // Matches the trimmed keys in one repository query, so a key given twice yields a
                // single id, and keys with no adscription contribute nothing.
                var assetAdscriptions = await _assetAdscriptionRepository.GetListAsync(x => assetAdscriptionKeyList.Contains(x.Key)).ConfigureAwait(false);
                assetAdscriptionIds = assetAdscriptions.Select(x => x.Id).ToList();
            }
            return assetAdscriptionIds;
        }

        /// <summary>
        /// 按关联来源类型设置关联来源条件
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private async Task CheckLinkSourceType(GetListAllAssetRequestDto input)
        {
            // Looked up on every call, even for NotBind; the Detected and NotDetected branches
            // read its Id, so they depend on a link source with this name existing.
            var assetLinkSource = await _assetLinkSourceManager.FindByNameAsync("Jalrinix.DeviceManagement").ConfigureAwait(false);
            if (input.LinkSourceType == AssetLinkSourceType.NotBind)
            {
                // NotBind sets an empty source list and a null IsLinked; any other LinkSourceType
                // value leaves both fields as the client sent them.
                input.AssetLinkSourceIds = new List<Guid>();
                input.IsLinked = null;
            }

            // 如果是未检测，那么isLinked=0
            if (input.LinkSourceType == AssetLinkSourceType.NotDetected)
            {
                // NotDetected restricts to this link source with IsLinked false; Detected below
                // uses the same source with IsLinked true.
                input.AssetLinkSourceIds = new List<Guid> { assetLinkSource.Id };
                input.IsLinked = false;
            }

            // 如果是已检测，那么isLinked=1
            if (input.LinkSourceType == AssetLinkSourceType.Detected)
            {
                input.AssetLinkSourceIds = new List<Guid> { assetLinkSource.Id };
                input.IsLinked = true;
            }
        }


        /// <summary>
        /// 查找所有资产
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async override Task<PagedResultDto<AssetDto>> GetListAsync(GetAssetRequestDto input)
        {
            // These normalising steps must run before the queries: CheckExtendProperties renames
            // fields to storage columns and CheckLinkSourceType writes IsLinked and
            // AssetLinkSourceIds onto input, which both queries read.
            var dynamicConditions = CheckDynamicCondition(input.Conditions);
            var extendProperties = await CheckExtendProperties(input.ExtendProperties);

            var assetAdscriptionIds = await GetAssetAdscriptionIdsAsync(input.AssetAdscriptionKeys);
            await CheckLinkSourceType(input);

            // The count and the page query receive the same filter arguments so the total matches
            // the filtered set the page is cut from.
            var totalcount = await _assetRepository.GetCountAsync(input.Filter, input.Status,
                input.IsLinked, input.AssetLinkSourceIds,
                input.Tags, assetAdscriptionIds, extendProperties, dynamicConditions);

            // Paging uses SkipCount and MaxResultCount with two separate sort inputs, Sorting1 and
            // Sorting2.
            var list = await _assetRepository.GetListWithDetailAsync(input.Filter, input.Status, input.IsLinked, input.AssetLinkSourceIds, input.Tags,
                assetAdscriptionIds, extendProperties, dynamicConditions, input.SkipCount, input.MaxResultCount, input.Sorting1, input.Sorting2);

            List<AssetDto> dtos = new List<AssetDto>();
            // Each row is mapped in turn, keeping the order returned by the repository.
            foreach (var assetWithDetail in list)
            {
                var result = await MapEntityWithDetailToDtoAsync(assetWithDetail);
                dtos.Add(result);
            }
            return new PagedResultDto<AssetDto>(totalcount, dtos);
        }

    }
}
