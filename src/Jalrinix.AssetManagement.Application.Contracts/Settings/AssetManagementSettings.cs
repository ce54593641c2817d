/*
 * Settings contract returning the asset-management settings, including the optional current
 * extend-property template id.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.Settings;

public class AssetManagementSettingDto
{
    public Guid? CurrentExtendPropertyTemplateId { get; set; }
}

public interface IAssetManagementSettingAppService : IApplicationService
{
    Task<AssetManagementSettingDto> GetSettingsAsync();
}
