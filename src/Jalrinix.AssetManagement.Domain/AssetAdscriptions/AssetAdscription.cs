/*
 * Defines the adscription aggregate, its links to extra-property configs, the asset-to-adscription
 * relation row, and the in-memory repositories. Every time a queryable is requested,
 * AssetAdscriptionRepository fills each link's AssetExtraPropertyConfig from the config
 * repository, so filtering, paging and name lookups all pass through that step. The two relation
 * repositories keep no rows of their own. One flattens Asset.AssetAdscriptions from the asset
 * repository. The other reads and edits AssetAdscription.AssetExtraProperties and saves through
 * the adscription repository.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.AssetManagement.Assets;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.AssetAdscriptions;

public class AssetAdscription : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string Name { get; set; }
    public string Key { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Links to extra-property configs owned by this aggregate. AdscriptionExtraPropertyRepository
    /// adds and removes entries in this list.
    /// </summary>
    public List<AdscriptionExtraProperty> AssetExtraProperties { get; protected set; } = new();
}

/// <summary>
/// Row with no id of its own. It is identified by the pair returned from GetKeys.
/// </summary>
public class AssetAdscriptionRelation : Entity
{
    public Guid AssetId { get; internal set; }
    public Guid AssetAdscriptionId { get; protected set; }
    public AssetAdscription? AssetAdscription { get; set; }

    protected AssetAdscriptionRelation() { }

    public AssetAdscriptionRelation(Guid assetId, Guid assetAdscriptionId)
    {
        AssetId = assetId;
        AssetAdscriptionId = assetAdscriptionId;
    }

    public override object?[] GetKeys() => [AssetId, AssetAdscriptionId];
}

public class AdscriptionExtraProperty : Entity
{
    public Guid AssetAdscriptionId { get; protected set; }
    public Guid AssetExtraPropertyConfigId { get; protected set; }
    public AssetExtraPropertyConfig? AssetExtraPropertyConfig { get; set; }

    protected AdscriptionExtraProperty() { }

    public AdscriptionExtraProperty(Guid assetAdscriptionId, Guid assetExtraPropertyConfigId)
    {
        AssetAdscriptionId = assetAdscriptionId;
        AssetExtraPropertyConfigId = assetExtraPropertyConfigId;
    }

    /// <summary>
    /// Composite key. A given config can appear at most once per adscription, and InsertAsync below
    /// enforces this.
    /// </summary>
    public override object?[] GetKeys() => [AssetAdscriptionId, AssetExtraPropertyConfigId];
}

public interface IAssetAdscriptionRepository : IRepository<AssetAdscription, Guid>
{
    Task<long> GetCountAsync(string? filter);
    Task<List<AssetAdscription>> GetListAsync(string? filter, string? sorting, int skipCount, int maxResultCount, bool includeDetails);
    Task<AssetAdscription?> FindByNameAsync(string name);
    /// <summary>
    /// A null configIds applies no config filter. An empty list matches nothing, because no link
    /// can be contained in it.
    /// </summary>
    Task<List<AssetAdscription>> GetListAllAsync(string? filter, List<Guid>? configIds, bool includeDetails);
}

public class AssetAdscriptionRepository : MemoryDbRepository<AssetAdscription, Guid>, IAssetAdscriptionRepository
{
    public async Task<long> GetCountAsync(string? filter) => (await GetFilteredAsync(filter)).LongCount();

    /// <summary>
    /// Sorting is a Dynamic LINQ expression string such as "Name desc". A blank value falls back to
    /// ordering by Name. Skip and Take then page the sorted result.
    /// </summary>
    public async Task<List<AssetAdscription>> GetListAsync(string? filter, string? sorting, int skipCount, int maxResultCount, bool includeDetails)
        => (await GetFilteredAsync(filter)).OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(AssetAdscription.Name) : sorting)
            .Skip(skipCount).Take(maxResultCount).ToList();

    public async Task<AssetAdscription?> FindByNameAsync(string name) => (await GetQueryableAsync()).FirstOrDefault(x => x.Name == name);

    public async Task<List<AssetAdscription>> GetListAllAsync(string? filter, List<Guid>? configIds, bool includeDetails)
        => (await GetFilteredAsync(filter))
            .Where(x => configIds == null || x.AssetExtraProperties.Any(p => configIds.Contains(p.AssetExtraPropertyConfigId)))
            .ToList();

    /// <summary>
    /// Materializes the current set and hands it to FillConfigsAsync before returning the base
    /// query. This runs on every call, so it costs a full read of both this repository and the
    /// config repository.
    /// </summary>
    public override async Task<IQueryable<AssetAdscription>> GetQueryableAsync()
    {
        var query = await base.GetQueryableAsync();
        await FillConfigsAsync(query.ToList());
        return query;
    }

    /// <summary>
    /// Substring match on Name, Key or Description, using string.Contains, which is ordinal and
    /// case-sensitive. A null or whitespace filter keeps every row.
    /// </summary>
    private async Task<IQueryable<AssetAdscription>> GetFilteredAsync(string? filter)
        => (await GetQueryableAsync()).Where(x => string.IsNullOrWhiteSpace(filter) || x.Name.Contains(filter) || x.Key.Contains(filter)
                                                  || x.Description.Contains(filter));

    /// <summary>
    /// Configs are indexed by Id. A link whose config id is not found gets a null navigation
    /// instead of an error.
    /// </summary>
    private async Task FillConfigsAsync(List<AssetAdscription> adscriptions)
    {
        var configs = (await LazyServiceProvider.LazyGetRequiredService<IAssetExtraPropertyConfigRepository>().GetQueryableAsync()).ToDictionary(x => x.Id);
        foreach (var item in adscriptions.SelectMany(x => x.AssetExtraProperties))
        {
            item.AssetExtraPropertyConfig = configs.GetValueOrDefault(item.AssetExtraPropertyConfigId);
        }
    }
}

// Read view of the relations held by the assets (Asset.AssetAdscriptions); change them through the Asset.
public class AssetAdscriptionRelationRepository : MemoryDbRepository<AssetAdscriptionRelation>
{
    /// <summary>
    /// Each call rebuilds the list from every asset the asset repository returns, so the result
    /// follows the current Asset.AssetAdscriptions collections.
    /// </summary>
    public override async Task<IQueryable<AssetAdscriptionRelation>> GetQueryableAsync()
        => (await LazyServiceProvider.LazyGetRequiredService<IAssetRepository>().GetQueryableAsync())
            .SelectMany(x => x.AssetAdscriptions).ToList().AsQueryable();
}

// The rows live in AssetAdscription.AssetExtraProperties; this repository reads and changes them there.
public class AdscriptionExtraPropertyRepository : MemoryDbRepository<AdscriptionExtraProperty>
{
    /// <summary>
    /// Resolved on first use through the lazy service provider rather than injected.
    /// </summary>
    protected IAssetAdscriptionRepository Adscriptions => LazyServiceProvider.LazyGetRequiredService<IAssetAdscriptionRepository>();

    public override async Task<IQueryable<AdscriptionExtraProperty>> GetQueryableAsync()
        => (await Adscriptions.GetQueryableAsync()).SelectMany(x => x.AssetExtraProperties).ToList().AsQueryable();

    /// <summary>
    /// GetAsync fails when the adscription does not exist. Inserting a config that is already
    /// linked changes nothing and still returns the entity passed in.
    /// </summary>
    public override async Task<AdscriptionExtraProperty> InsertAsync(AdscriptionExtraProperty entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        var adscription = await Adscriptions.GetAsync(entity.AssetAdscriptionId);
        if (!adscription.AssetExtraProperties.Any(x => x.AssetExtraPropertyConfigId == entity.AssetExtraPropertyConfigId))
        {
            adscription.AssetExtraProperties.Add(entity);
            await Adscriptions.UpdateAsync(adscription, autoSave, cancellationToken);
        }
        return entity;
    }

    /// <summary>
    /// Matches by config id within the adscription. A missing adscription or no matching link ends
    /// without calling UpdateAsync.
    /// </summary>
    public override async Task DeleteAsync(AdscriptionExtraProperty entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        var adscription = await Adscriptions.FindAsync(entity.AssetAdscriptionId);
        if (adscription != null && adscription.AssetExtraProperties.RemoveAll(x => x.AssetExtraPropertyConfigId == entity.AssetExtraPropertyConfigId) > 0)
        {
            await Adscriptions.UpdateAsync(adscription, autoSave, cancellationToken);
        }
    }
}
