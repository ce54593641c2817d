// Stand-in for Volo.Abp (AbpApplicationFactory): loads the modules, registers the services, initializes the modules.
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.MemoryDb;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp;

public class ApplicationInitializationContext(IServiceProvider serviceProvider)
{
    public IServiceProvider ServiceProvider { get; } = serviceProvider;
}

public class AbpConfigurationBuilderOptions
{
    public string? BasePath { get; set; }
    public string FileName { get; set; } = "appsettings";
}

public class AbpApplicationCreationOptions(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
    public AbpConfigurationBuilderOptions Configuration { get; } = new();
}

public interface IAbpApplicationWithInternalServiceProvider : IDisposable
{
    IServiceProvider ServiceProvider { get; }
    void Initialize();
    Task InitializeAsync();
    void Shutdown();
}

public static class AbpApplicationFactory
{
    public static IAbpApplicationWithInternalServiceProvider Create<TStartupModule>(Action<AbpApplicationCreationOptions>? optionsAction = null)
        where TStartupModule : AbpModule
    {
        var options = new AbpApplicationCreationOptions(new ServiceCollection());
        optionsAction?.Invoke(options);
        var services = options.Services;
        if (services.GetConfigurationOrNull() == null) services.AddSingleton(BuildConfiguration(options.Configuration));
        services.AddLogging().AddOptions();
        services.AddTransient(typeof(IReadOnlyRepository<>), typeof(MemoryDbRepository<>)).AddTransient(typeof(IRepository<>), typeof(MemoryDbRepository<>));
        services.AddTransient(typeof(IReadOnlyRepository<,>), typeof(MemoryDbRepository<,>)).AddTransient(typeof(IRepository<,>), typeof(MemoryDbRepository<,>));
        services.AddTransient(typeof(IStringLocalizer<>), typeof(StringLocalizer<>));
        var assemblies = new HashSet<Assembly> { typeof(AbpApplicationFactory).Assembly };
        ConventionalRegistrar.AddAssembly(services, typeof(AbpApplicationFactory).Assembly);

        var modules = new List<AbpModule>();
        LoadModules(typeof(TStartupModule), modules, []);
        var context = new ServiceConfigurationContext(services);
        modules.ForEach(m => m.ConfigurationContext = context);
        modules.ForEach(m => m.PreConfigureServices(context));
        foreach (var module in modules)
        {
            if (assemblies.Add(module.GetType().Assembly)) ConventionalRegistrar.AddAssembly(services, module.GetType().Assembly);
            module.ConfigureServices(context);
        }
        modules.ForEach(m => m.PostConfigureServices(context));
        modules.ForEach(m => m.ConfigurationContext = null);
        return new AbpApplication(services.BuildServiceProvider(), modules);
    }

    private static IConfiguration BuildConfiguration(AbpConfigurationBuilderOptions options)
    {
        var file = options.FileName + ".json";
        var basePath = options.BasePath ?? Directory.GetCurrentDirectory();
        if (options.BasePath == null && !File.Exists(Path.Combine(basePath, file))) basePath = AppContext.BaseDirectory;
        return new ConfigurationBuilder().SetBasePath(basePath).AddJsonFile(file, optional: true).AddEnvironmentVariables().Build();
    }

    private static void LoadModules(Type moduleType, List<AbpModule> modules, HashSet<Type> visited)
    {
        if (!visited.Add(moduleType)) return;
        foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes)) LoadModules(dependency, modules, visited);
        modules.Add((AbpModule)Activator.CreateInstance(moduleType)!);
    }

    private sealed class AbpApplication(ServiceProvider root, List<AbpModule> modules) : IAbpApplicationWithInternalServiceProvider
    {
        private readonly IServiceScope _scope = root.CreateScope();
        public IServiceProvider ServiceProvider => _scope.ServiceProvider;
        public void Initialize() => InitializeAsync().GetAwaiter().GetResult();
        public void Shutdown() { }

        public async Task InitializeAsync()
        {
            ServiceProvider.GetService<IObjectMapper>();
            var context = new ApplicationInitializationContext(ServiceProvider);
            foreach (var module in modules) await module.OnApplicationInitializationAsync(context);
        }

        public void Dispose()
        {
            _scope.Dispose();
            root.Dispose();
        }
    }
}
