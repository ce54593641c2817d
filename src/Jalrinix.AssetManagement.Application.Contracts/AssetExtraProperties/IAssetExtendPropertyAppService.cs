/*
 * Application service contract for asset extend properties. It sets the active set from a template
 * or from an explicit id list, creates and edits properties and templates, lists them, and turns a
 * single property on or off. Jalrinix.AssetManagement.Assets declares an interface with the same
 * name but different members, so the namespace import decides which one is bound.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.ExtendPropertyManagement.ExtendProperties.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.AssetExtraProperties;

public interface IAssetExtendPropertyAppService : IApplicationService
{
    /// <summary>
    /// Both setter calls carry a DisableNotContains flag and an optional adscription id in their
    /// DTOs.
    /// </summary>
    Task SetExtraPropertiesByTemplateIdAsync(SetAssetExtraPropertiesByTemplateDto input);
    Task<Guid> GetCurrentExtraPropertyTemplateSettingAsync();
    Task SetExtraPropertiesAsync(SetAssetExtraPropertiesDto input);
    Task<PagedResultDto<AssetExtendPropertyDto>> GetExtendPropertiesAsync(GetAssetExtendPropertiesRequestDto input);
    Task<ExtendPropertyDto> CreateExtendPropertyAsync(CreateAssetExtendPropertyDto input);
    Task<ExtendPropertyDto> UpdateExtendPropertyAsync(Guid id, UpdateAssetExtendPropertyDto input);
    Task<PagedResultDto<ExtendPropertyTemplateDto>> GetExtendPropertyTemplatesAsync(GetAssetExtendPropertyTemplateRequestDto input);
    Task<ExtendPropertyTemplateDto> CreateExtendPropertyTemplateAsync(CreateAssetExtendPropertyTemplateDto input);
    Task<ExtendPropertyTemplateDto> UpdateExtendPropertyTemplateAsync(Guid id, UpdateAssetExtendPropertyTemplateDto input);
    /// <summary>
    /// Both parameters are optional and arrive as null when omitted.
    /// </summary>
    Task<ListResultDto<ExtendPropertyDto>> GetEnabledExtendPropertiesAsync(string? adscriptionKeys = null, bool? isAddGlobal = null);
    Task EnableAsync(Guid extendPropertyId);
    Task DisableAsync(Guid extendPropertyId);
}
