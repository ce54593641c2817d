/*
 * Hierarchical asset categories stored in memory, with dotted codes built from fixed-width numeric
 * units. For example, the first root is "00001", and the second child under it is "00001.00002".
 * The repository assigns Code and Level on insert and recodes an entity and its descendants when
 * the parent no longer matches the code prefix. After every insert, update and delete it
 * recomputes ChildrenCount for all categories. Detail loads link Parent and Children on detached
 * copies. The seed contributor inserts configured categories with parents before children.
 */
using Microsoft.Extensions.Options;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.Assets;

public class AssetCategory : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Width of each code segment. Numbers are zero-padded to at least this many digits.
    /// </summary>
    public const int CodeUnitLength = 5;

    public Guid? TenantId { get; protected set; }
    public Guid? ParentId { get; set; }
    public string Code { get; internal set; }
    public string CategoryCode { get; set; }
    public string DisplayName { get; set; }
    public string? Unit { get; set; }
    public string? Description { get; set; }
    public string? Adscription { get; set; }
    public int Level { get; internal set; }
    public int ChildrenCount { get; internal set; }
    public AssetCategory? Parent { get; set; }
    public List<AssetCategory> Children { get; set; } = new();

    public AssetCategory() { }

    public AssetCategory(Guid id) : base(id) { }

    /// <summary>
    /// Shallow copy with both navigations cleared. Graph links set on the copy never reach the
    /// stored entity, while other reference-typed fields are still shared.
    /// </summary>
    internal AssetCategory Detached()
    {
        var copy = (AssetCategory)MemberwiseClone();
        copy.Parent = null;
        copy.Children = new();
        return copy;
    }
}

public class AssetCategoryData
{
    public string CategoryCode { get; set; }
    public string? ParentCategoryCode { get; set; }
    public string DisplayName { get; set; }
    public string? Unit { get; set; }
    public string? Description { get; set; }
    public string? Adscription { get; set; }
}

public class AssetCategoryOptions
{
    public bool IsEnabledInit { get; set; }
    public List<AssetCategoryData> AssetCategories { get; set; } = new();
}

public interface IAssetCategoryRepository : IRepository<AssetCategory, Guid>
{
    Task<List<AssetCategory>> GetListReversedAsync(Guid id);
    Task<List<AssetCategory>> GetListAllAsync();
}

public class AssetCategoryRepository : MemoryDbRepository<AssetCategory, Guid>, IAssetCategoryRepository
{
    /// <summary>
    /// Walks up from the given id through Parent. The list starts with that category and ends at
    /// its root. The Contains check stops the walk if parents loop, and an unknown id yields an
    /// empty list.
    /// </summary>
    public async Task<List<AssetCategory>> GetListReversedAsync(Guid id)
    {
        var all = (await WithDetailsAsync()).ToList();
        var result = new List<AssetCategory>();
        for (var current = all.FirstOrDefault(x => x.Id == id); current != null && !result.Contains(current); current = current.Parent)
        {
            result.Add(current);
        }
        return result;
    }

    public async Task<List<AssetCategory>> GetListAllAsync() => (await GetQueryableAsync()).ToList();

    /// <summary>
    /// Links Parent and Children among the copies. A ParentId with no matching category leaves
    /// Parent null.
    /// </summary>
    public override async Task<IQueryable<AssetCategory>> WithDetailsAsync()
    {
        var all = (await GetQueryableAsync()).Select(x => x.Detached()).ToList();
        foreach (var category in all)
        {
            category.Parent = all.FirstOrDefault(x => x.Id == category.ParentId);
            category.Children = all.Where(x => x.ParentId == category.Id).ToList();
        }
        return all.AsQueryable();
    }

    /// <summary>
    /// The code is assigned before the base insert, so Code and Level are stored with the entity.
    /// </summary>
    public override async Task<AssetCategory> InsertAsync(AssetCategory entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        await SetCodeAsync(entity);
        await base.InsertAsync(entity, autoSave, cancellationToken);
        await UpdateChildrenCountAsync();
        return entity;
    }

    public override async Task<AssetCategory> UpdateAsync(AssetCategory entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        var all = (await GetQueryableAsync()).ToList();
        var parent = all.FirstOrDefault(x => x.Id == entity.ParentId);
        // Recodes when the entity has no code or its parent's code differs from its own code
        // prefix. A root entity has a null prefix and a null parent code, so it keeps its code.
        if (entity.Code == null || parent?.Code != ParentCode(entity.Code))
        {
            var (oldCode, oldLevel) = (entity.Code, entity.Level);
            // The trailing dot matches only descendants and excludes the entity itself.
            var descendants = oldCode == null ? [] : all.Where(x => x.Code?.StartsWith(oldCode + ".") == true).ToList();
            await SetCodeAsync(entity);
            // Example: "00001.00003" at level 2 moves under "00002", whose highest child is
            // "00002.00001". It becomes "00002.00002" at level 2, and its child
            // "00001.00003.00001" becomes "00002.00002.00001" at level 3 - 2 + 2 = 3.
            descendants.ForEach(x => (x.Code, x.Level) = (entity.Code + x.Code[oldCode!.Length..], x.Level - oldLevel + entity.Level));
        }
        // The stored copy is detached, so navigation graphs are not saved with it.
        await base.UpdateAsync(entity.Detached(), autoSave, cancellationToken);
        await UpdateChildrenCountAsync();
        return entity;
    }

    public override async Task DeleteAsync(AssetCategory entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        await base.DeleteAsync(entity, autoSave, cancellationToken);
        await UpdateChildrenCountAsync();
    }

    /// <summary>
    /// Takes the highest last segment among the siblings and adds one, leaving the entity itself
    /// out of the count. For siblings "00001.00001" and "00001.00004", the new code is
    /// "00001.00005", so gaps are not reused. A ParentId that matches no category is coded as a
    /// root at level 1.
    /// </summary>
    private async Task SetCodeAsync(AssetCategory entity)
    {
        var all = (await GetQueryableAsync()).Where(x => x.Id != entity.Id).ToList();
        var parent = entity.ParentId.HasValue ? all.FirstOrDefault(x => x.Id == entity.ParentId) : null;
        var lastNumber = all.Where(x => x.ParentId == parent?.Id && x.Code != null)
            .Select(x => int.Parse(x.Code.Split('.').Last())).DefaultIfEmpty(0).Max();
        var unit = (lastNumber + 1).ToString(new string('0', AssetCategory.CodeUnitLength));
        entity.Code = parent == null ? unit : parent.Code + "." + unit;
        entity.Level = (parent?.Level ?? 0) + 1;
    }

    /// <summary>
    /// For example, "00001.00002.00003" gives "00001.00002". A code with no dot gives null.
    /// </summary>
    private static string? ParentCode(string code) => code.Contains('.') ? code[..code.LastIndexOf('.')] : null;

    /// <summary>
    /// Counts the direct children of every category, which rescans the whole list once per
    /// category.
    /// </summary>
    private async Task UpdateChildrenCountAsync()
    {
        var all = (await GetQueryableAsync()).ToList();
        all.ForEach(c => c.ChildrenCount = all.Count(x => x.ParentId == c.Id));
    }
}

public class AssetCategoryDataSeedContributor(IAssetCategoryRepository repository, IOptions<AssetCategoryOptions> options, ICurrentTenant currentTenant)
    : IDataSeedContributor, ITransientDependency
{
    public async Task SeedAsync(DataSeedContext context)
    {
        var datas = options.Value;
        // Nothing is seeded when init is disabled or no categories are configured. A tenant that
        // already has categories is skipped below.
        if (!datas.IsEnabledInit || datas.AssetCategories.Count == 0) return;
        using (currentTenant.Change(context.TenantId))
        {
            if (await repository.AnyAsync()) return;
            var created = new Dictionary<string, AssetCategory>();
            // Entries with a blank CategoryCode are dropped.
            var pending = datas.AssetCategories.Where(x => !string.IsNullOrWhiteSpace(x.CategoryCode)).ToList();
            while (pending.Count > 0)
            {
                // An entry is ready when it has no parent code, when its parent was already
                // created, or when its parent code appears nowhere in pending. In that last case
                // ParentId stays null and the entry becomes a root.
                var ready = pending.Where(d => string.IsNullOrWhiteSpace(d.ParentCategoryCode) || created.ContainsKey(d.ParentCategoryCode)
                                               || !pending.Any(p => p.CategoryCode == d.ParentCategoryCode)).ToList();
                // Stops when no entry is ready. Entries whose parents form a loop, such as A under
                // B and B under A, stay unseeded.
                if (ready.Count == 0) break;
                foreach (var data in ready)
                {
                    var category = new AssetCategory
                    {
                        ParentId = data.ParentCategoryCode != null && created.TryGetValue(data.ParentCategoryCode, out var parent) ? parent.Id : null,
                        CategoryCode = data.CategoryCode,
                        DisplayName = data.DisplayName,
                        Unit = data.Unit,
                        Description = data.Description,
                        Adscription = data.Adscription
                    };
                    // Each category is saved immediately, so the codes of later siblings see it.
                    // With a duplicate CategoryCode, later children attach to the last one
                    // created.
                    created[data.CategoryCode] = await repository.InsertAsync(category, true);
                    pending.Remove(data);
                }
            }
        }
    }
}
