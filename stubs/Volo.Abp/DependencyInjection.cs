// Stand-in for Volo.Abp (DependencyInjection): lifetime markers, conventional registration and property injection.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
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
public interface IScopedDependency;

[AttributeUsage(AttributeTargets.Class)]
public class DependencyAttribute : Attribute
{
    public bool ReplaceServices { get; set; }
}

[AttributeUsage(AttributeTargets.Class)]
public class ExposeServicesAttribute(params Type[] serviceTypes) : Attribute
{
    public Type[] ServiceTypes { get; } = serviceTypes;
}

public interface IAbpLazyServiceProvider
{
    T LazyGetRequiredService<T>() where T : notnull;
    T? LazyGetService<T>();
}

public class AbpLazyServiceProvider(IServiceProvider serviceProvider) : IAbpLazyServiceProvider, ITransientDependency
{
    public T LazyGetRequiredService<T>() where T : notnull => serviceProvider.GetRequiredService<T>();
    public T? LazyGetService<T>() => serviceProvider.GetService<T>();
}

internal static class ConventionalRegistrar
{
    private static readonly Type[] Excluded = [typeof(ITransientDependency), typeof(ISingletonDependency), typeof(IScopedDependency), typeof(IDisposable)];
    private static readonly Type[] TransientBases = [typeof(IApplicationService), typeof(IRepository), typeof(IDomainService), typeof(IDataSeedContributor), typeof(SettingDefinitionProvider)];

    public static void AddAssembly(IServiceCollection services, Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && !typeof(AbpModule).IsAssignableFrom(t)))
        {
            var attribute = type.GetCustomAttribute<DependencyAttribute>();
            if (GetLifetime(type) is not { } lifetime) continue;
            var exposed = type.GetCustomAttribute<ExposeServicesAttribute>()?.ServiceTypes ?? type.GetInterfaces().Except(Excluded).ToArray();
            if (typeof(SettingDefinitionProvider).IsAssignableFrom(type)) exposed = [typeof(SettingDefinitionProvider)];
            services.Add(new ServiceDescriptor(type, sp => CreateInstance(sp, type), lifetime));
            foreach (var serviceType in exposed.Where(s => s != type))
            {
                if (attribute?.ReplaceServices == true) services.RemoveAll(serviceType);
                services.Add(new ServiceDescriptor(serviceType, sp => sp.GetRequiredService(type), lifetime));
            }
        }
    }

    private static ServiceLifetime? GetLifetime(Type type)
    {
        if (typeof(ISingletonDependency).IsAssignableFrom(type)) return ServiceLifetime.Singleton;
        if (typeof(IScopedDependency).IsAssignableFrom(type)) return ServiceLifetime.Scoped;
        if (typeof(ITransientDependency).IsAssignableFrom(type) || TransientBases.Any(b => b.IsAssignableFrom(type))
            || type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() is var d && (d == typeof(IAsyncBackgroundJob<>) || d == typeof(IBackgroundJob<>))))
            return ServiceLifetime.Transient;
        return null;
    }

    private static object CreateInstance(IServiceProvider sp, Type type)
    {
        var instance = ActivatorUtilities.CreateInstance(sp, type);
        var isService = sp.GetRequiredService<IServiceProviderIsService>();
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.SetMethod?.IsPublic != true || property.GetIndexParameters().Length > 0 || property.PropertyType.IsValueType
                || property.PropertyType == typeof(string) || !isService.IsService(property.PropertyType)) continue;
            if (sp.GetService(property.PropertyType) is { } value) property.SetValue(instance, value);
        }
        return instance;
    }
}
