/*
 * Checks and normalizes the asset and device codes, then updates the asset through the base CRUD
 * service and saves its extra properties. A blank or "N/A" asset code is stored as "N/A". A blank
 * or "N/A" device code is cleared to null. Any other code found on a different asset makes the
 * update throw a UserFriendlyException.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.Assets.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.AutoMapper;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Jalrinix.AssetManagement.AssetExtraProperties;
using Jalrinix.AssetManagement.AssetExtraProperties.Dtos;

namespace Jalrinix.AssetManagement.Assets;

public partial class AssetAppService
    : CrudAppService<Asset, AssetDto, Guid, GetAssetRequestDto, AssetCreateDto, AssetUpdateDto>, IAssetAppService
{
    public override async Task<AssetDto> UpdateAsync(Guid id, AssetUpdateDto input)
    {
        if (input.AssetCode.IsNullOrWhiteSpace() || input.AssetCode == "N/A")
        {
            input.AssetCode = "N/A";
        }
        else
        {
            var existing = await _assetRepository.FindAsync(x => x.AssetCode == input.AssetCode).ConfigureAwait(false);
            // A match on the asset's own id is allowed, so saving an asset with its unchanged code
            // is not treated as a duplicate.
            if (existing is not null && existing.Id != id)
            {
                throw new UserFriendlyException("资产编码已存在！");
            }
        }

        if (input.DeviceCode.IsNullOrWhiteSpace() || input.DeviceCode == "N/A")
        {
            input.DeviceCode = null;
        }
        else
        {
            var existing = await _assetRepository.FindAsync(x => x.DeviceCode == input.DeviceCode).ConfigureAwait(false);
            if (existing is not null && existing.Id != id)
            {
                throw new UserFriendlyException("设备编码已存在！");
            }
        }

        // Both checks run before this call, so a conflicting code throws before anything is
        // written.
        var res = await base.UpdateAsync(id, input).ConfigureAwait(false);

        // Extra properties are saved separately against the updated asset's id, after the base
        // update has returned.
        await _assetExtraPropertyManager.UpdateAsync(res.Id,input.ExtraProperties.Convert()
            ).ConfigureAwait(false);

        return res;
    }
}
