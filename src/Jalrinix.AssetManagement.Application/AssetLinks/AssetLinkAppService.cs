/*
 * Links a batch of assets to a configured link source and records each new link locally. The
 * application service first checks that the source exists and is enabled. It then loads the
 * assets, maps them to link data and serialises the extra property values to JSON before handing
 * off to the helper. The helper calls the linker and throws when the linker reports failure.
 * Otherwise it inserts an AssetLink only for asset ids that have no link to that source yet.
 */
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.AssetLinks.Dtos;
using Jalrinix.AttachmentManagement;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.ObjectMapping;

namespace Jalrinix.AssetManagement.AssetLinks
{
    /// <summary>
    /// 资产关联相关服务
    /// </summary>
    [Authorize]
    [RemoteService(IsEnabled = false)]
    public class AssetLinkAppService : AssetManagementAppService, IAssetLinkAppService
    {
        private readonly IAssetLinkSourceRepository _assetLinkSourceRepository;
        private readonly IAssetLinkRepository _assetLinkRepository;
        private readonly IAssetRepository _assetRepository;
        private readonly IAssetLinker _assetLinker;
        private readonly IBackgroundJobManager _backgroundJobManager;

        public AssetLinkAppService(IAssetLinker assetLinker, IAssetLinkSourceRepository assetLinkSourceRepository, IAssetLinkRepository assetLinkRepository, IAssetRepository assetRepository, IBackgroundJobManager backgroundJobManager)
        {

            _assetLinkRepository = assetLinkRepository;
            _assetRepository = assetRepository;
            _assetLinkSourceRepository = assetLinkSourceRepository;
            _assetLinker = assetLinker;
            _backgroundJobManager = backgroundJobManager;
        }

        /// <summary>
        /// 关联资产
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task LinkAsync(CreateAssetLinkDto input)
        {
            // FindAsync yields null for an unknown id, so the check below turns a missing source
            // into a user-facing error before any asset is loaded.
            var source = await _assetLinkSourceRepository.FindAsync(input.AssetLinkSourceId);
            if (source == null)
            {
                throw new UserFriendlyException(L["AssetLinkSourceNotFound"]);
            }
            // A disabled source is rejected before the asset query, so nothing reaches the linker
            // for it.
            if (!source.IsEnabled)
            {
                throw new UserFriendlyException(L["AssetLinkSourceNotEnabled", source.Name]);
            }
            var assets = await _assetRepository.GetByIdsAsync(input.AssetIds.ToArray());
            // Each extra property value is serialised to a JSON string, so a string value abc
            // becomes "abc" with quotes and the number 5 becomes 5. The helper is resolved lazily
            // from the service provider rather than injected.
            await LazyServiceProvider.LazyGetRequiredService<AssetLinkeHelper>().LinkAsync(input.AssetLinkSourceId, ObjectMapper.Map<List<Asset>, List<AssetLinkData>>(assets), input.ExtraProperties.ToDictionary(x => x.Key, x => JsonConvert.SerializeObject(x.Value)));
        }
    }


    /// <summary>
    /// Transient helper that performs the link call and persists the results. Logger, GuidGenerator
    /// and CurrentTenant are settable properties rather than constructor arguments, so the helper
    /// has to come from the container, as the lazy resolution above does, for them to be filled.
    /// </summary>
    public class AssetLinkeHelper : ITransientDependency
    {
        private readonly IAssetLinker _assetLinker;
        private readonly IAssetLinkRepository _assetLinkRepository;
        public ILogger<AssetLinkeHelper> Logger { get; set; }
        public IGuidGenerator GuidGenerator { get; set; }

        public AssetLinkeHelper(IAssetLinker assetLinker, IAssetLinkRepository assetLinkRepository)
        {
            _assetLinker = assetLinker;
            _assetLinkRepository = assetLinkRepository;
        }

        public Volo.Abp.MultiTenancy.ICurrentTenant CurrentTenant { get; set; }

        /// <summary>
        /// 关联资产
        /// </summary>
        /// <param name="assetLinkSourceId"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task LinkAsync(Guid assetLinkSourceId, List<AssetLinkData> data, Dictionary<string, string> extraProperties)
        {
            var result = await _assetLinker.LinkAsync(assetLinkSourceId, data, extraProperties);

            // On failure the linker's message is both logged and thrown, falling back to a fixed
            // text when Message is null, and no link is inserted.
            if (!result.IsSuccessed)
            {
                this.Logger.LogError(result.Message ?? "后台资产关联出错！");
                throw new UserFriendlyException(result.Message ?? "后台资产关联出错！");
            }

            var links = new List<AssetLink>();
            // An existing link for the same source and asset is left as it is, so linking assets
            // that are already linked adds nothing for them.
            foreach (var item in result.Result)
            {
                var link = await _assetLinkRepository.FindAsync(assetLinkSourceId, item.AssetId);
                if (link == null)
                {
                    link = new AssetLink(this.GuidGenerator.Create(), item.AssetId, assetLinkSourceId, item.DataKey, item.Remark);
                    links.Add(link);
                }
            }
            // All new links go in one batch insert after the loop. When every asset was already
            // linked, the list is empty.
            await _assetLinkRepository.InsertManyAsync(links);
        }
    }
}
