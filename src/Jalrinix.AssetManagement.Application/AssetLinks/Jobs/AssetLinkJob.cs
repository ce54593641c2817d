/*
 * A background job that runs the asset linker for one link source under the tenant stored in the
 * job arguments. It then inserts an AssetLink row for each linked asset that has no link to that
 * source yet. If linking fails, it logs the error and inserts nothing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.AssetLinks.Jobs;

public class AssetLinkJob : AsyncBackgroundJob<AssetLinkJobArgs>, ITransientDependency
{
    private readonly IAssetLinker _assetLinker;
    private readonly IAssetLinkRepository _assetLinkRepository;

    /// <summary>
    /// Filled by property injection; null! only silences the nullable warning until then.
    /// </summary>
    public ICurrentTenant CurrentTenant { get; set; } = null!;

    public AssetLinkJob(IAssetLinker assetLinker, IAssetLinkRepository assetLinkRepository)
    {
        _assetLinker = assetLinker;
        _assetLinkRepository = assetLinkRepository;
    }

    public IGuidGenerator GuidGenerator { get; set; } = null!;

    public override async Task ExecuteAsync(AssetLinkJobArgs args)
    {
        // The tenant scope wraps both linking and the inserts, so the lookups and new rows belong
        // to args.TenantId; the previous tenant returns on dispose.
        using (CurrentTenant.Change(args.TenantId))
        {
            // 执行数据关联
            var result = await _assetLinker.LinkAsync(args.AssetLinkSourceId, args.Data, args.ExtraProperties);
            if (!result.IsSuccessed)
            {
                // Falls back to a fixed message when the linker gives none.
                Logger.LogError(result.Message ?? "后台资产关联出错！");
                return;
            }
            var links = new List<AssetLink>();
            foreach (var item in result.Result)
            {
                // Assets that already have a link to this source are skipped, so rerunning the job
                // adds no duplicate stored links.
                var foundLink = await _assetLinkRepository.FindAsync(args.AssetLinkSourceId, item.AssetId);
                if (foundLink is null)
                {
                    var link = new AssetLink(GuidGenerator.Create(), item.AssetId, args.AssetLinkSourceId, item.DataKey, item.Remark);
                    links.Add(link);
                }
            }
            // 新增资产关联表信息
            await _assetLinkRepository.InsertManyAsync(links, true);
        }
    }
}
