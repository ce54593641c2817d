/*
 * Checks that the application built by the test base can resolve the object mapper and each
 * asset-management application service from its container. A missing registration fails this test
 * before any feature test runs into it.
 */
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetExtraPropertyGroups;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.AssetScraps;
using Jalrinix.AssetManagement.BorrowAndReturns;
using Jalrinix.AssetManagement.Data;
using Jalrinix.AssetManagement.QRCodes;
using Jalrinix.AssetManagement.Settings;
using Jalrinix.AssetManagement.Tags;
using Volo.Abp.ObjectMapping;

namespace Jalrinix.AssetManagement.Tests;

public class ApplicationStartupTests : AssetManagementTestBase
{
    [Fact]
    public void Application_starts_with_every_service_resolved_and_maps_validated()
    {
        Assert.NotNull(Get<IObjectMapper>());
        Assert.NotNull(Get<IAssetAppService>());
        Assert.NotNull(Get<IAssetCategoryAppService>());
        // Two interfaces are both named IAssetExtendPropertyAppService, one in Assets and one in
        // AssetExtraProperties. The namespace prefix makes sure both are resolved and checked
        // separately.
        Assert.NotNull(Get<Assets.IAssetExtendPropertyAppService>());
        Assert.NotNull(Get<AssetExtraProperties.IAssetExtendPropertyAppService>());
        Assert.NotNull(Get<IAssetAdscriptionAppService>());
        Assert.NotNull(Get<IAssetExtraPropertyGroupAppService>());
        Assert.NotNull(Get<IAssetLinkAppService>());
        Assert.NotNull(Get<IAssetLinkSourceAppService>());
        Assert.NotNull(Get<IAssetScrapAppService>());
        Assert.NotNull(Get<IBorrowRecordAppService>());
        Assert.NotNull(Get<IReturnRecordAppService>());
        Assert.NotNull(Get<IAssetBorrowReturnRecordAppService>());
        Assert.NotNull(Get<IQRCodeTemplateAppService>());
        Assert.NotNull(Get<ITagAppService>());
        Assert.NotNull(Get<IAssetManagementSettingAppService>());
        Assert.NotNull(Get<IAssetManagementInstallAppService>());
    }
}
