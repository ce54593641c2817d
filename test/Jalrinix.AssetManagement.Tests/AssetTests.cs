/*
 * AssetTestBase gives the asset tests shared helpers for seeding, enabling text fields, creating
 * adscriptions and assets, linking to the seeded device source and capturing user-facing error
 * messages. AssetTests uses them to test IAssetAppService and several repositories. It covers code
 * rules on create and update, the replacement of tags, link sources, adscriptions and extra
 * values, and delete rules. It also covers detail reads and lookups, the change feed, per-asset
 * extend properties, code backfill, images, positions, coordinates, asset-to-asset links and
 * product ids. Tests that never link an asset or use adscriptions skip SeedAsync.
 */
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetAdscriptions.Dtos;
using Jalrinix.AssetManagement.AssetExtraProperties.Dtos;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.AssetLinks.Dtos;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.AssetManagement.Tags;
using Jalrinix.AttachmentManagement.Attachments;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.AssetManagement.Tests;

public abstract class AssetTestBase : AssetManagementTestBase
{
    /// <summary>
    /// Name of the link source the seeder creates. LinkAsync looks the source up by this name.
    /// </summary>
    protected const string DeviceSource = "Jalrinix.DeviceManagement";

    protected IAssetAppService Assets => Get<IAssetAppService>();

    /// <summary>
    /// Called without a tenant id, so the host data is seeded.
    /// </summary>
    protected Task SeedAsync() => Get<IDataSeeder>().SeedAsync();

    /// <summary>
    /// Each field is created as Text and enabled at once. Tests call this before giving assets
    /// values under these field names.
    /// </summary>
    protected async Task EnableFieldsAsync(params string[] fieldNames)
    {
        var service = Get<AssetExtraProperties.IAssetExtendPropertyAppService>();
        foreach (var name in fieldNames)
        {
            var property = await service.CreateExtendPropertyAsync(new CreateAssetExtendPropertyDto { FieldName = name, DisplayName = name, DataType = "Text" });
            await service.EnableAsync(property.Id);
        }
    }

    protected async Task AdscriptionsAsync(params string[] keys)
    {
        foreach (var key in keys)
            await Get<IAssetAdscriptionAppService>().CreateAsync(new AssetAdscriptionCreateDto { Name = key + "类资产", Key = key });
    }

    /// <summary>
    /// Each pair is split at '='. For example, "品牌=联想" gives FieldName "品牌" and Value "联想". Only
    /// the first two pieces are used.
    /// </summary>
    protected static List<ExtendPropertyDescriptorDto> Extras(params string[] pairs)
        => pairs.Select(x => x.Split('=')).Select(x => new ExtendPropertyDescriptorDto { FieldName = x[0], Value = x[1] }).ToList();

    /// <summary>
    /// Returns null when the asset has no value for the field.
    /// </summary>
    protected static string? Extra(AssetDto dto, string fieldName) => dto.ExtraProperties.FirstOrDefault(x => x.FieldName == fieldName)?.Value;

    protected Task<AssetDto> CreateAsync(string name, string? assetCode = null, string? deviceCode = null, Action<AssetCreateDto>? set = null)
    {
        var input = new AssetCreateDto { Name = name, AssetCode = assetCode, DeviceCode = deviceCode };
        // Runs after the name and codes are set, so the callback can change any field before the
        // create call.
        set?.Invoke(input);
        return Assets.CreateAsync(input);
    }

    protected async Task LinkAsync(params Guid[] assetIds)
    {
        // The null-forgiving operator expects the seeded source to exist, so callers seed first.
        var source = await Get<IAssetLinkSourceRepository>().FindByNameAsync(DeviceSource);
        await Get<IAssetLinkAppService>().LinkAsync(new CreateAssetLinkDto { AssetLinkSourceId = source!.Id, AssetIds = assetIds.ToList() });
    }

    /// <summary>
    /// Returns the message of the expected UserFriendlyException. Any other outcome fails the test.
    /// </summary>
    protected static async Task<string> ErrorAsync(Func<Task> action) => (await Assert.ThrowsAsync<UserFriendlyException>(action)).Message;
}

public class AssetTests : AssetTestBase
{
    [Fact]
    public async Task Create_codes_tags_link_sources_adscriptions_and_extra_values()
    {
        await SeedAsync();
        await EnableFieldsAsync("品牌");
        await AdscriptionsAsync("IT");

        var a = await CreateAsync("笔记本", "ZC-001", "SN-001", x =>
        {
            x.Tags = ["办公", "电子"];
            x.LinkSourceName = DeviceSource;
            x.AssetAdscriptionKeys = "IT";
            x.ExtraProperties = Extras("品牌=联想");
        });
        // A whitespace asset code and an empty device code test how blank codes are normalized.
        var b = await CreateAsync("打印机", " ", "");
        var c = await CreateAsync("扫描仪", "N/A", "N/A");

        // System codes are six digits, handed out in creation order starting at 000001.
        Assert.Equal(["000001", "000002", "000003"], new[] { a.Code, b.Code, c.Code });
        Assert.Equal(("ZC-001", "SN-001"), (a.AssetCode, a.DeviceCode));
        // A blank asset code becomes "N/A" and a blank device code becomes null. The next line
        // shows that a device code of "N/A" is also stored as null.
        Assert.Equal(("N/A", null), (b.AssetCode, b.DeviceCode));
        Assert.Equal(("N/A", null), (c.AssetCode, c.DeviceCode));
        Assert.Equal(["办公", "电子"], a.Tags.Select(x => x.Name).Order());
        Assert.Equal("IT", a.AssetAdscriptionKeys);
        Assert.Equal("联想", Extra(a, "品牌"));
        // The tag's UsageCount counts the one asset that uses it.
        Assert.Equal(1, (await Get<ITagRepository>().FindByNameAsync("办公"))!.UsageCount);
        var source = await Get<IAssetLinkSourceRepository>().FindByNameAsync(DeviceSource);
        // LinkSourceName is resolved to the source id stored in AssetLinkSources.
        Assert.Equal([source!.Id], (await Get<IAssetRepository>().GetAsync(a.Id)).AssetLinkSources.Select(x => x.AssetLinkSourceId));

        Assert.Equal("资产编码已存在！", await ErrorAsync(() => CreateAsync("重复", "ZC-001")));
        Assert.Equal("设备编码已存在！", await ErrorAsync(() => CreateAsync("重复", "ZC-002", "SN-001")));
        // The total is still 3, so neither rejected create saved anything.
        Assert.Equal(3, (await Assets.GetListAsync(new GetAssetRequestDto())).TotalCount);
    }

    [Fact]
    public async Task Update_checks_codes_against_other_assets_and_replaces_relations()
    {
        await SeedAsync();
        await EnableFieldsAsync("品牌");
        await AdscriptionsAsync("IT", "OA");
        var a = await CreateAsync("笔记本", "ZC-1", "SN-1", x =>
        {
            x.Tags = ["办公", "电子"];
            x.LinkSourceName = DeviceSource;
            x.AssetAdscriptionKeys = "IT";
            x.ExtraProperties = Extras("品牌=联想");
        });
        await CreateAsync("台式机", "ZC-2", "SN-2");
        var other = await Get<IAssetLinkSourceAppService>().CreateAsync(new AssetLinkSourceCreateDto { Name = "Jalrinix.Patrol", IsEnabled = true });

        // Keeping its own ZC-1 and SN-1 causes no conflict, so the code checks leave out the asset
        // being updated.
        await Assets.UpdateAsync(a.Id, new AssetUpdateDto
        {
            Name = "笔记本电脑", AssetCode = "ZC-1", DeviceCode = "SN-1", Tags = ["电子", "便携"],
            LinkSourceName = "Jalrinix.Patrol", AssetAdscriptionKeys = "OA", ExtraProperties = Extras("品牌=戴尔")
        });
        var updated = await Assets.GetAsync(a.Id);
        Assert.Equal("笔记本电脑", updated.Name);
        Assert.Equal(["便携", "电子"], updated.Tags.Select(x => x.Name).Order());
        Assert.Equal("OA", updated.AssetAdscriptionKeys);
        Assert.Equal("戴尔", Extra(updated, "品牌"));
        // The link sources are replaced rather than added to, so only the new source remains.
        Assert.Equal([other.Id], (await Get<IAssetRepository>().GetAsync(a.Id)).AssetLinkSources.Select(x => x.AssetLinkSourceId));
        // Dropping 办公 from the asset brings its usage count back to 0.
        Assert.Equal(0, (await Get<ITagRepository>().FindByNameAsync("办公"))!.UsageCount);

        Assert.Equal("资产编码已存在！", await ErrorAsync(() => Assets.UpdateAsync(a.Id, new AssetUpdateDto { Name = "x", AssetCode = "ZC-2" })));
        Assert.Equal("设备编码已存在！", await ErrorAsync(() => Assets.UpdateAsync(a.Id, new AssetUpdateDto { Name = "x", DeviceCode = "SN-2" })));

        // An update normalizes blank codes the same way a create does.
        var blank = await Assets.UpdateAsync(a.Id, new AssetUpdateDto { Name = "笔记本电脑", AssetCode = "", DeviceCode = " " });
        Assert.Equal(("N/A", null), (blank.AssetCode, blank.DeviceCode));
    }

    [Fact]
    public async Task Delete_refused_while_linked_else_removes_asset_and_extra_row()
    {
        await SeedAsync();
        await EnableFieldsAsync("品牌");
        var linked = await CreateAsync("服务器");
        var b = await CreateAsync("打印机", set: x => x.ExtraProperties = Extras("品牌=惠普"));
        var c = await CreateAsync("扫描仪");
        await LinkAsync(linked.Id);
        var dataKey = (await Assets.GetAsync(linked.Id)).AssetLinks.Single().DataKey;

        // A linked asset cannot be deleted, and the message includes the key of its link.
        Assert.Equal($"改资产已被[设备管理]使用，Id为[{dataKey}]", await ErrorAsync(() => Assets.DeleteAsync(linked.Id)));

        await Assets.DeleteAsync(b.Id);
        // Deleting the asset also removes its extra property rows.
        Assert.False(await Get<IAssetExtraPropertyRepository>().AnyAsync(x => x.AssetId == b.Id));
        await Assets.DeleteByIdsAsync(new DeleteManyInput { AssetIds = [c.Id] });

        Assert.Equal([linked.Id], (await Assets.GetListAsync(new GetAssetRequestDto())).Items.Select(x => x.Id));
        // After DeleteByIdsAsync the asset can no longer be read.
        Assert.Equal($"没有找到id{c.Id}对应的实体", await ErrorAsync(() => Assets.GetAsync(c.Id)));
    }

    [Fact]
    public async Task Read_with_details_lookup_by_id_or_link_key_device_code_and_ids()
    {
        await SeedAsync();
        await EnableFieldsAsync("品牌");
        // The category is inserted straight into the repository, without the category service.
        var category = await Get<IAssetCategoryRepository>().InsertAsync(new AssetCategory(Guid.NewGuid()) { CategoryCode = "PC", DisplayName = "电脑" });
        var a = await CreateAsync("笔记本", "ZC-1", "SN-1", x =>
        {
            x.CategoryId = category.Id;
            x.Tags = ["办公"];
            x.ExtraProperties = Extras("品牌=联想");
        });
        var b = await CreateAsync("打印机");
        await LinkAsync(a.Id);
        await Assets.UploadImageAsync(new AddAssetImageDto { AssetId = a.Id, Attachment = new AttachmentDto { FileToken = "img-1", FileName = "1.png" } });

        var dto = await Assets.GetAsync(a.Id);
        Assert.Equal("电脑", dto.AssetCategory!.DisplayName);
        Assert.Equal("办公", dto.Tags.Single().Name);
        Assert.Equal("联想", Extra(dto, "品牌"));
        Assert.Equal("img-1", dto.Attachments.Single().FileToken);
        // Uploading an image also gives the asset a photo album with this name.
        Assert.Equal("PhotoAlbum.Assets", dto.PhotoAlbums.Single().Name);
        var dataKey = dto.AssetLinks.Single().DataKey;

        Assert.Equal(a.Id, (await Assets.LookupAsync(a.Id)).Id);
        // LookupAsync also finds the asset by the DataKey of its link, parsed as a Guid.
        Assert.Equal(a.Id, (await Assets.LookupAsync(Guid.Parse(dataKey))).Id);
        var unknown = Guid.NewGuid();
        Assert.Equal($"没有找到对应ID{unknown}的数据资产", await ErrorAsync(() => Assets.LookupAsync(unknown)));

        var byDeviceCode = await Assets.GetByDeviceCodeAsync("SN-1");
        Assert.Equal((a.Id, "联想"), (byDeviceCode.Id, Extra(byDeviceCode, "品牌")));
        // The unknown id is ignored: only the assets that exist are returned.
        Assert.Equal(new[] { a.Id, b.Id }.Order(), (await Assets.GetByIdsAsync([a.Id, b.Id, unknown])).Select(x => x.Id).Order());
        var byIds = await Assets.GetAssetsByIdsAsync(new GetAssetsByIdsRequestDto { Ids = [a.Id] });
        Assert.Equal("联想", Extra(byIds.Items.Single(), "品牌"));
    }

    [Fact]
    public async Task Change_feed_returns_created_updated_and_deleted_since_last_query()
    {
        var updated = await CreateAsync("旧资产");
        var deleted = await CreateAsync("待删资产");
        await CreateAsync("未变资产");
        await Task.Delay(20);
        // The delays keep the first three creates clearly before lastQueryTime and the changes
        // below clearly after it, on the same DateTime.Now clock.
        var lastQueryTime = DateTime.Now;
        await Task.Delay(20);

        var created = await CreateAsync("新资产");
        await Assets.UpdateAsync(updated.Id, new AssetUpdateDto { Name = "旧资产改" });
        await Assets.DeleteAsync(deleted.Id);

        var changes = await Assets.GetAssetChangeDetailsAsync(lastQueryTime);
        Assert.Equal([created.Id], changes.Create.Select(x => x.Id));
        Assert.Equal([updated.Id], changes.Update.Select(x => x.Id));
        // Deleted assets come back as bare ids, not as DTOs.
        Assert.Equal([deleted.Id], changes.Delete);
        Assert.True(changes.QueryTime > lastQueryTime);
        // A query starting just after QueryTime finds no creates, so QueryTime can serve as the
        // next lastQueryTime.
        Assert.Empty((await Assets.GetAssetChangeDetailsAsync(changes.QueryTime.AddMilliseconds(1))).Create);
    }

    [Fact]
    public async Task Per_asset_extend_properties_are_created_updated_and_read_by_asset()
    {
        var a = await CreateAsync("笔记本");
        var b = await CreateAsync("打印机");
        // EntityId ties this property to asset a only. Asset b is checked below to have none.
        var property = await Assets.CreateExtendPropertyAsync(new CreateAssetExtendPropertyDto
        {
            EntityId = a.Id, FieldName = "保修期", DisplayName = "保修期", DataType = "Text", Value = "1年"
        });
        Assert.Equal("1年", (await Assets.GetExtendPropertiesAsync(a.Id)).Items.Single().Value);

        await Assets.UpdateExtendPropertyAsync(property.Id, new UpdateAssetExtendPropertyDto
        {
            EntityId = a.Id, FieldName = "保修期", DisplayName = "保修期", DataType = "Text", Value = "3年"
        });
        Assert.Equal("3年", (await Assets.GetExtendPropertiesAsync(a.Id)).Items.Single().Value);
        // The per-asset value also shows up in the asset's ExtraProperties returned by GetAsync.
        Assert.Equal("3年", Extra(await Assets.GetAsync(a.Id), "保修期"));
        Assert.Empty((await Assets.GetExtendPropertiesAsync(b.Id)).Items);
    }

    [Fact]
    public async Task UpdateCodes_gives_every_asset_without_code_a_fresh_one()
    {
        var a = await CreateAsync("笔记本");
        var repository = Get<IAssetRepository>();
        // Inserted through the repository, without the app service, so these assets get no Code.
        var old1 = await repository.InsertAsync(new Asset(Guid.NewGuid()) { Name = "旧资产1" });
        var old2 = await repository.InsertAsync(new Asset(Guid.NewGuid()) { Name = "旧资产2" });

        await Assets.UpdateCodesAsync();

        // The asset that already had a code keeps 000001. The two backfilled assets take the next
        // codes in no fixed order, hence the Order() call.
        Assert.Equal("000001", (await Assets.GetAsync(a.Id)).Code);
        Assert.Equal(["000002", "000003"], (await Assets.GetByIdsAsync([old1.Id, old2.Id])).Select(x => x.Code).Order());
    }

    [Fact]
    public async Task Images_are_uploaded_listed_removed_and_synced()
    {
        var a = await CreateAsync("笔记本");
        async Task<IEnumerable<string>> TokensAsync() => (await Assets.GetImagesAsync(a.Id)).Items.Select(x => x.FileToken).Order();
        AttachmentDto Image(string token) => new() { FileToken = token, FileName = token + ".png", FileType = "image/png" };

        Assert.Empty(await TokensAsync());
        await Assets.UploadImageAsync(new AddAssetImageDto { AssetId = a.Id, Attachment = Image("t1") });
        await Assets.UploadImageAsync(new AddAssetImageDto { AssetId = a.Id, Attachment = Image("t2") });
        Assert.Equal(["t1", "t2"], await TokensAsync());

        await Assets.RemoveImageAsync(new RemoveAssetImageDto { AssetId = a.Id, FileToken = "t1" });
        Assert.Equal(["t2"], await TokensAsync());

        // Sync replaces the whole image set. The attachment repository check below shows that the
        // removed images' attachments are gone too.
        await Assets.SyncImagesAsync(new AddAssetImagesDto { AssetId = a.Id, Attachments = [Image("t3"), Image("t4")] });
        Assert.Equal(["t3", "t4"], await TokensAsync());
        Assert.Equal(["t3", "t4"], (await Get<IRepository<Attachment, Guid>>().GetListAsync()).Select(x => x.FileToken).Order());
    }

    [Fact]
    public async Task Positions_coordinates_linked_assets_and_product_id()
    {
        // Enabling these fields lets UpdateCoordinateAsync store the coordinates as extra property
        // values.
        await EnableFieldsAsync("Latitude", "Longitude");
        var a = await CreateAsync("笔记本", "ZC-1");
        var b = await CreateAsync("打印机", set: x => x.Status = AssetStatus.InStore);
        var c = await CreateAsync("扫描仪");
        Guid p1 = Guid.NewGuid(), p2 = Guid.NewGuid();

        // p1 is listed twice, yet removing it once leaves only p2.
        await Assets.AddLinkedPositionsAsync(new AssetLinkedPositionsDto { AssetId = a.Id, AssetLinkedPositionIds = [p1, p2, p1] });
        await Assets.RemoveLinkedPositionsAsync(new AssetLinkedPositionsDto { AssetId = a.Id, AssetLinkedPositionIds = [p1] });
        Assert.Equal([p2], (await Assets.GetAsync(a.Id)).LinkedPositions);

        // The asset is found by AssetCode here and by AssetId in the next call.
        Assert.Equal(a.Id, (await Assets.UpdateCoordinateAsync(new CoordinateDto { AssetCode = "ZC-1", Latitude = "31.23", Longitude = "121.47" })).Id);
        await Assets.UpdateCoordinateAsync(new CoordinateDto { AssetId = b.Id, Latitude = "39.90", Longitude = "116.40" });
        var dtoA = await Assets.GetAsync(a.Id);
        var dtoB = await Assets.GetAsync(b.Id);
        Assert.Equal(("31.23", "121.47"), (Extra(dtoA, "Latitude"), Extra(dtoA, "Longitude")));
        Assert.Equal(("39.90", "116.40"), (Extra(dtoB, "Latitude"), Extra(dtoB, "Longitude")));

        await Assets.AddLinkAssetAsync([new LinkAssetDto { MainAssetId = a.Id, ToAssetId = b.Id }, new LinkAssetDto { MainAssetId = a.Id, ToAssetId = c.Id }]);
        // Adding an existing link again still leaves two links.
        await Assets.AddLinkAssetAsync([new LinkAssetDto { MainAssetId = a.Id, ToAssetId = b.Id }]);
        Assert.Equal(2, (await Assets.GetLinkAssetAsync(a.Id)).Items.Count);
        await Assets.RemoveLinkAssetAsync([new LinkAssetDto { MainAssetId = a.Id, ToAssetId = b.Id }]);
        Assert.Equal([c.Id], (await Assets.GetLinkAssetAsync(a.Id)).Items.Select(x => x.Id));

        var repository = Get<IAssetRepository>();
        var stored = await repository.GetAsync(c.Id);
        // Set directly on the entity so that the product id call below is refused.
        stored.IsInStore = true;
        await repository.UpdateAsync(stored);
        Assert.Equal($"资产扫描仪-Id[{c.Id}]已入库，无法指定！",
            await ErrorAsync(() => Assets.UpdateProductIdAsync(new UpdateProductIdDto { AssetIds = [c.Id], ProductId = "P-1" })));
        await Assets.UpdateProductIdAsync(new UpdateProductIdDto { AssetIds = [b.Id], ProductId = "P-1" });
        var product = await Assets.GetAsync(b.Id);
        // Setting a product id leaves IsInStore false and the status InUse, even though the asset
        // was created InStore.
        Assert.Equal(("P-1", false, AssetStatus.InUse), (product.ProductId, product.IsInStore, product.Status));
    }
}
