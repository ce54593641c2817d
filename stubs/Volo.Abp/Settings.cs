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
        Task<string?> GetOrNullForCurrentTenantAsync(string name);
        Task SetForCurrentTenantAsync(string name, string? value);
    }
}

namespace Volo.Abp.Settings
{
    public class SettingDefinition(string name, string? defaultValue = null)
    {
        public string Name { get; } = name;
        public string? DefaultValue { get; } = defaultValue;
    }

    public interface ISettingDefinitionContext { void Add(params SettingDefinition[] definitions); }

    public abstract class SettingDefinitionProvider
    {
        public abstract void Define(ISettingDefinitionContext context);
    }

    public class SettingStore(IServiceScopeFactory scopeFactory, ICurrentTenant currentTenant) : ISettingManager, ISingletonDependency
    {
        /// <summary>
        /// Values live only in memory, keyed by tenant id (null for the host); ABP's setting
        /// management persists them.
        /// </summary>
        private readonly ConcurrentDictionary<(Guid?, string), string?> _values = new();
        private readonly Lazy<DefinitionContext> _definitions = new(() =>
        {
            var context = new DefinitionContext();
            using var scope = scopeFactory.CreateScope();
            foreach (var provider in scope.ServiceProvider.GetServices<SettingDefinitionProvider>()) provider.Define(context);
            return context;
        });

        private SettingDefinition GetDefinition(string name)
            => _definitions.Value.TryGetValue(name, out var definition) ? definition : throw new AbpException($"Undefined setting: {name}");

        public Task<string?> GetOrNullForCurrentTenantAsync(string name)
        {
            var definition = GetDefinition(name);
            // A null or missing tenant value goes straight to the definition default, with no
            // global-level fallback as in ABP.
            return Task.FromResult(_values.TryGetValue((currentTenant.Id, name), out var value) && value != null ? value : definition.DefaultValue);
        }

        public Task SetForCurrentTenantAsync(string name, string? value)
        {
            GetDefinition(name);
            _values[(currentTenant.Id, name)] = value;
            return Task.CompletedTask;
        }

        private sealed class DefinitionContext : Dictionary<string, SettingDefinition>, ISettingDefinitionContext
        {
            public void Add(params SettingDefinition[] definitions) { foreach (var d in definitions) this[d.Name] = d; }
        }
    }
}
