/*
 * Tests the asset extend-property services against the test base's container: fields are created,
 * enabled or disabled, bundled into templates, tied to adscriptions, and grouped. Each test
 * resolves services through `Get<T>` and builds its own fields, so no test relies on state left by
 * another. The asserted results are read back through the `ListAsync` and `ColumnsAsync` helpers.
 * `Service` and `Other` are two interfaces with the same name in different namespaces. They get
 * the same calls, but adscriptions are handled differently: `Service` takes adscription keys as a
 * string, while `Other` binds configs to one adscription id.
 */
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetAdscriptions.Dtos;
using Jalrinix.AssetManagement.AssetExtraPropertyGroups;
using Jalrinix.AssetManagement.AssetExtraPropertyGroups.Dtos;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.Settings;
using Jalrinix.ExtendPropertyManagement.ExtendProperties;
using Volo.Abp.Data;
using ExtraProps = Jalrinix.AssetManagement.AssetExtraProperties;

namespace Jalrinix.AssetManagement.Tests;

public class ExtraPropertyTests : AssetManagementTestBase
{
    private ExtraProps.IAssetExtendPropertyAppService Service => Get<ExtraProps.IAssetExtendPropertyAppService>();
    private IAssetExtendPropertyAppService Other => Get<IAssetExtendPropertyAppService>();

    private async Task<Guid> FieldAsync(string name, int sort)
        => (await Service.CreateExtendPropertyAsync(new CreateAssetExtendPropertyDto { FieldName = name, DisplayName = name, DataType = "String", Sort = sort })).Id;

    private async Task<Guid> AdscriptionAsync(string name, string key)
        => (await Get<IAssetAdscriptionAppService>().CreateAsync(new AssetAdscriptionCreateDto { Name = name, Key = key })).Id;

    /// <summary>
    /// Returns the first page of up to 20 properties, keyed by field name. `ToDictionary` throws if
    /// two items share a field name, so each test keeps its field names unique.
    /// </summary>
    private async Task<Dictionary<string, AssetExtendPropertyDto>> ListAsync(bool other = false)
    {
        var input = new GetAssetExtendPropertiesRequestDto { MaxResultCount = 20 };
        return (other ? await Other.GetExtendPropertiesAsync(input) : await Service.GetExtendPropertiesAsync(input)).Items.ToDictionary(x => x.FieldName);
    }

    /// <summary>
    /// Reads property configs that have a non-null `ColumnName` and maps `ColumnName` to
    /// `ColumnValue`. The tests index the result by field name, such as "power", to reach the
    /// storage column each field was given.
    /// </summary>
    private async Task<Dictionary<string, string>> ColumnsAsync()
        => (await Get<IAssetExtraPropertyConfigRepository>().GetListAsync(x => x.ColumnName != null)).ToDictionary(x => x.ColumnName!, x => x.ColumnValue);

    /// <summary>
    /// Appends "*" to a field name when the item's extra property "isGlobal" is the boolean true. A
    /// single expected string array can then check both the order of the items and which ones are
    /// global.
    /// </summary>
    private static string[] Names(IEnumerable<ExtendPropertyManagement.ExtendProperties.Dtos.ExtendPropertyDto> items)
        => items.Select(x => x.FieldName + (x.GetProperty("isGlobal") is true ? "*" : "")).ToArray();

    [Fact]
    public async Task Creates_updates_enables_and_disables_asset_extend_properties()
    {
        var power = await FieldAsync("power", 1);
        var weight = await FieldAsync("weight", 2);
        // The update changes the display name and data type. The result still reports the asset
        // entity type and a null `EntityId`, so the property applies to all assets rather than to
        // one.
        var updated = await Service.UpdateExtendPropertyAsync(weight, new UpdateAssetExtendPropertyDto { FieldName = "weight", DisplayName = "重量", DataType = "Number", Sort = 2 });
        Assert.Equal(("重量", Asset.EntityTypeName, null), (updated.DisplayName, updated.EntityTypeName, updated.EntityId));

        await Service.EnableAsync(power);
        await Service.EnableAsync(weight);
        var columns = await ColumnsAsync();
        // Enabling gives each field its own column value, so two enabled fields never share a
        // column.
        Assert.NotEqual(columns["power"], columns["weight"]);
        var plant = await AdscriptionAsync("工厂", "plant");
        await Get<IAssetAdscriptionAppService>().AddAdscriptionExtraPropertiesAsync(new AddOrRemoveExtendPropertiesInput { AssetAdscriptionId = plant, FieldNames = ["weight"] });

        var list = await ListAsync();
        Assert.True(list["power"].IsEnable && list["weight"].IsEnable);
        // A field with no adscription has an empty `Adscriptions` map. For "weight", the map goes
        // from the adscription key to its name.
        Assert.Empty(list["power"].Adscriptions);
        Assert.Equal("工厂", list["weight"].Adscriptions["plant"]);

        await Service.DisableAsync(power);
        Assert.False((await ListAsync())["power"].IsEnable);
        await Service.EnableAsync(power);
        // Disabling and then enabling "power" again gives back its first column. No new config row
        // is added, which is why the count stays at 2, one per field.
        Assert.Equal(columns["power"], (await ColumnsAsync())["power"]);
        Assert.Equal(2, (await ColumnsAsync()).Count);
    }

    [Fact]
    public async Task Sets_extra_properties_directly_and_by_template_and_stores_the_current_template()
    {
        var power = await FieldAsync("power", 1);
        var weight = await FieldAsync("weight", 2);
        var color = await FieldAsync("color", 3);
        // With no template applied yet, the service reports `Guid.Empty` and the settings report
        // null for the current template.
        Assert.Equal(Guid.Empty, await Service.GetCurrentExtraPropertyTemplateSettingAsync());
        Assert.Null((await Get<IAssetManagementSettingAppService>().GetSettingsAsync()).CurrentExtendPropertyTemplateId);

        await Service.SetExtraPropertiesAsync(new SetAssetExtraPropertiesDto { ExtraProperties = [power, weight] });
        await Service.SetExtraPropertiesAsync(new SetAssetExtraPropertiesDto { ExtraProperties = [color] });
        // The second call lists only "color" and sets no `DisableNotContains`. It adds to the
        // enabled set instead of replacing it, so all 3 fields stay enabled.
        Assert.Equal(3, (await ListAsync()).Values.Count(x => x.IsEnable));

        var template = await Service.CreateExtendPropertyTemplateAsync(new CreateAssetExtendPropertyTemplateDto { Name = "设备", Properties = [power] });
        await Service.UpdateExtendPropertyTemplateAsync(template.Id, new UpdateAssetExtendPropertyTemplateDto { Name = "设备模板", Properties = [power, color] });
        // The filter matches the updated name only. One template is returned, and its properties
        // keep the order given in the update: power, then color.
        var templates = await Service.GetExtendPropertyTemplatesAsync(new GetAssetExtendPropertyTemplateRequestDto { Filter = "模板", MaxResultCount = 10 });
        Assert.Equal(new[] { power, color }, Assert.Single(templates.Items).Properties);

        // `DisableNotContains` turns off every enabled field that the template lacks, so "weight"
        // is disabled. Applying the template also stores its id as the current template, which
        // both the service and the settings then report.
        await Service.SetExtraPropertiesByTemplateIdAsync(new SetAssetExtraPropertiesByTemplateDto { ExtendPropertyTemplateId = template.Id, DisableNotContains = true });
        var list = await ListAsync();
        Assert.True(list["power"].IsEnable && list["color"].IsEnable);
        Assert.False(list["weight"].IsEnable);
        Assert.Equal(template.Id, await Service.GetCurrentExtraPropertyTemplateSettingAsync());
        Assert.Equal(template.Id, (await Get<IAssetManagementSettingAppService>().GetSettingsAsync()).CurrentExtendPropertyTemplateId);
    }

    [Fact]
    public async Task Enabled_extend_properties_by_adscription_keys_with_global_ones_marked()
    {
        var power = await FieldAsync("power", 1);
        var weight = await FieldAsync("weight", 2);
        var color = await FieldAsync("color", 3);
        await Service.SetExtraPropertiesAsync(new SetAssetExtraPropertiesDto { ExtraProperties = [power, weight, color] });
        var plant = await AdscriptionAsync("工厂", "plant");
        var office = await AdscriptionAsync("办公", "office");
        var adscriptions = Get<IAssetAdscriptionAppService>();
        await adscriptions.AddAdscriptionExtraPropertiesAsync(new AddOrRemoveExtendPropertiesInput { AssetAdscriptionId = plant, FieldNames = ["power"] });
        await adscriptions.AddAdscriptionExtraPropertiesAsync(new AddOrRemoveExtendPropertiesInput { AssetAdscriptionId = office, FieldNames = ["weight"] });

        // With no keys, all enabled fields come back in sort order (1, 2, 3) and none is marked
        // global.
        Assert.Equal(new[] { "power", "weight", "color" }, Names((await Service.GetEnabledExtendPropertiesAsync()).Items));
        // A comma-separated key list returns the fields tied to any of the listed adscriptions.
        // "color" is tied to none of them, so it is left out.
        Assert.Equal(new[] { "power", "weight" }, Names((await Service.GetEnabledExtendPropertiesAsync("plant,office")).Items));
        // The second argument adds fields that are tied to no adscription and marks them global.
        // "plant" gives "power", and "color" follows with "*".
        Assert.Equal(new[] { "power", "color*" }, Names((await Service.GetEnabledExtendPropertiesAsync("plant", true)).Items));
        // A null key with the global flag returns only the unbound fields.
        Assert.Equal(new[] { "color*" }, Names((await Service.GetEnabledExtendPropertiesAsync(null, true)).Items));
    }

    [Fact]
    public async Task Other_service_ties_configs_to_one_adscription()
    {
        var power = await FieldAsync("power", 1);
        var weight = await FieldAsync("weight", 2);
        var color = await FieldAsync("color", 3);
        var plant = await AdscriptionAsync("工厂", "plant");
        // Passing `AdscriptionId` binds the configs for "power" and "weight" to "plant". The list
        // then reports that adscription's id and name on each of them.
        await Other.SetExtraPropertiesAsync(new SetAssetExtraPropertiesDto { ExtraProperties = [power, weight], AdscriptionId = plant });
        var template = await Other.CreateExtendPropertyTemplateAsync(new CreateAssetExtendPropertyTemplateDto { Name = "通用", Properties = [color] });
        // The template carries no adscription, so "color" is enabled with a null `AdscriptionId`.
        await Other.SetExtraPropertiesByTemplateIdAsync(new SetAssetExtraPropertiesByTemplateDto { ExtendPropertyTemplateId = template!.Id, DisableNotContains = true });
        Assert.Equal(template.Id, await Other.GetCurrentExtraPropertyTemplateSettingAsync());

        var list = await ListAsync(true);
        Assert.Equal((plant, "工厂"), (list["power"].AdscriptionId, list["power"].AdscriptionName));
        Assert.Null(list["color"].AdscriptionId);
        Assert.True(list["color"].IsEnable);

        // `DisableNotContains` here works only inside "plant": "power" is turned off there, and
        // the unbound "color" stays enabled.
        await Other.SetExtraPropertiesAsync(new SetAssetExtraPropertiesDto { ExtraProperties = [weight], AdscriptionId = plant, DisableNotContains = true });
        Assert.Equal(new[] { "weight" }, Names((await Other.GetEnabledExtendPropertiesAsync(plant, false)).Items));
        // Through `Other`, the global flag adds the unbound "color" without a "*". Its items do
        // not carry `isGlobal` as true.
        Assert.Equal(new[] { "weight", "color" }, Names((await Other.GetEnabledExtendPropertiesAsync(plant, true)).Items));
        // With no arguments, only the field bound to no adscription is returned.
        Assert.Equal(new[] { "color" }, Names((await Other.GetEnabledExtendPropertiesAsync()).Items));
    }

    [Fact]
    public async Task Groups_keep_members_by_field_name()
    {
        // The awaited arguments run left to right, so the fields get sorts 1, 2 and 3 before the
        // one call enables all three.
        await Service.SetExtraPropertiesAsync(new SetAssetExtraPropertiesDto { ExtraProperties = [await FieldAsync("power", 1), await FieldAsync("weight", 2), await FieldAsync("color", 3)] });
        var groups = Get<IAssetExtraPropertyGroupAppService>();
        var main = await groups.CreateAsync(new AssetExtraPropertyGroupCreateDto { Name = "主要", Business = AssetBusiness.Asset });
        var scrap = await groups.CreateAsync(new AssetExtraPropertyGroupCreateDto { Name = "报废", Business = AssetBusiness.Scrap });
        await groups.UpdateAsync(main.Id, new AssetExtraPropertyGroupUpdateDto { Name = "基本", Business = AssetBusiness.Asset });
        Assert.Equal("基本", (await groups.GetAsync(main.Id)).Name);

        // "none" is not an existing field. The final member list has no entry for it, so unknown
        // names are dropped without an error.
        await groups.AddMembersAsync(new AddAssetExtraPropertyGroupMembersDto { GroupId = main.Id, FieldNames = ["power", "weight", "none"] });
        await groups.AddMemberAsync(new AddOrRemoveAssetExtraPropertyGroupMemberDto { GroupId = main.Id, FieldName = "color" });
        // Adding "power" a second time does not repeat it in the member list checked below.
        await groups.AddMemberAsync(new AddOrRemoveAssetExtraPropertyGroupMemberDto { GroupId = main.Id, FieldName = "power" });
        await groups.RemoveMemberAsync(new AddOrRemoveAssetExtraPropertyGroupMemberDto { GroupId = main.Id, FieldName = "weight" });
        await groups.AddMemberAsync(new AddOrRemoveAssetExtraPropertyGroupMemberDto { GroupId = scrap.Id, FieldName = "weight" });

        var byBusiness = await groups.GetListByBusinessAsync(AssetBusiness.Asset);
        Assert.Equal(new[] { "power", "color" }, Assert.Single(byBusiness.Items).Members);
        var columns = await ColumnsAsync();
        // The group repository stores members by column value, the same values the configs gave
        // each field, and keeps them in the order they were added.
        Assert.Equal(new[] { columns["power"], columns["color"] }, (await Get<IAssetExtraPropertyGroupRepository>().GetAsync(main.Id)).Members.Select(x => x.ColumnName));

        await groups.DeleteAsync(main.Id);
        var all = await groups.GetListAsync(new GetAssetExtraPropertyGroupRequestDto());
        // Deleting the "Asset" group leaves only the "Scrap" group, whose only member is "weight".
        // Removing "weight" from the first group did not touch this second group.
        Assert.Equal(new[] { "weight" }, Assert.Single(all.Items).Members);
    }
}
