/*
 * A second IAssetExtendPropertyAppService, declared in the Assets namespace. Like the one in
 * AssetExtraProperties, it sets properties from templates or id lists and manages properties and
 * templates. Here, however, the template calls may return null, enabled properties are filtered by
 * adscription id with an isAll flag, and there are no enable or disable calls.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.Assets;

public interface IAssetExtendPropertyAppService : IApplicationService
{
    Task SetExtraPropertiesByTemplateIdAsync(SetAssetExtraPropertiesByTemplateDto input);
    Task<Guid> GetCurrentExtraPropertyTemplateSettingAsync();
    Task SetExtraPropertiesAsync(SetAssetExtraPropertiesDto input);
    Task<PagedResultDto<AssetExtendPropertyDto>> GetExtendPropertiesAsync(GetAssetExtendPropertiesRequestDto input);
    Task<ExtendPropertyDto> CreateExtendPropertyAsync(CreateAssetExtendPropertyDto input);
    Task<ExtendPropertyDto> UpdateExtendPropertyAsync(Guid id, UpdateAssetExtendPropertyDto input);
    Task<PagedResultDto<ExtendPropertyTemplateDto>> GetExtendPropertyTemplatesAsync(GetAssetExtendPropertyTemplateRequestDto input);
    Task<ExtendPropertyTemplateDto?> CreateExtendPropertyTemplateAsync(CreateAssetExtendPropertyTemplateDto input);
    Task<ExtendPropertyTemplateDto?> UpdateExtendPropertyTemplateAsync(Guid id, UpdateAssetExtendPropertyTemplateDto input);
    /// <summary>
    /// When omitted, the adscription id defaults to null and isAll defaults to true.
    /// </summary>
    Task<ListResultDto<ExtendPropertyDto>> GetEnabledExtendPropertiesAsync(Guid? adscriptionId = null, bool isAll = true);
}
