// Stand-in for Volo.Abp (AbpApplicationFactory): loads the modules, registers the services, builds the object mapper on initialization.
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

public interface IAbpApplicationWithInternalServiceProvider : IDisposable
{
    IServiceProvider ServiceProvider { get; }
    void Initialize();
    Task InitializeAsync();
}

public static class AbpApplicationFactory
{
    public static IAbpApplicationWithInternalServiceProvider Create<TStartupModule>() where TStartupModule : AbpModule
    {
        var services = new ServiceCollection();
        services.AddSingleton(BuildConfiguration());
        services.AddLogging().AddOptions();
        services.AddTransient(typeof(IRepository<>), typeof(MemoryDbRepository<>)).AddTransient(typeof(IRepository<,>), typeof(MemoryDbRepository<,>));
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
        return new AbpApplication(services.BuildServiceProvider());
    }

    private static IConfiguration BuildConfiguration()
    {
        var basePath = File.Exists("appsettings.json") ? Directory.GetCurrentDirectory() : AppContext.BaseDirectory;
        return new ConfigurationBuilder().SetBasePath(basePath).AddJsonFile("appsettings.json", optional: true).AddEnvironmentVariables().Build();
    }

    private static void LoadModules(Type moduleType, List<AbpModule> modules, HashSet<Type> visited)
    {
        if (!visited.Add(moduleType)) return;
        foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes)) LoadModules(dependency, modules, visited);
        modules.Add((AbpModule)Activator.CreateInstance(moduleType)!);
    }

    private sealed class AbpApplication(ServiceProvider root) : IAbpApplicationWithInternalServiceProvider
    {
        private readonly IServiceScope _scope = root.CreateScope();
        public IServiceProvider ServiceProvider => _scope.ServiceProvider;
        /// <summary>
        /// In this stub, initialization only resolves the object mapper. ABP's Initialize also runs
        /// each module's application-initialization hooks, and none of those run here.
        /// </summary>
        public void Initialize() => ServiceProvider.GetService<IObjectMapper>();

        public Task InitializeAsync()
        {
            Initialize();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _scope.Dispose();
            root.Dispose();
        }
    }
}
