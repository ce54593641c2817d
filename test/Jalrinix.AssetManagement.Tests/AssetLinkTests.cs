/*
 * Tests asset link sources, the linking of assets to a source, the background link job and install
 * seeding. Listing sources in any tenant shows a seeded "Jalrinix.DeviceManagement" source, and
 * names must stay unique on create and rename. LinkAsync checks the source and the asset list,
 * hands the asset data to DeviceManagementStore, and keeps one AssetLink per asset holding the key
 * the store returned. The job and SeedDataAsync are checked to work under the tenant they are
 * given.
 */
using DataPipeline.Tenants;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.AssetLinks.Dtos;
using Jalrinix.AssetManagement.AssetLinks.Jobs;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.AssetManagement.Data;
using Jalrinix.DeviceManagement;
using Volo.Abp;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.Tests;

public class AssetLinkTests : AssetManagementTestBase
{
    /// <summary>
    /// Fixed tenant id shared by several tests. The install test also inserts a tenant with this
    /// id.
    /// </summary>
    private static readonly Guid TenantId = Guid.Parse("3a0f0000-0000-0000-0000-0000000000b1");

    /// <summary>
    /// Lists source names in the given tenant scope, where null means the host. The names are
    /// sorted so assertions do not depend on repository order.
    /// </summary>
    private async Task<List<string>> SourceNamesAsync(Guid? tenantId)
    {
        using (Get<ICurrentTenant>().Change(tenantId))
            return (await Get<IAssetLinkSourceAppService>().GetListAsync(new GetAssetLinkSourceRequestDto())).Items.Select(x => x.Name).Order().ToList();
    }

    [Fact]
    public async Task Link_sources_seeded_on_first_list_crud_and_unique_name()
    {
        var sources = Get<IAssetLinkSourceAppService>();
        // No seeding call comes first: listing alone is expected to give the seeded source, both
        // for the host and for a tenant.
        Assert.Equal(["Jalrinix.DeviceManagement"], await SourceNamesAsync(null));
        Assert.Equal(["Jalrinix.DeviceManagement"], await SourceNamesAsync(TenantId));

        var erp = await sources.CreateAsync(new AssetLinkSourceCreateDto { Name = "ERP", Description = "财务" });
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => sources.CreateAsync(new AssetLinkSourceCreateDto { Name = "ERP" }));
        Assert.Equal("名称“ERP”已存在！", ex.Message);
        // Renaming to a name held by another source is refused just like creating a duplicate.
        ex = await Assert.ThrowsAsync<UserFriendlyException>(() => sources.UpdateAsync(erp.Id, new AssetLinkSourceUpdateDto { Name = "Jalrinix.DeviceManagement" }));
        Assert.Equal("名称“Jalrinix.DeviceManagement”已存在！", ex.Message);

        // Keeping its own name is accepted, so the uniqueness check leaves out the source being
        // updated.
        await sources.UpdateAsync(erp.Id, new AssetLinkSourceUpdateDto { Name = "ERP", IsEnabled = true, Description = "财务系统" });
        var found = await sources.GetAsync(erp.Id);
        Assert.Equal(("ERP", true, "财务系统"), (found.Name, found.IsEnabled, found.Description));
        await sources.DeleteAsync(erp.Id);
        Assert.Equal(["Jalrinix.DeviceManagement"], await SourceNamesAsync(null));
        Assert.Equal(["Jalrinix.DeviceManagement"], await SourceNamesAsync(TenantId));
    }

    [Fact]
    public async Task LinkAsync_hands_assets_to_the_linker_and_stores_one_link_per_asset()
    {
        // Single works because the first listing seeded exactly one source.
        var device = (await Get<IAssetLinkSourceAppService>().GetListAsync(new GetAssetLinkSourceRequestDto())).Items.Single();
        // Created without IsEnabled. The link attempt below reports this source as not enabled.
        var off = await Get<IAssetLinkSourceAppService>().CreateAsync(new AssetLinkSourceCreateDto { Name = "停用系统" });
        var category = await Get<IAssetCategoryAppService>().CreateAsync(new AssetCategoryCreateDto { CategoryCode = "01", DisplayName = "通用设备" });
        var assets = Get<IAssetAppService>();
        var lathe = await assets.CreateAsync(new AssetCreateDto { Name = "车床", CategoryId = category.Id, Tags = ["进口"] });
        var drill = await assets.CreateAsync(new AssetCreateDto { Name = "钻床" });
        var links = Get<IAssetLinkAppService>();

        // The checks are reached in this order: unknown source id, disabled source, and then an
        // empty AssetIds list.
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => links.LinkAsync(new CreateAssetLinkDto { AssetLinkSourceId = Guid.NewGuid(), AssetIds = [lathe.Id] }));
        Assert.Equal("关联来源不存在！", ex.Message);
        ex = await Assert.ThrowsAsync<UserFriendlyException>(() => links.LinkAsync(new CreateAssetLinkDto { AssetLinkSourceId = off.Id, AssetIds = [lathe.Id] }));
        Assert.Equal("关联来源“停用系统”未启用！", ex.Message);
        ex = await Assert.ThrowsAsync<UserFriendlyException>(() => links.LinkAsync(new CreateAssetLinkDto { AssetLinkSourceId = device.Id }));
        Assert.Equal("没有要关联的资产数据！", ex.Message);

        await links.LinkAsync(new CreateAssetLinkDto { AssetLinkSourceId = device.Id, AssetIds = [lathe.Id], ExtraProperties = new() { ["车间"] = "一车间" } });
        // The extra property reaches the store as a JSON string, with its quotes included.
        Assert.Equal("\"一车间\"", Get<DeviceManagementStore>().GetDevices(device.Id).Single().ExtraProperties["车间"]);
        // Relinking the lathe together with the drill still leaves two stored links, so the lathe
        // gets no second link.
        await links.LinkAsync(new CreateAssetLinkDto { AssetLinkSourceId = device.Id, AssetIds = [lathe.Id, drill.Id] });
        var devices = Get<DeviceManagementStore>().GetDevices(device.Id);
        var linked = devices.Single(x => x.Data.Id == lathe.Id);
        // The store gets the asset's name together with its category code, category name and tag
        // names.
        Assert.Equal(("车床", "01", "通用设备", "进口"), (linked.Data.Name, linked.Data.CategoryCode, linked.Data.CategoryName, linked.Data.Tags.Single()));
        var stored = await Get<IAssetLinkRepository>().GetListAsync();
        Assert.Equal(2, stored.Count);
        // Each stored link keeps the DeviceKey the store assigned as its DataKey.
        Assert.Equal(linked.DeviceKey, stored.Single(x => x.AssetId == lathe.Id).DataKey);
        Assert.Equal(devices.Single(x => x.Data.Id == drill.Id).DeviceKey, stored.Single(x => x.AssetId == drill.Id).DataKey);
    }

    [Fact]
    public async Task AssetLinkJob_links_under_the_args_tenant_when_enqueued()
    {
        // Random ids: the source exists in no repository, and the store still receives the device.
        var sourceId = Guid.NewGuid();
        var assetId = Guid.NewGuid();
        var jobs = Get<IBackgroundJobManager>();
        // A job with no data adds no device.
        await jobs.EnqueueAsync(new AssetLinkJobArgs { TenantId = TenantId, AssetLinkSourceId = sourceId, Data = [], ExtraProperties = new() });
        var args = new AssetLinkJobArgs
        {
            TenantId = TenantId, AssetLinkSourceId = sourceId, Data = [new AssetLinkData { Id = assetId, Name = "车床" }],
            ExtraProperties = new()
        };
        await jobs.EnqueueAsync(args);
        // Enqueued twice with the same args, yet Single below expects only one device and one
        // link.
        await jobs.EnqueueAsync(args);

        var device = Assert.Single(Get<DeviceManagementStore>().GetDevices(sourceId));
        // The host context sees no link, because the link belongs to the tenant named in the args.
        Assert.Empty(await Get<IAssetLinkRepository>().GetListAsync());
        using (Get<ICurrentTenant>().Change(TenantId))
        {
            var link = Assert.Single(await Get<IAssetLinkRepository>().GetListAsync());
            Assert.Equal((assetId, sourceId, device.DeviceKey, TenantId), (link.AssetId, link.AssetLinkSourceId, link.DataKey, link.TenantId));
        }
    }

    [Fact]
    public async Task Install_seeds_every_listed_tenant()
    {
        var tenants = Get<IRepository<Tenant, Guid>>();
        await tenants.InsertAsync(new Tenant(TenantId, "分公司"));
        await tenants.InsertAsync(new Tenant(Guid.Parse("3a0f0000-0000-0000-0000-0000000000b2"), "子公司"));
        // Installing is expected to seed every tenant in the tenant repository.
        await Get<IAssetManagementInstallAppService>().SeedDataAsync();

        foreach (var tenant in await tenants.GetListAsync())
        {
            using (Get<ICurrentTenant>().Change(tenant.Id))
            {
                Assert.Equal(["Jalrinix.DeviceManagement"], (await Get<IAssetLinkSourceRepository>().GetListAsync()).Select(x => x.Name));
                // Each tenant gets exactly the one seeded source and five seeded categories.
                Assert.Equal(5, await Get<IAssetCategoryRepository>().GetCountAsync());
            }
        }
        // The host gets no categories from this call.
        Assert.Equal(0, await Get<IAssetCategoryRepository>().GetCountAsync());
    }
}
