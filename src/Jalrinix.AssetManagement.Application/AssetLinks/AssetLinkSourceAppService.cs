/*
 * Manages asset link sources through the standard create, read, update and delete operations, with
 * two additions. Before create or update mapping, it looks the name up in the repository and
 * rejects a name that another source already uses. GetListAsync seeds the built-in sources for the
 * current tenant when the repository is empty. It saves that seed inside the current unit of work
 * before querying, so the first list call already returns the seeded rows.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.AssetLinks.Dtos;
using Jalrinix.AssetManagement.Localization;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.AssetLinks;

/// <summary>
/// Reads need only an authenticated user; create, edit and delete also check the policy names
/// defined below.
/// </summary>
[Authorize]
[RemoteService(true, IsEnabled = false)]
public class AssetLinkSourceAppService : CrudAppService<AssetLinkSource, AssetLinkSourceDto, Guid, GetAssetLinkSourceRequestDto, AssetLinkSourceCreateDto, AssetLinkSourceUpdateDto>, IAssetLinkSourceAppService
{
    private readonly IAssetLinkSourceRepository _assetLinkSourceRepository;
    private readonly IAssetLinkSourceDataSeeder _assetLinkSourceDataSeeder;

    protected override string? CreatePolicyName => "AssetManagement.AssetLinkSource.Create";
    protected override string? DeletePolicyName => "AssetManagement.AssetLinkSource.Delete";
    protected override string? UpdatePolicyName => "AssetManagement.AssetLinkSource.Edit";

    public AssetLinkSourceAppService(
        IAssetLinkSourceRepository repository,
        IAssetLinkSourceDataSeeder assetLinkSourceDataSeeder
        ) : base(repository)
    {
        LocalizationResource = typeof(AssetManagementResource);
        _assetLinkSourceRepository = repository;
        _assetLinkSourceDataSeeder = assetLinkSourceDataSeeder;
    }

    protected override async Task MapToEntityAsync(AssetLinkSourceUpdateDto updateInput, AssetLinkSource entity)
    {
        // The lookup runs only when the name changes, so saving with an unchanged name never
        // conflicts with itself.
        if (entity.Name != updateInput.Name)
        {
            var foundEntity = await _assetLinkSourceRepository.FindByNameAsync(updateInput.Name);
            // A match on the entity being updated is not treated as a duplicate.
            if (foundEntity is not null && foundEntity.Id != entity.Id)
            {
                throw new UserFriendlyException(L["NameAlreadyExists", updateInput.Name]);
            }
        }
        // Base mapping runs only after the check passes, so a rejected update leaves the entity
        // untouched.
        await base.MapToEntityAsync(updateInput, entity);
    }

    protected override async Task<AssetLinkSource> MapToEntityAsync(AssetLinkSourceCreateDto createInput)
    {
        // On create, any existing source with this name is a conflict.
        var foundEntity = await _assetLinkSourceRepository.FindByNameAsync(createInput.Name);
        if (foundEntity is not null)
        {
            throw new UserFriendlyException(L["NameAlreadyExists", createInput.Name]);
        }
        return await base.MapToEntityAsync(createInput);
    }


    public async override Task<PagedResultDto<AssetLinkSourceDto>> GetListAsync(GetAssetLinkSourceRequestDto input)
    {
        // 若无任何数据，初始化系统内部数据
        var exists = await _assetLinkSourceRepository.AnyAsync();
        if (!exists)
        {
            // Seeds for the current tenant's Id, which is null for the host.
            await _assetLinkSourceDataSeeder.SeedAsync(CurrentTenant.Id);
            // Saves before the base query so that both the page and the total count include the
            // seeded rows.
            await CurrentUnitOfWork!.SaveChangesAsync();
        }
        return await base.GetListAsync(input);
    }

}
