/*
 * Background job that applies an imported batch of assets. It runs inside the tenant recorded in
 * the job arguments and walks the assets in order. For each asset it looks for an existing asset
 * by Code and then calls either the create or the update method of the asset application service.
 */
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.Assets;

/// <summary>
/// 资产导入后台作业：在导入时的租户下逐个创建资产，有系统编码的更新该资产
/// </summary>
public class AssetImportsJob : AsyncBackgroundJob<AssetImportsArgs>, ITransientDependency
{
    private readonly IAssetAppService _assetAppService;
    private readonly IAssetRepository _assetRepository;

    public ICurrentTenant CurrentTenant { get; set; } = null!;

    public AssetImportsJob(IAssetAppService assetAppService, IAssetRepository assetRepository)
    {
        _assetAppService = assetAppService;
        _assetRepository = assetRepository;
    }

    public override async Task ExecuteAsync(AssetImportsArgs args)
    {
        // The tenant scope makes the repository lookup and the service calls run for
        // args.TenantId. Disposing the scope restores the previous tenant.
        using (CurrentTenant.Change(args.TenantId))
        {
            foreach (var asset in args.Assets)
            {
                // A null or empty Code skips the lookup, so that row is always created as a new
                // asset.
                var existing = string.IsNullOrEmpty(asset.Code) ? null : await _assetRepository.FirstOrDefaultAsync(x => x.Code == asset.Code);
                if (existing == null)
                {
                    await _assetAppService.CreateAsync(asset);
                }
                else
                {
                    await _assetAppService.UpdateAsync(existing.Id, asset);
                }
            }
        }
    }
}
