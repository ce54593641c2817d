/*
 * An empty class whose attribute names the AssetManagement localization resource.
 */
using Volo.Abp.Localization;

namespace Jalrinix.AssetManagement.Localization;

[LocalizationResourceName("AssetManagement")]
public class AssetManagementResource
{
}
