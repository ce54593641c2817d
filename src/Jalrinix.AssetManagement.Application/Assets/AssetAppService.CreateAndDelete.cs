/*
 * Create and delete operations for assets. Creation normalises the asset and device codes, rejects
 * codes already in use, inserts the asset, stores its extra property values under the new Id, then
 * re-reads the result through GetAsync. Deletion refuses assets that still have links, then
 * removes the extra property rows before the asset itself. Two helpers fill a DTO's
 * ExtraProperties, first by replacing the list and then by appending to it.
 */
using AutoMapper;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Jalrinix.AbpExtensions.EpPlusExtensions;
using Jalrinix.AssetManagement.AssetExtraProperties;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Jalrinix.AssetManagement.AssetExtraProperties.Dtos;
using Jalrinix.Coder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Volo.Abp.Guids;
using Volo.Abp.Json;
using Volo.Abp.ObjectExtending;

namespace Jalrinix.AssetManagement.Assets
{
    [Authorize]
    [RemoteService(IsEnabled = false)]
    public partial class AssetAppService : CrudAppService<Asset, AssetDto, Guid, GetAssetRequestDto, AssetCreateDto, AssetUpdateDto>, IAssetAppService
    {
        public async override Task<AssetDto> CreateAsync(AssetCreateDto input)
        {
            // A blank code or "N/A" is stored as "N/A" without a duplicate check, so many assets
            // can share "N/A". Only a real code such as "A-001" must be unique.
            if (string.IsNullOrWhiteSpace(input.AssetCode) || input.AssetCode == "N/A")
            {
                input.AssetCode = "N/A";
            }
            else
            {
                var entity = await _assetRepository.FindAsync(x => x.AssetCode == input.AssetCode);

                if (entity != null)
                {
                    throw new UserFriendlyException("资产编码已存在！");
                }
            }

            // Unlike the asset code, a blank or "N/A" device code becomes null rather than "N/A".
            if (string.IsNullOrWhiteSpace(input.DeviceCode) || input.DeviceCode == "N/A")
            {
                input.DeviceCode = null;
            }
            else
            {
                var entity = await _assetRepository.FindAsync(x =>
                    x.DeviceCode == input.DeviceCode);
                if (entity != null)
                {
                    throw new UserFriendlyException("设备编码已存在！");
                }
            }

            var entiyty = await MapToEntityAsync(input);

            // The insert must come before the extra properties are created, because they are keyed
            // by the entity's Id.
            await _assetRepository.InsertAsync(entiyty);

            await _assetExtraPropertyManager.CreateAsync(entiyty.Id, input.ExtraProperties.Convert(), true);

            // The returned DTO is rebuilt from the stored asset instead of from the input.
            return await GetAsync(entiyty.Id);
        }

        /// <summary>
        /// 移除资产
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        public override async Task DeleteAsync(Guid id)
        {
            var asset = await _assetRepository.GetAsync(id);
            if (asset != null && asset.AssetLinks.Any())
            {
                // Only the first link is named in the error, even when there are several.
                var assetLink = asset.AssetLinks.FirstOrDefault();
                throw new UserFriendlyException($"改资产已被[{assetLink.Source.Description}]使用，Id为[{assetLink.DataKey}]");
            }

            // Extra property rows are removed first so that none remain for an Id that no longer
            // exists.
            await DeleteExtraPropertiesAsync(id);
            await base.DeleteAsync(id);
        }

        /// <summary>
        /// 移除资产的扩展属性值
        /// </summary>
        private async Task DeleteExtraPropertiesAsync(Guid id)
        {
            await _assetExtraPropertyRepository.DeleteAsync(x => x.AssetId == id);
        }

        /// <summary>
        /// 映射扩展属性值到Dto
        /// </summary>
        private void MapExtraConfigValues(AssetDto dto, Dictionary<string, string> values)
        {
            // This replaces the whole list, so it must run before MapExtendPropertyAsync, which
            // appends to that list and needs it to be non-null.
            dto.ExtraProperties = values.MapToDtos();
        }

        /// <summary>
        /// 映射资产自身的扩展属性到Dto
        /// </summary>
        private Task MapExtendPropertyAsync(AssetDto dto, List<ExtendProperty> extendProperties)
        {
            dto.ExtraProperties.AddRange(extendProperties.Select(x => new ExtendPropertyDescriptorDto { FieldName = x.FieldName, Value = x.Value }));
            return Task.CompletedTask;
        }
    }
}
