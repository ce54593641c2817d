/*
 * Stores each asset's extra values in fixed storage columns and maps field names onto those
 * columns through configuration rows. AssetExtraPropertyConfigManager seeds the column configs on
 * first use and filters the enabled ones, meaning IsEnabled with a non-empty ColumnName. It
 * narrows them by adscription, either through a config's own AdscriptionId or through link rows
 * held on adscriptions, and matches them to asset ExtendProperty definitions by field name.
 * AssetExtraPropertyManager writes values by field name into the columns of an asset's row. Each
 * query on the row repository fills FieldValues back from the columns through the enabled configs.
 */
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.Assets;

// Maps an extend property (FieldName = ColumnName) to a storage column (ColumnValue) of the assets' extra-property rows.
public class AssetExtraPropertyConfig : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    /// <summary>
    /// A null or empty ColumnName keeps the config out of every enabled list and out of ToDic, even
    /// when IsEnabled is true.
    /// </summary>
    public string? ColumnName { get; set; }
    public string ColumnValue { get; protected set; }
    public bool IsEnabled { get; protected set; }
    /// <summary>
    /// When set, the config belongs to that adscription. When null, the config counts as global
    /// only if no adscription link row names it.
    /// </summary>
    public Guid? AdscriptionId { get; protected set; }

    protected AssetExtraPropertyConfig() { }

    /// <summary>
    /// A new config starts disabled, with no ColumnName and no adscription.
    /// </summary>
    public AssetExtraPropertyConfig(Guid id, string columnValue) : base(id)
    {
        ColumnValue = columnValue;
    }

    public void Enable() => IsEnabled = true;

    public void Disable() => IsEnabled = false;

    public void SetAdscriptionId(Guid? adscriptionId) => AdscriptionId = adscriptionId;
}

// The extra-property row of one asset: a value per storage column.
public class AssetExtraProperty : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid AssetId { get; protected set; }
    /// <summary>
    /// Keys are ColumnValue strings such as "Column1", and values may be null.
    /// </summary>
    public Dictionary<string, string?> Columns { get; protected set; } = new();

    // The values by field name under the enabled configurations, filled when the row is read.
    public Dictionary<string, string> FieldValues { get; internal set; } = new();

    protected AssetExtraProperty() { }

    public AssetExtraProperty(Guid id, Guid assetId) : base(id)
    {
        AssetId = assetId;
    }

    /// <summary>
    /// Returns null for a column that was never set.
    /// </summary>
    public string? GetValue(string column) => Columns.GetValueOrDefault(column);

    public void SetValue(string column, string? value) => Columns[column] = value;

    /// <summary>
    /// Does not check IsEnabled itself; the repository passes it only enabled configs. Grouping by
    /// ColumnName gives one entry per field name, taken from the first config's column, so a column
    /// that was never set yields null despite the "!". Example: configs A→Column1 and A→Column2
    /// with Columns {Column2: "x"} give {"A": null}.
    /// </summary>
    public Dictionary<string, string> ToDic(List<AssetExtraPropertyConfig> configs)
        => configs.Where(x => !string.IsNullOrEmpty(x.ColumnName)).GroupBy(x => x.ColumnName!)
            .ToDictionary(x => x.Key, x => GetValue(x.First().ColumnValue)!);
}

public interface IAssetExtraPropertyConfigRepository : IRepository<AssetExtraPropertyConfig, Guid>
{
}

public class AssetExtraPropertyConfigRepository : MemoryDbRepository<AssetExtraPropertyConfig, Guid>, IAssetExtraPropertyConfigRepository
{
}

public interface IAssetExtraPropertyRepository : IRepository<AssetExtraProperty, Guid>
{
}

public class AssetExtraPropertyRepository : MemoryDbRepository<AssetExtraProperty, Guid>, IAssetExtraPropertyRepository
{
    /// <summary>
    /// Every query on this repository first loads the enabled configs and sets FieldValues on all
    /// stored rows, before any filter the caller adds.
    /// </summary>
    public override async Task<IQueryable<AssetExtraProperty>> GetQueryableAsync()
    {
        var query = await base.GetQueryableAsync();
        var configs = await LazyServiceProvider.LazyGetRequiredService<IAssetExtraPropertyConfigManager>().GetEnabledExtendPropertyConfigurationsAsync();
        foreach (var row in query) row.FieldValues = row.ToDic(configs);
        return query;
    }
}

public interface IAssetExtraPropertyConfigManager
{
    Task<List<AssetExtraPropertyConfig>> GetConfigurationsAsync();
    Task<List<AssetExtraPropertyConfig>> GetConfigurationsOrAddAsync();
    Task<List<AssetExtraPropertyConfig>> GetEnabledExtendPropertyConfigurationsAsync();
    Task<List<AssetExtraPropertyConfig>> GetEnabledAdscriptionExtendPropertyConfigurationsAsync(List<Guid> adscriptionIds);
    Task<List<ExtendProperty>> GetEnabledExtendPropertiesAsync(List<Guid>? adscriptionIds = null, bool? isAll = null);
    Task<List<ExtendProperty>> GetEnabledExtendPropertiesAsync(Guid? adscriptionId, bool isAll);
    Task ClearCacheAsync();
}

public class AssetExtraPropertyConfigManager(
    IAssetExtraPropertyConfigRepository configRepository,
    IAssetAdscriptionRepository adscriptionRepository,
    IExtendPropertyRepository extendPropertyRepository) : DomainService, IAssetExtraPropertyConfigManager
{
    /// <summary>
    /// Number of storage columns GetConfigurationsOrAddAsync creates, named Column1 to Column50.
    /// </summary>
    public const int ColumnCount = 50;

    public async Task<List<AssetExtraPropertyConfig>> GetConfigurationsAsync() => await configRepository.GetListAsync();

    public async Task<List<AssetExtraPropertyConfig>> GetConfigurationsOrAddAsync()
    {
        var configs = await configRepository.GetListAsync();
        // Seeds only when the store holds no config at all, so an existing set is never extended
        // or repaired.
        if (configs.Count > 0) return configs;
        // Seeded configs are disabled and unnamed, so they appear in no enabled list until they
        // are given a ColumnName and enabled.
        configs = Enumerable.Range(1, ColumnCount).Select(i => new AssetExtraPropertyConfig(GuidGenerator.Create(), $"Column{i}")).ToList();
        await configRepository.InsertManyAsync(configs, true);
        return configs;
    }

    public async Task<List<AssetExtraPropertyConfig>> GetEnabledExtendPropertyConfigurationsAsync()
        => await configRepository.GetListAsync(x => x.IsEnabled && x.ColumnName != null && x.ColumnName != "");

    /// <summary>
    /// Passes withGlobal as true, so the result also contains global configs that no link row
    /// names.
    /// </summary>
    public async Task<List<AssetExtraPropertyConfig>> GetEnabledAdscriptionExtendPropertyConfigurationsAsync(List<Guid> adscriptionIds)
        => await GetEnabledAsync(adscriptionIds, true);

    // ids null: all enabled (isAll null/true) or the global ones (isAll false); else the ones of these adscriptions, plus the global ones when isAll.
    public async Task<List<ExtendProperty>> GetEnabledExtendPropertiesAsync(List<Guid>? adscriptionIds = null, bool? isAll = null)
    {
        // Examples: ids null with isAll false goes to GetEnabledAsync([], true). The first two
        // conditions cannot match an empty list, so only global configs remain. Ids [X] with isAll
        // null gives GetEnabledAsync([X], false), which keeps only X's configs.
        var configs = adscriptionIds == null && isAll != false
            ? await GetEnabledExtendPropertyConfigurationsAsync()
            : await GetEnabledAsync(adscriptionIds ?? new(), adscriptionIds == null || isAll == true);
        // Keeps the asset-type ExtendProperty definitions that have an empty EntityId and a
        // FieldName among the configs' names, ordered by Sort. A config with no matching
        // definition drops out, and so does a definition with no enabled config.
        var fieldNames = configs.Select(x => x.ColumnName).ToList();
        return (await extendPropertyRepository.GetQueryableAsync())
            .Where(x => x.EntityTypeName == Asset.EntityTypeName && string.IsNullOrEmpty(x.EntityId) && fieldNames.Contains(x.FieldName))
            .OrderBy(x => x.Sort).ToList();
    }

    // The adscription's ones, plus the global ones when isAll; without an adscription, the global ones.
    public Task<List<ExtendProperty>> GetEnabledExtendPropertiesAsync(Guid? adscriptionId, bool isAll)
        => GetEnabledExtendPropertiesAsync(adscriptionId.HasValue ? new List<Guid> { adscriptionId.Value } : null, adscriptionId.HasValue && isAll);

    /// <summary>
    /// Does nothing, because every method here reads the repository on each call.
    /// </summary>
    public Task ClearCacheAsync() => Task.CompletedTask;

    private async Task<List<AssetExtraPropertyConfig>> GetEnabledAsync(List<Guid> adscriptionIds, bool withGlobal)
    {
        // All link rows of all adscriptions are loaded into memory first, so the per-config checks
        // below run in memory.
        var links = (await adscriptionRepository.GetQueryableAsync()).SelectMany(x => x.AssetExtraProperties).ToList();
        // A config is kept when its own AdscriptionId is listed, or a link row ties it to a listed
        // adscription. With withGlobal it is also kept when it has no AdscriptionId and no link
        // row anywhere names it. Example: a config without AdscriptionId that is linked only to Y
        // is not kept for ids [X], even with withGlobal.
        return (await GetEnabledExtendPropertyConfigurationsAsync()).Where(c =>
            (c.AdscriptionId.HasValue && adscriptionIds.Contains(c.AdscriptionId.Value))
            || links.Any(l => l.AssetExtraPropertyConfigId == c.Id && adscriptionIds.Contains(l.AssetAdscriptionId))
            || (withGlobal && c.AdscriptionId == null && links.All(l => l.AssetExtraPropertyConfigId != c.Id))).ToList();
    }
}

public interface IAssetExtraPropertyManager
{
    Task<AssetExtraProperty> CreateAsync(Guid assetId, Dictionary<string, string> values, bool autoSave = false);
    Task<AssetExtraProperty> UpdateAsync(Guid assetId, Dictionary<string, string> values);
}

public class AssetExtraPropertyManager(IAssetExtraPropertyRepository repository, IAssetExtraPropertyConfigManager configManager)
    : DomainService, IAssetExtraPropertyManager
{
    /// <summary>
    /// Saves only when autoSave is true; the default is false.
    /// </summary>
    public Task<AssetExtraProperty> CreateAsync(Guid assetId, Dictionary<string, string> values, bool autoSave = false)
        => SaveAsync(assetId, values, autoSave);

    /// <summary>
    /// Always saves immediately.
    /// </summary>
    public Task<AssetExtraProperty> UpdateAsync(Guid assetId, Dictionary<string, string> values) => SaveAsync(assetId, values, true);

    // Both create the asset's row when it has none and update it otherwise.
    private async Task<AssetExtraProperty> SaveAsync(Guid assetId, Dictionary<string, string> values, bool autoSave)
    {
        // Expects at most one row per asset; if there are several, the first one found is updated.
        var row = await repository.FirstOrDefaultAsync(x => x.AssetId == assetId);
        var isNew = row == null;
        row ??= new AssetExtraProperty(GuidGenerator.Create(), assetId);
        await SetValuesAsync(row, values);
        // Inserts or updates depending on whether a row was found above.
        return isNew ? await repository.InsertAsync(row, autoSave) : await repository.UpdateAsync(row, autoSave);
    }

    // Values of fields without an enabled config have no column and are not stored.
    private async Task SetValuesAsync(AssetExtraProperty row, Dictionary<string, string> values)
    {
        var configs = await configManager.GetEnabledExtendPropertyConfigurationsAsync();
        // Null values are treated as empty, so a new row is still inserted, but with no columns.
        // Columns of fields absent from values keep their old contents, so a save only overwrites.
        foreach (var (fieldName, value) in values ?? new())
        {
            // Field names are matched by exact, case-sensitive string equality. When two enabled
            // configs share a name, the first one's column is used.
            var config = configs.FirstOrDefault(x => x.ColumnName == fieldName);
            if (config != null) row.SetValue(config.ColumnValue, value);
        }
    }
}
