/*
 * Scrap order aggregate that holds the assets being scrapped, an audit status and an optional
 * workflow instance id. The repository fills Assets by matching each asset's AssetScrapId when
 * loaded with details. On update it saves the order's assets before the order itself, so status
 * changes made by Scrap are stored with the order.
 */
using Jalrinix.AssetManagement.Assets;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.AssetScraps;

public class AssetScrap : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string Name { get; set; }
    public AssetScrapStatus Status { get; protected set; }
    public Guid? WorkFlowInstanceId { get; set; }
    public List<Asset> Assets { get; set; } = new();

    public void SetStatus(AssetScrapStatus status) => Status = status;

    /// <summary>
    /// Throws a UserFriendlyException when the asset is not in this order. The status change
    /// happens in memory and is saved through AssetScrapRepository.UpdateAsync.
    /// </summary>
    public void Scrap(Guid assetId)
    {
        var asset = Assets.FirstOrDefault(x => x.Id == assetId)
            ?? throw new UserFriendlyException($"资产{assetId}不在报废单{Name}中");
        asset.SetStatus(AssetStatus.Scrapped);
    }
}

public enum AssetScrapStatus
{
    Auditing,
    Rejected,
    Audited
}

public interface IAssetScrapRepository : IRepository<AssetScrap, Guid>
{
}

public class AssetScrapRepository : MemoryDbRepository<AssetScrap, Guid>, IAssetScrapRepository
{
    /// <summary>
    /// Loads all assets and keeps those whose AssetScrapId equals each order's Id. An order with no
    /// such assets gets an empty list.
    /// </summary>
    public override async Task<IQueryable<AssetScrap>> WithDetailsAsync()
    {
        var scraps = (await GetQueryableAsync()).ToList();
        var assets = (await LazyServiceProvider.LazyGetRequiredService<IRepository<Asset, Guid>>().GetQueryableAsync()).ToList();
        scraps.ForEach(s => s.Assets = assets.Where(a => a.AssetScrapId == s.Id).ToList());
        return scraps.AsQueryable();
    }

    /// <summary>
    /// The assets are saved first and then the order. Both calls use the same autoSave flag.
    /// </summary>
    public override async Task<AssetScrap> UpdateAsync(AssetScrap entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        await LazyServiceProvider.LazyGetRequiredService<IRepository<Asset, Guid>>().UpdateManyAsync(entity.Assets, autoSave, cancellationToken);
        return await base.UpdateAsync(entity, autoSave, cancellationToken);
    }
}
