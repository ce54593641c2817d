/*
 * Tests the list, list-all and id queries of IAssetAppService against three assets from
 * CreateAssetsAsync. 笔记本 (ZC-1) is tagged 办公, belongs to IT, has brand 联想 and is the only linked
 * asset. 台式机 (ZC-2) is in store, tagged 办公 and 电子, belongs to OA and has brand 戴尔. 打印机 (ZC-3) is
 * in store, belongs to both IT and OA and has brand 惠普. The queries cover paging, two-level
 * sorting, text, status, tag, adscription, link, extra-property and dynamic-condition filters. All
 * three entry points reject blank dynamic conditions with the same messages.
 */
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.Utility.Linqs;

namespace Jalrinix.AssetManagement.Tests;

public class AssetQueryTests : AssetTestBase
{
    private async Task<Dictionary<string, Guid>> CreateAssetsAsync()
    {
        await SeedAsync();
        await EnableFieldsAsync("品牌");
        await AdscriptionsAsync("IT", "OA");
        var a = await CreateAsync("笔记本", "ZC-1", set: x =>
        {
            x.Tags = ["办公"];
            x.AssetAdscriptionKeys = "IT";
            // Setting LinkSourceName alone does not make the asset linked. The LinkAsync call
            // below does, and only for this asset.
            x.LinkSourceName = DeviceSource;
            x.ExtraProperties = Extras("品牌=联想");
        });
        var b = await CreateAsync("台式机", "ZC-2", set: x =>
        {
            x.Status = AssetStatus.InStore;
            x.Tags = ["办公", "电子"];
            x.AssetAdscriptionKeys = "OA";
            x.ExtraProperties = Extras("品牌=戴尔");
        });
        var c = await CreateAsync("打印机", "ZC-3", set: x =>
        {
            x.Status = AssetStatus.InStore;
            x.AssetAdscriptionKeys = "IT,OA";
            x.ExtraProperties = Extras("品牌=惠普");
        });
        await LinkAsync(a.Id);
        return new() { ["笔记本"] = a.Id, ["台式机"] = b.Id, ["打印机"] = c.Id };
    }

    /// <summary>
    /// Names are joined in the order they are returned, so each assertion also checks the sorting.
    /// </summary>
    private async Task<string> NamesAsync(GetAssetRequestDto input)
        => string.Join(",", (await Assets.GetListAsync(input)).Items.Select(x => x.Name));

    [Fact]
    public async Task GetList_pages_sorts_and_filters()
    {
        await CreateAssetsAsync();

        // Sorted by AssetCode descending, the order is ZC-3, ZC-2, ZC-1. Skipping 1 and taking 1
        // gives 台式机, while TotalCount still counts all 3 matches.
        var page = await Assets.GetListAsync(new GetAssetRequestDto { SkipCount = 1, MaxResultCount = 1, Sorting1 = "AssetCode desc" });
        Assert.Equal((3, "台式机"), (page.TotalCount, page.Items.Single().Name));
        // The asset with the default status sorts before the two InStore ones. Between those two,
        // the second sort key puts ZC-3 first.
        Assert.Equal("笔记本,打印机,台式机", await NamesAsync(new GetAssetRequestDto { Sorting1 = "Status", Sorting2 = "AssetCode desc" }));

        Assert.Equal("笔记本", await NamesAsync(new GetAssetRequestDto { Filter = "笔记" }));
        // The filter also matches the asset code, regardless of case.
        Assert.Equal("台式机", await NamesAsync(new GetAssetRequestDto { Filter = "zc-2" }));
        Assert.Equal("台式机,打印机", await NamesAsync(new GetAssetRequestDto { Status = AssetStatus.InStore, Sorting1 = "AssetCode" }));
        Assert.Equal("台式机", await NamesAsync(new GetAssetRequestDto { Tags = ["电子"] }));
        // Key "IT" matches both "IT" and the combined "IT,OA".
        Assert.Equal("笔记本,打印机", await NamesAsync(new GetAssetRequestDto { AssetAdscriptionKeys = "IT", Sorting1 = "AssetCode" }));
        Assert.Equal("笔记本", await NamesAsync(new GetAssetRequestDto { LinkSourceType = AssetLinkSourceType.IsLinked }));
        Assert.Equal("台式机,打印机", await NamesAsync(new GetAssetRequestDto { LinkSourceType = AssetLinkSourceType.NotLinked, Sorting1 = "AssetCode" }));
        Assert.Equal(3, (await Assets.GetListAsync(new GetAssetRequestDto { LinkSourceType = AssetLinkSourceType.All })).TotalCount);
        // Extra property filters match part of a value: "戴" finds 戴尔.
        Assert.Equal("台式机", await NamesAsync(new GetAssetRequestDto { ExtendProperties = [new() { FieldName = "品牌", Value = "戴" }] }));
        Assert.Equal("打印机", await NamesAsync(new GetAssetRequestDto
        {
            Status = AssetStatus.InStore, Conditions = [new DynamicCondition { Name = "assetCode", Exp = "==", Value = "ZC-3" }]
        }));
    }

    [Fact]
    public async Task GetListAll_and_GetIds_filter_alike_and_refuse_blank_dynamic_conditions()
    {
        var ids = await CreateAssetsAsync();

        var all = await Assets.GetListAllAsync(new GetListAllAssetRequestDto { LinkSourceType = AssetLinkSourceType.Detected });
        // Detected returns only the linked asset, and its extra property values are loaded.
        Assert.Equal("联想", Extra(all.Items.Single(), "品牌"));
        Assert.Equal(2, (await Assets.GetListAllAsync(new GetListAllAssetRequestDto { LinkSourceType = AssetLinkSourceType.NotDetected })).Items.Count);
        // A null ExtendProperties list is not treated as a filter, so all three assets come back.
        Assert.Equal(3, (await Assets.GetListAllAsync(new GetListAllAssetRequestDto { ExtendProperties = null })).Items.Count);
        Assert.Equal([ids["笔记本"]], await Assets.GetIdsAsync(new GetListAllAssetRequestDto { LinkSourceType = AssetLinkSourceType.Detected }));
        Assert.Equal([ids["打印机"], ids["台式机"]], await Assets.GetIdsAsync(new GetListAllAssetRequestDto { AssetAdscriptionKeys = "OA" }));
        // Tag, extra property and condition filters must all hold. 笔记本 also has tag 办公 but fails
        // the brand filter.
        Assert.Equal([ids["台式机"]], await Assets.GetIdsAsync(new GetListAllAssetRequestDto
        {
            Tags = ["办公"], ExtendProperties = [new() { FieldName = "品牌", Value = "戴尔" }], Conditions = [new() { Name = "name", Exp = "Contains", Value = "台" }]
        }));

        var blankName = new List<DynamicCondition> { new() { Name = "", Exp = "==", Value = "x" } };
        var blankExp = new List<DynamicCondition> { new() { Name = "name", Exp = "", Value = "x" } };
        const string nameError = "动态查询条件的字段名称不能为空！", expError = "动态查询条件“name”的表达式不能为空！";
        // The message for a blank expression names the field, while a blank field name gets a
        // message of its own.
        Assert.Equal(nameError, await ErrorAsync(() => Assets.GetListAsync(new GetAssetRequestDto { Conditions = blankName })));
        Assert.Equal(expError, await ErrorAsync(() => Assets.GetListAsync(new GetAssetRequestDto { Conditions = blankExp })));
        Assert.Equal(nameError, await ErrorAsync(() => Assets.GetListAllAsync(new GetListAllAssetRequestDto { Conditions = blankName })));
        Assert.Equal(expError, await ErrorAsync(() => Assets.GetIdsAsync(new GetListAllAssetRequestDto { Conditions = blankExp })));
    }
}
