// Stand-in for Volo.Abp (DependencyInjection): lifetime markers, conventional registration and property injection.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Services;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Modularity;
using Volo.Abp.Settings;

namespace Volo.Abp.DependencyInjection;

public interface ITransientDependency;
public interface ISingletonDependency;

public interface IAbpLazyServiceProvider
{
    T LazyGetRequiredService<T>() where T : notnull;
}

public class AbpLazyServiceProvider(IServiceProvider serviceProvider) : IAbpLazyServiceProvider, ITransientDependency
{
    /// <summary>
    /// Each call resolves the service again with no caching, so a transient service gives a new
    /// instance on every access; ABP's lazy provider caches what it resolves for the instance.
    /// </summary>
    public T LazyGetRequiredService<T>() where T : notnull => serviceProvider.GetRequiredService<T>();
}

internal static class ConventionalRegistrar
{
    private static readonly Type[] Excluded = [typeof(ITransientDependency), typeof(ISingletonDependency), typeof(IDisposable)];
    private static readonly Type[] TransientBases = [typeof(IApplicationService), typeof(IRepository), typeof(IDomainService), typeof(IDataSeedContributor), typeof(SettingDefinitionProvider)];

    public static void AddAssembly(IServiceCollection services, Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && !typeof(AbpModule).IsAssignableFrom(t)))
        {
            if (GetLifetime(type) is not { } lifetime) continue;
            Type[] exposed = typeof(SettingDefinitionProvider).IsAssignableFrom(type) ? [typeof(SettingDefinitionProvider)] : type.GetInterfaces().Except(Excluded).ToArray();
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.SetMethod?.IsPublic == true
                && p.GetIndexParameters().Length == 0 && !p.PropertyType.IsValueType && p.PropertyType != typeof(string)).ToArray();
            services.Add(new ServiceDescriptor(type, sp => CreateInstance(sp, type, properties), lifetime));
            foreach (var serviceType in exposed) services.Add(new ServiceDescriptor(serviceType, sp => sp.GetRequiredService(type), lifetime));
        }
    }

    private static ServiceLifetime? GetLifetime(Type type)
    {
        if (typeof(ISingletonDependency).IsAssignableFrom(type)) return ServiceLifetime.Singleton;
        if (typeof(ITransientDependency).IsAssignableFrom(type) || TransientBases.Any(b => b.IsAssignableFrom(type))
            || type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IAsyncBackgroundJob<>)))
            return ServiceLifetime.Transient;
        return null;
    }

    private static object CreateInstance(IServiceProvider sp, Type type, PropertyInfo[] properties)
    {
        var instance = ActivatorUtilities.CreateInstance(sp, type);
        var isService = sp.GetRequiredService<IServiceProviderIsService>();
        foreach (var property in properties.Where(p => isService.IsService(p.PropertyType)))
        {
            if (sp.GetService(property.PropertyType) is { } value) property.SetValue(instance, value);
        }
        return instance;
    }
}
