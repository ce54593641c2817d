// Stand-in for Volo.Abp (Settings, SettingManagement): definition defaults with per-tenant values in memory.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.SettingManagement;

namespace Volo.Abp.SettingManagement
{
    public interface ISettingManager
    {
        Task<string?> GetOrNullForCurrentTenantAsync(string name, bool fallback = true);
        Task SetForCurrentTenantAsync(string name, string? value, bool forceToSet = false);
    }
}

namespace Volo.Abp.Settings
{
    public class SettingDefinition(string name, string? defaultValue = null)
    {
        public string Name { get; } = name;
        public string? DefaultValue { get; set; } = defaultValue;
    }

    public interface ISettingDefinitionContext { void Add(params SettingDefinition[] definitions); }
    public interface ISettingProvider { Task<string?> GetOrNullAsync(string name); }

    public abstract class SettingDefinitionProvider
    {
        public abstract void Define(ISettingDefinitionContext context);
    }

    public class SettingStore(IServiceScopeFactory scopeFactory, ICurrentTenant currentTenant) : ISettingProvider, ISettingManager, ISingletonDependency
    {
        private readonly ConcurrentDictionary<(Guid?, string), string?> _values = new();
        private Dictionary<string, SettingDefinition>? _definitions;

        private SettingDefinition GetDefinition(string name)
        {
            lock (_values)
            {
                if (_definitions == null)
                {
                    var context = new DefinitionContext();
                    using var scope = scopeFactory.CreateScope();
                    foreach (var provider in scope.ServiceProvider.GetServices<SettingDefinitionProvider>()) provider.Define(context);
                    _definitions = context.Definitions;
                }
            }
            return _definitions.TryGetValue(name, out var definition) ? definition : throw new AbpException($"Undefined setting: {name}");
        }

        public Task<string?> GetOrNullAsync(string name) => GetOrNullForCurrentTenantAsync(name);

        public Task<string?> GetOrNullForCurrentTenantAsync(string name, bool fallback = true)
        {
            var definition = GetDefinition(name);
            return Task.FromResult(_values.TryGetValue((currentTenant.Id, name), out var value) && value != null ? value : fallback ? definition.DefaultValue : null);
        }

        public Task SetForCurrentTenantAsync(string name, string? value, bool forceToSet = false)
        {
            GetDefinition(name);
            _values[(currentTenant.Id, name)] = value;
            return Task.CompletedTask;
        }

        private sealed class DefinitionContext : ISettingDefinitionContext
        {
            public Dictionary<string, SettingDefinition> Definitions { get; } = new();
            public void Add(params SettingDefinition[] definitions) { foreach (var d in definitions) Definitions[d.Name] = d; }
        }
    }
}
