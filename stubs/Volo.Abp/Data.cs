// Stand-in for Volo.Abp (Data): extra properties, data filters and data seeding.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Data;

public class ExtraPropertyDictionary : Dictionary<string, object?>;

public interface IHasExtraProperties
{
    ExtraPropertyDictionary ExtraProperties { get; }
}

public static class HasExtraPropertiesExtensions
{
    public static TSource SetProperty<TSource>(this TSource source, string name, object? value) where TSource : IHasExtraProperties
    {
        source.ExtraProperties[name] = value;
        return source;
    }

    public static object? GetProperty(this IHasExtraProperties source, string name, object? defaultValue = null)
        => source.ExtraProperties.TryGetValue(name, out var value) ? value : defaultValue;
}

public interface IDataFilter
{
    IDisposable Disable<TFilter>() where TFilter : class;
    bool IsEnabled<TFilter>() where TFilter : class;
}

/// <summary>
/// Unlike ABP's IDataFilter, this one has no Enable method and reads no filter options: a filter
/// counts as enabled unless it is disabled in the current async flow.
/// </summary>
public class DataFilter : IDataFilter, ISingletonDependency
{
    private readonly ConcurrentDictionary<Type, AsyncLocal<bool?>> _states = new();

    public IDisposable Disable<TFilter>() where TFilter : class
    {
        var state = _states.GetOrAdd(typeof(TFilter), _ => new());
        var previous = state.Value;
        state.Value = false;
        return new DisposeAction(() => state.Value = previous);
    }

    public bool IsEnabled<TFilter>() where TFilter : class => !_states.TryGetValue(typeof(TFilter), out var state) || state.Value != false;
}

public class DataSeedContext(Guid? tenantId = null)
{
    public Guid? TenantId { get; set; } = tenantId;
}

public interface IDataSeedContributor
{
    Task SeedAsync(DataSeedContext context);
}

public interface IDataSeeder
{
    Task SeedAsync(DataSeedContext context);
}

public class DataSeeder(IServiceScopeFactory scopeFactory, ICurrentTenant currentTenant) : IDataSeeder, ITransientDependency
{
    public async Task SeedAsync(DataSeedContext context)
    {
        using var scope = scopeFactory.CreateScope();
        using var _ = currentTenant.Change(context.TenantId);
        foreach (var contributor in scope.ServiceProvider.GetServices<IDataSeedContributor>()) await contributor.SeedAsync(context);
    }
}

public static class DataSeederExtensions
{
    public static Task SeedAsync(this IDataSeeder seeder, Guid? tenantId = null) => seeder.SeedAsync(new DataSeedContext(tenantId));
}
