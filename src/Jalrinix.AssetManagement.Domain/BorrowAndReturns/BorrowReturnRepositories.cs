/*
 * Provides in-memory repositories for borrow records, return records and the asset rows that link
 * them. The asset-row repository answers its list, count and last-record queries from one
 * in-memory join of each row with its borrow record and its return record, if any. It filters by
 * whichever arguments are non-null and orders newest row first. The WithDetailsAsync overrides
 * materialize lists and attach related entities.
 */
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.BorrowAndReturns.Models;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.Timing;

namespace Jalrinix.AssetManagement.BorrowAndReturns;

public interface IBorrowRecordRepository : IRepository<BorrowRecord, Guid>
{
    Task<BorrowRecord?> LastOrDefaultAsync(string businessType, string businessId);
}

public interface IReturnRecordRepository : IRepository<ReturnRecord, Guid>
{
}

public interface IAssetBorrowReturnRecordRepository : IRepository<AssetBorrowReturnRecord, Guid>
{
    Task<List<AssetBorrowReturnRecordModel>> GetListAsync(Guid? assetId, string? businessType, Guid? borrowRecordId, Guid? borrowUserId,
        Guid? borrowOrganizationUnitId, DateTime? borrowBeginTime, DateTime? borrowEndTime, Guid? returnRecordId, Guid? returnUserId,
        Guid? returnOrganizationUnitId, DateTime? returnBeginTime, DateTime? returnEndTime, bool? isReturn, bool? isDeferred,
        int skipCount, int maxResultCount);

    Task<long> GetCountAsync(Guid? assetId, string? businessType, Guid? borrowRecordId, Guid? borrowUserId,
        Guid? borrowOrganizationUnitId, DateTime? borrowBeginTime, DateTime? borrowEndTime, Guid? returnRecordId, Guid? returnUserId,
        Guid? returnOrganizationUnitId, DateTime? returnBeginTime, DateTime? returnEndTime, bool? isReturn, bool? isDeferred);

    Task<AssetBorrowReturnRecordModel?> GetLastRecordAsync(Guid assetId);
}

public class BorrowRecordRepository : MemoryDbRepository<BorrowRecord, Guid>, IBorrowRecordRepository
{
    /// <summary>
    /// Returns the matching record with the latest CreationTime, or null if none match. OrderBy is
    /// stable, so among equal times the one last in repository order wins.
    /// </summary>
    public async Task<BorrowRecord?> LastOrDefaultAsync(string businessType, string businessId)
        => (await WithDetailsAsync()).Where(x => x.BusinessType == businessType && x.BusinessId == businessId)
            .OrderBy(x => x.CreationTime).LastOrDefault();

    public override async Task<IQueryable<BorrowRecord>> WithDetailsAsync()
    {
        var list = (await GetQueryableAsync()).ToList();
        // Loads all asset rows once, then gives each borrow record the rows carrying its id,
        // replacing any list it already had.
        var records = (await LazyServiceProvider.LazyGetRequiredService<IRepository<AssetBorrowReturnRecord, Guid>>().GetQueryableAsync()).ToList();
        list.ForEach(b => b.AssetBorrowReturnRecords = records.Where(r => r.BorrowRecordId == b.Id).ToList());
        // Returns a queryable over the list, so later operators run in memory on these objects.
        return list.AsQueryable();
    }
}

public class ReturnRecordRepository : MemoryDbRepository<ReturnRecord, Guid>, IReturnRecordRepository
{
}

public class AssetBorrowReturnRecordRepository : MemoryDbRepository<AssetBorrowReturnRecord, Guid>, IAssetBorrowReturnRecordRepository
{
    public override async Task<IQueryable<AssetBorrowReturnRecord>> WithDetailsAsync()
    {
        var list = (await GetQueryableAsync()).ToList();
        // Only the asset lookup runs with the soft-delete filter off, so rows still show assets
        // deleted since. The rows themselves were loaded above under the normal filters.
        using (DataFilter.Disable<ISoftDelete>())
        {
            var assets = (await LazyServiceProvider.LazyGetRequiredService<IRepository<Asset, Guid>>().GetQueryableAsync()).ToList();
            // Asset stays null when no asset has that id.
            list.ForEach(r => r.Asset = assets.FirstOrDefault(a => a.Id == r.AssetId));
        }
        return list.AsQueryable();
    }

    /// <summary>
    /// Skip and Take come after filtering and newest-first ordering.
    /// </summary>
    public async Task<List<AssetBorrowReturnRecordModel>> GetListAsync(Guid? assetId, string? businessType, Guid? borrowRecordId, Guid? borrowUserId,
        Guid? borrowOrganizationUnitId, DateTime? borrowBeginTime, DateTime? borrowEndTime, Guid? returnRecordId, Guid? returnUserId,
        Guid? returnOrganizationUnitId, DateTime? returnBeginTime, DateTime? returnEndTime, bool? isReturn, bool? isDeferred,
        int skipCount, int maxResultCount)
        => (await QueryAsync(assetId, businessType, borrowRecordId, borrowUserId, borrowOrganizationUnitId, borrowBeginTime, borrowEndTime,
            returnRecordId, returnUserId, returnOrganizationUnitId, returnBeginTime, returnEndTime, isReturn, isDeferred))
            .Skip(skipCount).Take(maxResultCount).ToList();

    public async Task<long> GetCountAsync(Guid? assetId, string? businessType, Guid? borrowRecordId, Guid? borrowUserId,
        Guid? borrowOrganizationUnitId, DateTime? borrowBeginTime, DateTime? borrowEndTime, Guid? returnRecordId, Guid? returnUserId,
        Guid? returnOrganizationUnitId, DateTime? returnBeginTime, DateTime? returnEndTime, bool? isReturn, bool? isDeferred)
        => (await QueryAsync(assetId, businessType, borrowRecordId, borrowUserId, borrowOrganizationUnitId, borrowBeginTime, borrowEndTime,
            returnRecordId, returnUserId, returnOrganizationUnitId, returnBeginTime, returnEndTime, isReturn, isDeferred)).LongCount();

    /// <summary>
    /// Returns the asset's newest row by CreationTime, returned or not, or null if the asset has no
    /// rows.
    /// </summary>
    public async Task<AssetBorrowReturnRecordModel?> GetLastRecordAsync(Guid assetId)
        => (await QueryAsync(assetId, null, null, null, null, null, null, null, null, null, null, null, null, null)).FirstOrDefault();

    /// <summary>
    /// Loads every borrow record, return record and asset row, then joins and filters them in
    /// memory.
    /// </summary>
    protected virtual async Task<IEnumerable<AssetBorrowReturnRecordModel>> QueryAsync(Guid? assetId, string? businessType, Guid? borrowRecordId,
        Guid? borrowUserId, Guid? borrowOrganizationUnitId, DateTime? borrowBeginTime, DateTime? borrowEndTime, Guid? returnRecordId,
        Guid? returnUserId, Guid? returnOrganizationUnitId, DateTime? returnBeginTime, DateTime? returnEndTime, bool? isReturn, bool? isDeferred)
    {
        var borrows = (await LazyServiceProvider.LazyGetRequiredService<IRepository<BorrowRecord, Guid>>().GetQueryableAsync()).ToList();
        var returns = (await LazyServiceProvider.LazyGetRequiredService<IRepository<ReturnRecord, Guid>>().GetQueryableAsync()).ToList();
        // Reads the clock once, so every isDeferred check in this query uses the same instant.
        var now = LazyServiceProvider.LazyGetRequiredService<IClock>().Now;
        // The inner join drops rows whose BorrowRecordId matches no loaded borrow record. The left
        // join leaves ReturnRecord null for unreturned rows. Any return-side filter then excludes
        // those rows, because a null on the left of == or >= gives false. Likewise, a null
        // BorrowTime fails a borrow time range. All ranges are inclusive. For example, isReturn
        // false with returnUserId set returns nothing.
        return (from r in (await GetQueryableAsync()).ToList()
                join b in borrows on r.BorrowRecordId equals b.Id
                join x in returns on r.ReturnRecordId equals x.Id into rs
                from rr in rs.DefaultIfEmpty()
                select new AssetBorrowReturnRecordModel { AssetBorrowReturnRecord = r, BorrowRecord = b, ReturnRecord = rr })
            .Where(m => (assetId == null || m.AssetBorrowReturnRecord.AssetId == assetId)
                && (businessType == null || m.BorrowRecord.BusinessType == businessType)
                && (borrowRecordId == null || m.AssetBorrowReturnRecord.BorrowRecordId == borrowRecordId)
                && (borrowUserId == null || m.BorrowRecord.UserId == borrowUserId)
                && (borrowOrganizationUnitId == null || m.BorrowRecord.OrganizationUnitId == borrowOrganizationUnitId)
                && (borrowBeginTime == null || m.BorrowRecord.BorrowTime >= borrowBeginTime)
                && (borrowEndTime == null || m.BorrowRecord.BorrowTime <= borrowEndTime)
                && (returnRecordId == null || m.AssetBorrowReturnRecord.ReturnRecordId == returnRecordId)
                && (returnUserId == null || m.ReturnRecord?.UserId == returnUserId)
                && (returnOrganizationUnitId == null || m.ReturnRecord?.OrganizationUnitId == returnOrganizationUnitId)
                && (returnBeginTime == null || m.ReturnRecord?.ReturnTime >= returnBeginTime)
                && (returnEndTime == null || m.ReturnRecord?.ReturnTime <= returnEndTime)
                && (isReturn == null || m.AssetBorrowReturnRecord.ReturnRecordId.HasValue == isReturn)
                && (isDeferred == null || IsDeferred(m, now) == isDeferred))
            .OrderByDescending(m => m.AssetBorrowReturnRecord.CreationTime);
    }

    // Returned (or, while borrowed, now) later than the borrow record's expected return time.
    private static bool IsDeferred(AssetBorrowReturnRecordModel m, DateTime now)
        => m.BorrowRecord.ExpectedReturnTime.HasValue
           && (m.AssetBorrowReturnRecord.ReturnRecordId.HasValue
               ? m.ReturnRecord?.ReturnTime ?? m.AssetBorrowReturnRecord.LastModificationTime ?? now
               : now) > m.BorrowRecord.ExpectedReturnTime;
}
