using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.Assets;

/// <summary>
/// 资产导入后台作业：在导入时的租户下逐个创建资产
/// </summary>
public class AssetImportsJob : AsyncBackgroundJob<AssetImportsArgs>, ITransientDependency
{
    private readonly IAssetAppService _assetAppService;

    public ICurrentTenant CurrentTenant { get; set; } = null!;

    public AssetImportsJob(IAssetAppService assetAppService)
    {
        _assetAppService = assetAppService;
    }

    public override async Task ExecuteAsync(AssetImportsArgs args)
    {
        using (CurrentTenant.Change(args.TenantId))
        {
            foreach (var asset in args.Assets)
            {
                await _assetAppService.CreateAsync(asset);
            }
        }
    }
}
