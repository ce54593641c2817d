/*
 * Base for this module's application services: sets the localization resource for L[...] and the
 * context used for object mapping.
 */
using Jalrinix.AssetManagement.Localization;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement;

/* Inherit your application services from this class.
 */
public abstract class AssetManagementAppService : ApplicationService
{
    protected AssetManagementAppService()
    {
        LocalizationResource = typeof(AssetManagementResource);
        ObjectMapperContext = typeof(AssetManagementApplicationModule);
    }
}
