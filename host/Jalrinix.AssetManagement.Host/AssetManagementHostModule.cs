/*
 * Wires up the host. ABP loads the asset management application module and its dependencies first.
 * This module then binds AssetCategoryOptions from configuration and registers the HTTP client
 * factory that Program.cs relies on.
 */
using Jalrinix.AssetManagement.Assets;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrinix.AssetManagement.Host;

/// <summary>
/// 宿主模块：加载资产管理应用模块及其依赖
/// </summary>
[DependsOn(typeof(AssetManagementApplicationModule))]
public class AssetManagementHostModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // Binds the "AssetCategory" configuration section onto AssetCategoryOptions; a missing
        // section leaves the options at their defaults.
        Configure<AssetCategoryOptions>(context.Services.GetConfiguration().GetSection("AssetCategory"));
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddHttpClient();
    }
}
