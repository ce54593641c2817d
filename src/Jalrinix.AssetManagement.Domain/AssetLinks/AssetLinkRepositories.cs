/*
 * Repositories for asset links and link sources, plus a domain service that forwards name lookups
 * to the source repository. Source lookups by name and link lookups by source and asset pair
 * return the first match or null. Loading links with details attaches each link's source.
 */
using Volo.Abp.Data;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.Domain.Services;

namespace Jalrinix.AssetManagement.AssetLinks;

public interface IAssetLinkRepository : IRepository<AssetLink, Guid>
{
    Task<AssetLink?> FindAsync(Guid assetLinkSourceId, Guid assetId);
}

public interface IAssetLinkSourceRepository : IRepository<AssetLinkSource, Guid>
{
    Task<AssetLinkSource?> FindByNameAsync(string name);
}

public interface IAssetLinkSourceManager
{
    Task<AssetLinkSource?> FindByNameAsync(string name);
}

public class AssetLinkRepository : MemoryDbRepository<AssetLink, Guid>, IAssetLinkRepository
{
    /// <summary>
    /// Returns the first link for that source and asset pair, or null. Nothing here stops the pair
    /// from occurring more than once.
    /// </summary>
    public async Task<AssetLink?> FindAsync(Guid assetLinkSourceId, Guid assetId)
        => (await GetQueryableAsync()).FirstOrDefault(x => x.AssetLinkSourceId == assetLinkSourceId && x.AssetId == assetId);

    /// <summary>
    /// The soft-delete filter is turned off while sources load, so a link whose source was
    /// soft-deleted still gets its Source. A source id with no row at all leaves Source null. The
    /// returned queryable runs over the materialized list.
    /// </summary>
    public override async Task<IQueryable<AssetLink>> WithDetailsAsync()
    {
        var links = (await GetQueryableAsync()).ToList();
        using (DataFilter.Disable<ISoftDelete>())
        {
            var sources = (await LazyServiceProvider.LazyGetRequiredService<IRepository<AssetLinkSource, Guid>>().GetQueryableAsync()).ToList();
            links.ForEach(l => l.Source = sources.FirstOrDefault(s => s.Id == l.AssetLinkSourceId));
        }
        return links.AsQueryable();
    }
}

public class AssetLinkSourceRepository : MemoryDbRepository<AssetLinkSource, Guid>, IAssetLinkSourceRepository
{
    public async Task<AssetLinkSource?> FindByNameAsync(string name)
        => (await GetQueryableAsync()).FirstOrDefault(x => x.Name == name);
}

public class AssetLinkSourceManager(IAssetLinkSourceRepository repository) : DomainService, IAssetLinkSourceManager
{
    public Task<AssetLinkSource?> FindByNameAsync(string name) => repository.FindByNameAsync(name);
}
