using Jalrinix.AssetManagement.Host;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace Jalrinix.AssetManagement.Tests;

/// <summary>
/// Creates the application from the host module, as the program does, for each test.
/// </summary>
public abstract class AssetManagementTestBase : IDisposable
{
    private readonly IAbpApplicationWithInternalServiceProvider _application;

    protected AssetManagementTestBase()
    {
        // xUnit creates one instance per test, so each test builds and later disposes its own
        // application and service provider.
        _application = AbpApplicationFactory.Create<AssetManagementHostModule>();
        _application.Initialize();
    }

    /// <summary>
    /// GetRequiredService throws for unregistered types, and the startup test relies on this.
    /// </summary>
    protected T Get<T>() where T : notnull => _application.ServiceProvider.GetRequiredService<T>();

    public void Dispose() => _application.Dispose();
}
