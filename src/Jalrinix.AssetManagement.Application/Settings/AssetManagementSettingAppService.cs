/*
 * Reads the current tenant's asset management settings into a DTO. The only value is the
 * extend-property template id, which is stored as a string and parsed into a nullable Guid.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.SettingManagement;

namespace Jalrinix.AssetManagement.Settings;

[RemoteService(IsEnabled = false)]
public class AssetManagementSettingAppService : AssetManagementAppService, IAssetManagementSettingAppService
{
    public AssetManagementSettingAppService(ISettingManager settingManager)
    {
        SettingManager = settingManager;
    }

    protected ISettingManager SettingManager { get; private set; }
    
    public async Task<AssetManagementSettingDto> GetSettingsAsync()
    {
        var currentExtendPropertyTemplateIdString =
            await SettingManager.GetOrNullForCurrentTenantAsync("AssetManagement.CurrentExtendPropertyTemplateId")
                .ConfigureAwait(false);
        Guid? currentExtendPropertyTemplateId = null;
        // TryParse returns false for null or malformed text, so a missing setting and an
        // unparsable one both give a null template id.
        if (Guid.TryParse(currentExtendPropertyTemplateIdString, out var v))
        {
            currentExtendPropertyTemplateId = v;
        }

        return new AssetManagementSettingDto()
        {
            CurrentExtendPropertyTemplateId = currentExtendPropertyTemplateId
        };
    }
}
