/*
 * Keeps assets in memory and answers filtered, sorted and paged queries, wrapping each result in
 * an AssetWithDetail with its extra-property row, extend properties, photo album, attachments,
 * links and tags. GetQueryableAsync is overridden so that every query method here fills tags,
 * adscriptions, category and links from their own repositories before filtering. The list, count
 * and id methods share GetFilteredQueryAsync, and detail loading runs only on the assets left
 * after paging. Insert and update set child asset ids, refill navigations for the changed asset
 * and recount tag usage. Delete only recounts tag usage.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Tags;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.AttachmentManagement.PhotoAlbums;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Jalrinix.Utility.Linqs;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;

namespace Jalrinix.AssetManagement.Assets;

/// <summary>
/// Its defaults come from the constructor arguments, so category, links and tags reflect whatever
/// navigations were filled on the asset when it was built.
/// </summary>
public class AssetWithDetail(Asset asset, AssetExtraProperty? extraProperty)
{
    public Asset Asset { get; set; } = asset;
    public AssetExtraProperty? ExtraProperty { get; set; } = extraProperty;
    /// <summary>
    /// Holds the row's own FieldValues dictionary rather than a new one, so changes made through
    /// either reference show in both. It is empty when there is no row.
    /// </summary>
    public Dictionary<string, string> AssetExtraPropertyConfigs { get; set; } = extraProperty?.FieldValues ?? new();
    public List<ExtendProperty> ExtendProperties { get; set; } = new();
    public AssetCategory? AssetCategory { get; set; } = asset?.Category;
    public List<PhotoAlbum> PhotoAlbums { get; set; } = new();
    public List<Attachment> Attachments { get; set; } = new();
    public List<AssetLink> AssetLinks { get; set; } = asset?.AssetLinks ?? new();
    /// <summary>
    /// Tag links whose Tag navigation is null are dropped, so a link whose TagId matched no tag in
    /// FillNavigationsAsync does not appear.
    /// </summary>
    public List<Tag> Tags { get; set; } = asset?.Tags.Where(x => x.Tag != null).Select(x => x.Tag!).ToList() ?? new();
}

public interface IAssetRepository : IRepository<Asset, Guid>
{
    Task<List<AssetWithDetail>> GetListWithDetailAsync(string? filter, AssetStatus? status, bool? isLinked, List<Guid>? assetLinkSourceIds,
        List<string>? tags, List<Guid>? assetAdscriptionIds, List<NameValue>? extendProperties, List<DynamicCondition>? conditions,
        int skipCount = 0, int maxResultCount = int.MaxValue, string? sorting1 = null, string? sorting2 = null);
    Task<long> GetCountAsync(string? filter, AssetStatus? status, bool? isLinked, List<Guid>? assetLinkSourceIds,
        List<string>? tags, List<Guid>? assetAdscriptionIds, List<NameValue>? extendProperties, List<DynamicCondition>? conditions);
    Task<List<Guid>> GeIdsAsync(string? filter, AssetStatus? status, bool? isLinked, List<Guid>? assetLinkSourceIds,
        List<string>? tags, List<Guid>? assetAdscriptionIds, List<NameValue>? extendProperties, List<DynamicCondition>? conditions);
    Task<List<AssetWithDetail>> GetByIdsWithDetailAsync(Guid[] ids);
    Task<List<AssetWithDetail>> GetAssetChangeWithDetailAsync(DateTime startTime, DateTime endTime);
    Task<AssetWithDetail?> FindByIdWithDetailsAsync(Guid id);
    Task<Asset?> FindByCodeAsync(string code);
    Task<List<Asset>> GetByIdsAsync(Guid[] ids);
}

public class AssetRepository : MemoryDbRepository<Asset, Guid>, IAssetRepository
{
    public async Task<List<AssetWithDetail>> GetListWithDetailAsync(string? filter, AssetStatus? status, bool? isLinked, List<Guid>? assetLinkSourceIds,
        List<string>? tags, List<Guid>? assetAdscriptionIds, List<NameValue>? extendProperties, List<DynamicCondition>? conditions,
        int skipCount = 0, int maxResultCount = int.MaxValue, string? sorting1 = null, string? sorting2 = null)
    {
        var query = await GetFilteredQueryAsync(filter, status, isLinked, assetLinkSourceIds, tags, assetAdscriptionIds, extendProperties, conditions);
        // Joins the non-blank sort strings with a comma. For example, sorting1 "Name" and sorting2
        // "Code desc" give "Name,Code desc", and sorting1 "Name" with a null sorting2 gives
        // "Name". Two blank values give an empty string, which falls back to newest CreationTime
        // first.
        var sorting = string.Join(",", new[] { sorting1, sorting2 }.Where(x => !string.IsNullOrWhiteSpace(x)));
        query = query.OrderBy(sorting.Length == 0 ? "CreationTime desc" : sorting);
        // Paging runs before ToDetailsAsync, so the album lookups happen only for the assets on
        // the returned page.
        return await ToDetailsAsync(query.Skip(skipCount).Take(maxResultCount).ToList());
    }

    /// <summary>
    /// Uses the same filters as GetListWithDetailAsync but no sorting or paging, so a count and a
    /// page stay consistent for the same arguments.
    /// </summary>
    public async Task<long> GetCountAsync(string? filter, AssetStatus? status, bool? isLinked, List<Guid>? assetLinkSourceIds,
        List<string>? tags, List<Guid>? assetAdscriptionIds, List<NameValue>? extendProperties, List<DynamicCondition>? conditions)
        => (await GetFilteredQueryAsync(filter, status, isLinked, assetLinkSourceIds, tags, assetAdscriptionIds, extendProperties, conditions)).LongCount();

    /// <summary>
    /// Returns the ids of all matching assets, newest CreationTime first, with no paging and no
    /// detail loading.
    /// </summary>
    public async Task<List<Guid>> GeIdsAsync(string? filter, AssetStatus? status, bool? isLinked, List<Guid>? assetLinkSourceIds,
        List<string>? tags, List<Guid>? assetAdscriptionIds, List<NameValue>? extendProperties, List<DynamicCondition>? conditions)
        => (await GetFilteredQueryAsync(filter, status, isLinked, assetLinkSourceIds, tags, assetAdscriptionIds, extendProperties, conditions))
            .OrderByDescending(x => x.CreationTime).Select(x => x.Id).ToList();

    /// <summary>
    /// Results follow repository order, not the order of ids. Unknown ids are skipped, and a
    /// repeated id still yields the asset once.
    /// </summary>
    public async Task<List<AssetWithDetail>> GetByIdsWithDetailAsync(Guid[] ids)
        => await ToDetailsAsync((await GetQueryableAsync()).Where(x => ids.Contains(x.Id)).ToList());

    public async Task<List<AssetWithDetail>> GetAssetChangeWithDetailAsync(DateTime startTime, DateTime endTime)
    {
        // Turning off the soft-delete filter lets assets deleted within the window come back
        // through their DeletionTime.
        using (DataFilter.Disable<ISoftDelete>())
        {
            // Both bounds are inclusive. A null time compares as false, so a never-modified asset
            // is matched only by its CreationTime or DeletionTime.
            bool InRange(DateTime? time) => time >= startTime && time <= endTime;
            return await ToDetailsAsync((await GetQueryableAsync()).ToList()
                .Where(x => InRange(x.CreationTime) || InRange(x.LastModificationTime) || InRange(x.DeletionTime)).ToList());
        }
    }

    public async Task<AssetWithDetail?> FindByIdWithDetailsAsync(Guid id) => (await GetByIdsWithDetailAsync([id])).FirstOrDefault();

    public async Task<Asset?> FindByCodeAsync(string code)
    {
        var query = await GetQueryableAsync();
        // A match on AssetCode wins over a match on Code. If asset A has AssetCode "X1" and asset
        // B has Code "X1", A is returned. Both comparisons are exact and case-sensitive.
        return query.FirstOrDefault(x => x.AssetCode == code) ?? query.FirstOrDefault(x => x.Code == code);
    }

    public async Task<List<Asset>> GetByIdsAsync(Guid[] ids) => (await GetQueryableAsync()).Where(x => ids.Contains(x.Id)).ToList();

    public override async Task<IQueryable<Asset>> GetQueryableAsync()
    {
        var query = await base.GetQueryableAsync();
        // Loads the tag, adscription, category and link repositories in full once per call,
        // however many assets the caller keeps afterwards.
        await FillNavigationsAsync(query.ToList());
        return query;
    }

    public override async Task<Asset> InsertAsync(Asset entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        await base.InsertAsync(entity, autoSave, cancellationToken);
        // The base insert comes first so that the tag recount, which reads the stored collection,
        // includes the new asset.
        await AfterChangeAsync(entity);
        return entity;
    }

    public override async Task<Asset> UpdateAsync(Asset entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        await base.UpdateAsync(entity, autoSave, cancellationToken);
        await AfterChangeAsync(entity);
        return entity;
    }

    public override async Task DeleteAsync(Asset entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        await base.DeleteAsync(entity, autoSave, cancellationToken);
        // Runs after the delete so the removed or soft-deleted asset no longer adds to any tag's
        // UsageCount.
        await UpdateTagUsageCountsAsync();
    }

    /// <summary>
    /// Each supplied argument narrows the result further, and a null or empty argument applies no
    /// condition.
    /// </summary>
    protected virtual async Task<IQueryable<Asset>> GetFilteredQueryAsync(string? filter, AssetStatus? status, bool? isLinked, List<Guid>? assetLinkSourceIds,
        List<string>? tags, List<Guid>? assetAdscriptionIds, List<NameValue>? extendProperties, List<DynamicCondition>? conditions)
    {
        var query = await GetQueryableAsync();
        if (!string.IsNullOrWhiteSpace(filter))
        {
            // Case-insensitive substring match on name, Code, AssetCode or DeviceCode; for
            // example, "ab" matches Code "XAB-1". The query is materialized first, so everything
            // after this step runs in memory.
            bool Match(string? text) => text != null && text.Contains(filter, StringComparison.OrdinalIgnoreCase);
            query = query.ToList().Where(x => Match(x.Name) || Match(x.Code) || Match(x.AssetCode) || Match(x.DeviceCode)).AsQueryable();
        }
        if (status.HasValue) query = query.Where(x => x.Status == status);
        var sourceIds = assetLinkSourceIds ?? new();
        if (isLinked.HasValue)
        {
            // With no source ids, isLinked true keeps assets that have any link and false keeps
            // assets with none. With source ids [S], true keeps assets linked to S and false keeps
            // assets with no link to S.
            query = query.Where(x => x.AssetLinks.Any(l => sourceIds.Count == 0 || sourceIds.Contains(l.AssetLinkSourceId)) == isLinked.Value);
        }
        else if (sourceIds.Count > 0)
        {
            // Without isLinked, source ids filter on AssetLinkSources, which is a different
            // collection from the AssetLinks used above.
            query = query.Where(x => x.AssetLinkSources.Any(s => sourceIds.Contains(s.AssetLinkSourceId)));
        }
        // Keeps an asset if any of its tag names equals any requested name exactly. Tag links with
        // an unfilled Tag are ignored.
        if (tags is { Count: > 0 }) query = query.Where(x => x.Tags.Any(t => t.Tag != null && tags.Contains(t.Tag.Name)));
        if (assetAdscriptionIds is { Count: > 0 })
        {
            query = query.Where(x => x.AssetAdscriptions.Any(a => assetAdscriptionIds.Contains(a.AssetAdscriptionId)));
        }
        if (extendProperties is { Count: > 0 })
        {
            // Keeps only the first extra-property row for each asset id, taken in repository
            // order.
            var rows = (await LazyServiceProvider.LazyGetRequiredService<IAssetExtraPropertyRepository>().GetQueryableAsync())
                .GroupBy(x => x.AssetId).ToDictionary(x => x.Key, x => x.First());
            // Assets without a row are excluded even when every requested value is empty. A
            // property with an empty value is skipped. Otherwise the field must contain the value
            // case-insensitively; for example, Color "red" matches "Dark Red", while a missing
            // field becomes "" and fails.
            query = query.Where(x => rows.ContainsKey(x.Id) && extendProperties.All(p => string.IsNullOrEmpty(p.Value)
                                         || (rows[x.Id].GetValue(p.Name) ?? "").Contains(p.Value, StringComparison.OrdinalIgnoreCase)));
        }
        return query.WhereDynamic(conditions);
    }

    /// <summary>
    /// Loads all extra-property rows and all asset extend properties once, then makes one album
    /// lookup per asset. The output keeps the input order.
    /// </summary>
    protected virtual async Task<List<AssetWithDetail>> ToDetailsAsync(List<Asset> assets)
    {
        var rows = (await LazyServiceProvider.LazyGetRequiredService<IAssetExtraPropertyRepository>().GetQueryableAsync()).ToList();
        var extendProperties = (await LazyServiceProvider.LazyGetRequiredService<IExtendPropertyRepository>().GetQueryableAsync())
            .Where(x => x.EntityTypeName == Asset.EntityTypeName && !string.IsNullOrEmpty(x.EntityId)).ToList();
        var albumManager = LazyServiceProvider.LazyGetRequiredService<IPhotoAlbumManager>();
        var result = new List<AssetWithDetail>();
        foreach (var asset in assets)
        {
            // Looks up the album by asset entity type, the asset id as a string and a fixed third
            // argument. A null result leaves PhotoAlbums and Attachments empty.
            var album = await albumManager.FindAsync(Asset.EntityTypeName, asset.Id.ToString(), "PhotoAlbum.Assets");
            var row = rows.FirstOrDefault(x => x.AssetId == asset.Id);
            result.Add(new AssetWithDetail(asset, row)
            {
                ExtendProperties = extendProperties.Where(x => x.EntityId == Asset.GetEntntyId(asset.Id)).OrderBy(x => x.Sort).ToList(),
                PhotoAlbums = album == null ? new() : [album],
                Attachments = album?.Photos.Where(x => x.Attachment != null).Select(x => x.Attachment!).ToList() ?? new()
            });
        }
        return result;
    }

    protected virtual async Task FillNavigationsAsync(List<Asset> assets)
    {
        // An empty list returns before any of the four repositories is loaded.
        if (assets.Count == 0) return;
        // ToDictionary throws if a repository yields two entities with the same id.
        var tags = (await LazyServiceProvider.LazyGetRequiredService<ITagRepository>().GetQueryableAsync()).ToDictionary(x => x.Id);
        var adscriptions = (await LazyServiceProvider.LazyGetRequiredService<IAssetAdscriptionRepository>().GetQueryableAsync()).ToDictionary(x => x.Id);
        var categories = (await LazyServiceProvider.LazyGetRequiredService<IAssetCategoryRepository>().GetQueryableAsync()).ToDictionary(x => x.Id);
        var links = (await LazyServiceProvider.LazyGetRequiredService<IAssetLinkRepository>().WithDetailsAsync()).ToLookup(x => x.AssetId);
        foreach (var asset in assets)
        {
            // GetValueOrDefault leaves a navigation null when its id is not found rather than
            // throwing.
            asset.Tags.ForEach(x => x.Tag = tags.GetValueOrDefault(x.TagId));
            asset.AssetAdscriptions.ForEach(x => x.AssetAdscription = adscriptions.GetValueOrDefault(x.AssetAdscriptionId));
            asset.Category = asset.CategoryId.HasValue ? categories.GetValueOrDefault(asset.CategoryId.Value) : null;
            // A lookup returns an empty sequence for an asset without links, so AssetLinks becomes
            // an empty list, not null.
            asset.AssetLinks = links[asset.Id].ToList();
        }
    }

    /// <summary>
    /// Shared by insert and update. Child asset ids are set before navigations are filled and tags
    /// are recounted.
    /// </summary>
    private async Task AfterChangeAsync(Asset entity)
    {
        entity.SetChildrenAssetId();
        await FillNavigationsAsync([entity]);
        await UpdateTagUsageCountsAsync();
    }

    private async Task UpdateTagUsageCountsAsync()
    {
        List<Asset> assets;
        // Takes a snapshot under a lock on the raw Collection and excludes soft-deleted assets by
        // their IsDeleted flag.
        lock (Collection) assets = Collection.Where(x => !x.IsDeleted).ToList();
        foreach (var tag in await LazyServiceProvider.LazyGetRequiredService<ITagRepository>().GetListAsync())
        {
            // Counts assets, not links. A tag referenced by two live assets gets 2, and a tag
            // referenced by none gets 0.
            tag.UsageCount = assets.Count(a => a.Tags.Any(t => t.TagId == tag.Id));
        }
    }
}
