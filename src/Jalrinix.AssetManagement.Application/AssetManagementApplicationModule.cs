/*
 * Registers the module's application-layer services and options. It sets up AutoMapper from this
 * assembly's profiles, validating them, and swaps in RemoteAssetCodeGenerator for
 * IAssetCodeGenerator. It can also fill the asset category list from an Excel workbook, and it
 * binds the asset link seed options from the "AssetLinks" configuration section.
 */
using System.Collections.Generic;
using System.Linq;
using Jalrinix.AbpExtensions.EpPlus;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.ExtendPropertyManagement;
using Volo.Abp;
using Volo.Abp.AutoMapper;
using Volo.Abp.Application;
using Volo.Abp.Http;
using Volo.Abp.Modularity;
using Volo.Abp.Threading;
using Jalrinix.ValueTaker;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;

namespace Jalrinix.AssetManagement;

[DependsOn(
    typeof(AbpHttpAbstractionsModule),
    typeof(AssetManagementAssetLinksContractsModule),
    typeof(AssetManagementDomainModule),
    typeof(AssetManagementApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(ExtendPropertyManagementApplicationModule),
    typeof(ValueTakerApplicationModule)
    )]
public class AssetManagementApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();

        context.Services.AddAutoMapperObjectMapper<AssetManagementApplicationModule>();
        // Replace removes an existing IAssetCodeGenerator registration and adds this one, so
        // resolving the interface yields a new RemoteAssetCodeGenerator each time.
        context.Services.Replace(ServiceDescriptor.Transient<IAssetCodeGenerator,RemoteAssetCodeGenerator>());
        
        Configure<AbpAutoMapperOptions>(options =>
        {
            options.AddMaps<AssetManagementApplicationModule>(validate: true);
        });

        // The lambda runs when AssetCategoryOptions is first resolved, not here, and only after
        // any earlier Configure calls have set IsEnabledInit.
        Configure<AssetCategoryOptions>(options =>
        {
            // With init disabled, AssetCategories keeps whatever earlier configuration gave it.
            if (!options.IsEnabledInit)
            {
                return;
            }
            // Loading blocks the calling thread until it finishes. The dictionary maps each
            // AssetCategoryData property to the spreadsheet column header it is read from. The
            // path is relative, so it depends on the process working directory.
            var assetCategoryDatas = AsyncHelper.RunSync(() =>
                new FileExtensionService().LoadFromExcel<AssetCategoryData>(
                    "temp/asset-categories.xlsx",
                    new Dictionary<string, string>()
                    {
                        { nameof(AssetCategoryData.CategoryCode), "代码" },
                        { nameof(AssetCategoryData.ParentCategoryCode), "父代码" },
                        { nameof(AssetCategoryData.DisplayName), "名称" },
                        { nameof(AssetCategoryData.Unit), "计量单位" },
                        { nameof(AssetCategoryData.Description), "说明" },
                        { nameof(AssetCategoryData.Adscription), "归属" },
                    }, 1, 1, 0));
            options.AssetCategories = assetCategoryDatas.ToList();
        });

        // Values under the AssetLinks key bind to AssetLinkSourceDataSeedOptions by property name.
        Configure<AssetLinkSourceDataSeedOptions>(configuration.GetSection("AssetLinks"));
    }
}
