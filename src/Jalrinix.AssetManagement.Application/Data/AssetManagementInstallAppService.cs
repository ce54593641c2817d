/*
 * Runs the registered data seeders once for each tenant that the tenant service lists; the class
 * is not exposed as a remote service.
 */
using Jalrinix.AssetManagement.Localization;
using System.Threading.Tasks;
using DataPipeline.Tenants;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Json;
using Volo.Abp.Localization;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Jalrinix.AssetManagement.Data;

[RemoteService(IsEnabled = false)]
public class AssetManagementInstallAppService : AssetManagementAppService, IAssetManagementInstallAppService
{
    private readonly IHdTenantAppService _tenantAppService;
    private readonly IDataSeeder _dataSeeder;

    public AssetManagementInstallAppService(IDataSeeder dataSeeder,IHdTenantAppService tenantAppService)
    {
        _dataSeeder = dataSeeder;
        _tenantAppService = tenantAppService;
    }

    /// <summary>
    /// 为所有租户执行种子数据初始化
    /// </summary>
    /// <returns></returns>
    public async Task SeedDataAsync()
    {
        // Tenants are seeded one after another, with tenant.Value passed to SeedAsync; an
        // exception from any seeder ends the loop, so later tenants are left unseeded.
        var output = await _tenantAppService.GetListAllAsync().ConfigureAwait(false);
        foreach (var tenant in output.Items)
        {
            await _dataSeeder.SeedAsync(tenant.Value).ConfigureAwait(false);
        }
    }
}
