/*
 * Module for the asset-management domain layer. It declares its module dependencies and registers
 * the AssetManagementResource localization resource. The resource's default culture is zh-Hans,
 * and its texts come from JSON files under the virtual path /Localization/AssetManagement.
 */
using DataPipeline;
using Jalrinix.AssetManagement.Localization;
using Jalrinix.AttachmentManagement;
using Jalrinix.Basals;
using Jalrinix.Coder;
using Jalrinix.ExtendPropertyManagement;
using Volo.Abp.Domain;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace Jalrinix.AssetManagement;

[DependsOn(
    typeof(AbpDddDomainModule),
    typeof(ExtendPropertyManagementApplicationModule),
    typeof(AttachmentManagementModule),
    typeof(BasalsModule),
    typeof(CoderModule),
    typeof(DataPipelineModule))]
public class AssetManagementDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpLocalizationOptions>(options =>
            options.Resources.Add<AssetManagementResource>("zh-Hans").AddVirtualJson("/Localization/AssetManagement"));
    }
}
