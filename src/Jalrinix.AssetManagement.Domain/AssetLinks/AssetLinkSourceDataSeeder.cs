/*
 * Seeds link sources from configured options. The data-seed contributor passes the seeding
 * context's tenant to the seeder. The seeder switches to that tenant and inserts each configured
 * source, but only when the tenant has no sources yet.
 */
using Microsoft.Extensions.Options;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.AssetLinks;

public class AssetLinkSourceDataSeedOptions
{
    public List<AssetLinkSourceSeedData> Sources { get; set; } = new();
}

public class AssetLinkSourceSeedData
{
    public string Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to true, so a configured source without the flag is seeded as enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

public interface IAssetLinkSourceDataSeeder
{
    Task SeedAsync(Guid? tenantId);
}

public class AssetLinkSourceDataSeeder(IAssetLinkSourceRepository repository, IOptions<AssetLinkSourceDataSeedOptions> options, ICurrentTenant currentTenant)
    : IAssetLinkSourceDataSeeder, ITransientDependency
{
    public async Task SeedAsync(Guid? tenantId)
    {
        using (currentTenant.Change(tenantId))
        {
            // A tenant that already has any source is skipped entirely. Sources added to the
            // options later are not seeded for it.
            if (await repository.AnyAsync())
            {
                return;
            }
            foreach (var source in options.Value.Sources)
            {
                // Each insert saves immediately. If a later insert fails, the earlier sources stay
                // saved.
                await repository.InsertAsync(new AssetLinkSource { Name = source.Name, Description = source.Description, IsEnabled = source.IsEnabled }, true);
            }
        }
    }
}

public class AssetLinkSourceDataSeedContributor(IAssetLinkSourceDataSeeder seeder) : IDataSeedContributor, ITransientDependency
{
    public Task SeedAsync(DataSeedContext context) => seeder.SeedAsync(context.TenantId);
}
