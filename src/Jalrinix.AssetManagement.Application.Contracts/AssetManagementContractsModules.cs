/*
 * Two empty ABP modules that only declare a dependency, so loading either one also loads
 * AssetManagementDomainModule.
 */
using Volo.Abp.Modularity;

namespace Jalrinix.AssetManagement;

[DependsOn(typeof(AssetManagementDomainModule))]
public class AssetManagementApplicationContractsModule : AbpModule
{
}

[DependsOn(typeof(AssetManagementDomainModule))]
public class AssetManagementAssetLinksContractsModule : AbpModule
{
}
