/*
 * Tests the asset adscription application service from end to end. It covers create, update and
 * delete with name and key clashes and in-use checks, paged and filtered listing with each row's
 * extend properties, lookup by one or several names, and linking or unlinking extend properties by
 * field name. Each test builds its own adscriptions through the CreateAsync helper. The
 * extend-property tests first define and enable asset fields through EnabledFieldAsync, then link
 * them by name. Results are checked through the service's DTOs and, for stored link counts,
 * directly on IAssetAdscriptionRepository.
 */
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetAdscriptions.Dtos;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.Assets.Dtos;
using Volo.Abp;
using ExtraProps = Jalrinix.AssetManagement.AssetExtraProperties;

namespace Jalrinix.AssetManagement.Tests;

public class AdscriptionTests : AssetManagementTestBase
{
    private IAssetAdscriptionAppService Adscriptions => Get<IAssetAdscriptionAppService>();

    private Task<AssetAdscriptionDto> CreateAsync(string name, string key)
        => Adscriptions.CreateAsync(new AssetAdscriptionCreateDto { Name = name, Key = key });

    // Defines an asset extend property and enables it, so a config maps its field name to a column.
    private async Task<Guid> EnabledFieldAsync(string fieldName)
    {
        var service = Get<ExtraProps.IAssetExtendPropertyAppService>();
        var property = await service.CreateExtendPropertyAsync(new CreateAssetExtendPropertyDto { FieldName = fieldName, DisplayName = fieldName, DataType = "String" });
        await service.EnableAsync(property.Id);
        return property.Id;
    }

    [Fact]
    public async Task Create_update_and_delete_refuse_used_names_keys_and_adscriptions_in_use()
    {
        var plant = await CreateAsync("工厂", "plant");
        var office = await CreateAsync("办公", "office");

        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync("工厂", "other"));
        Assert.Equal("名称或编码已被使用！", ex.Message);
        await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync("其他", "plant"));
        // Keeping office's own name but taking plant's key still fails, so the key check alone is
        // enough to refuse the update.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Adscriptions.UpdateAsync(office.Id, new AssetAdscriptionUpdateDto { Name = "办公", Key = "plant" }));

        // Changing only the name while keeping its own key passes, so a row's own key does not
        // count as a clash.
        var updated = await Adscriptions.UpdateAsync(office.Id, new AssetAdscriptionUpdateDto { Name = "办公室", Key = "office", Description = "行政" });
        Assert.Equal("办公室", (await Adscriptions.GetAsync(office.Id)).Name);
        Assert.Equal("行政", updated.Description);

        // An asset whose AssetAdscriptionKeys holds "plant" puts plant in use, so deleting plant
        // is refused. Office is not in use, so its delete succeeds and leaves plant as the only
        // row.
        await Get<IAssetAppService>().CreateAsync(new AssetCreateDto { Name = "车床", AssetAdscriptionKeys = "plant" });
        ex = await Assert.ThrowsAsync<UserFriendlyException>(() => Adscriptions.DeleteAsync(plant.Id));
        Assert.Equal("数据已被使用，不能删除！", ex.Message);

        await Adscriptions.DeleteAsync(office.Id);
        Assert.Equal(new[] { "工厂" }, (await Adscriptions.GetListAsync(new GetAssetAdscriptionRequestDto())).Items.Select(x => x.Name));
    }

    [Fact]
    public async Task Lists_and_finds_adscriptions_with_their_extend_properties()
    {
        await EnabledFieldAsync("power");
        await EnabledFieldAsync("weight");
        var plant = await CreateAsync("工厂", "plant");
        await CreateAsync("办公", "office");
        await CreateAsync("仓库", "store");
        await Adscriptions.AddAdscriptionExtraPropertiesAsync(new AddOrRemoveExtendPropertiesInput { AssetAdscriptionId = plant.Id, FieldNames = ["power", "weight"] });

        // The keys sort as office, plant, store, so skipping 1 and taking 1 gives plant, while
        // TotalCount still reports all 3 rows before paging.
        var page = await Adscriptions.GetListAsync(new GetAssetAdscriptionRequestDto { Sorting = "Key", SkipCount = 1, MaxResultCount = 1 });
        Assert.Equal(3, page.TotalCount);
        Assert.Equal("plant", Assert.Single(page.Items).Key);
        Assert.Equal(new[] { "power", "weight" }, page.Items[0].ExtendPropertys.Select(x => x.FieldName).Order());

        // The filter text matches only office's name, and office had no properties linked, so its
        // extend-property list is empty.
        var filtered = await Adscriptions.GetListAsync(new GetAssetAdscriptionRequestDto { Filter = "办", MaxResultCount = 10 });
        Assert.Equal("office", Assert.Single(filtered.Items).Key);
        Assert.Empty(filtered.Items[0].ExtendPropertys);

        Assert.Equal(plant.Id, (await Adscriptions.GetByNameAsync("工厂")).Id);
        // A name with no match throws, while GetByNamesAsync drops unmatched names, so three names
        // give two keys.
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => Adscriptions.GetByNameAsync("没有"));
        Assert.Equal("数据不存在！", ex.Message);
        Assert.Equal(new[] { "office", "plant" }, (await Adscriptions.GetByNamesAsync(["工厂", "办公", "没有"])).Items.Select(x => x.Key).Order());
    }

    [Fact]
    public async Task Adds_and_removes_adscription_extra_properties_by_field_name()
    {
        await EnabledFieldAsync("power");
        await EnabledFieldAsync("weight");
        var plant = await CreateAsync("工厂", "plant");
        var office = await CreateAsync("办公", "office");
        // Reads one row's linked field names, sorted, through the list endpoint; MaxResultCount 10
        // covers both rows.
        async Task<string[]> Fields(Guid id) => (await Adscriptions.GetListAsync(new GetAssetAdscriptionRequestDto { MaxResultCount = 10 }))
            .Items.Single(x => x.Id == id).ExtendPropertys.Select(x => x.FieldName).Order().ToArray();

        // The batch links power to plant twice, and the next call links it again, yet plant ends
        // with one link per field: two stored entries.
        await Adscriptions.AddAdscriptionExtraPropertyAsync([
            new() { AssetAdscriptionId = plant.Id, FieldName = "power" },
            new() { AssetAdscriptionId = plant.Id, FieldName = "power" },
            new() { AssetAdscriptionId = plant.Id, FieldName = "weight" },
            new() { AssetAdscriptionId = office.Id, FieldName = "power" }]);
        await Adscriptions.AddAdscriptionExtraPropertyAsync([new() { AssetAdscriptionId = plant.Id, FieldName = "power" }]);
        Assert.Equal(new[] { "power", "weight" }, await Fields(plant.Id));
        Assert.Equal(2, (await Get<IAssetAdscriptionRepository>().GetAsync(plant.Id)).AssetExtraProperties.Count);

        // Removal is scoped to one adscription: dropping power from plant leaves office's power
        // link in place.
        await Adscriptions.RemoveAdscriptionExtraPropertyAsync([new() { AssetAdscriptionId = plant.Id, FieldName = "power" }]);
        Assert.Equal(new[] { "weight" }, await Fields(plant.Id));
        Assert.Equal(new[] { "power" }, await Fields(office.Id));

        // The unknown field name "none" is skipped without an error, and adding weight again
        // creates no duplicate, so office holds exactly two links.
        await Adscriptions.AddAdscriptionExtraPropertiesAsync(new AddOrRemoveExtendPropertiesInput { AssetAdscriptionId = office.Id, FieldNames = ["power", "weight", "none"] });
        await Adscriptions.AddAdscriptionExtraPropertiesAsync(new AddOrRemoveExtendPropertiesInput { AssetAdscriptionId = office.Id, FieldNames = ["weight"] });
        Assert.Equal(new[] { "power", "weight" }, await Fields(office.Id));
        Assert.Equal(2, (await Get<IAssetAdscriptionRepository>().GetAsync(office.Id)).AssetExtraProperties.Count);

        await Adscriptions.RemoveAdscriptionExtraPropertiesAsync(new AddOrRemoveExtendPropertiesInput { AssetAdscriptionId = office.Id, FieldNames = ["power"] });
        Assert.Equal(new[] { "weight" }, await Fields(office.Id));
        Assert.Equal(new[] { "weight" }, await Fields(plant.Id));
    }
}
