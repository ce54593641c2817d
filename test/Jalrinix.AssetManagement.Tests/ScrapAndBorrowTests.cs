/*
 * Tests the scrap-order workflow and the borrow and return services, using assets created fresh in
 * each test. A scrap order has to pass its audit before it can scrap its own assets. Borrowing
 * moves in-use assets to Borrowed and opens one borrow-return record per asset. Returning moves
 * the asset back to in use and closes the open record with the return record's id. The last test
 * checks the queries built on those records. These are filtering, paging, the last record per
 * asset, token-checked listings, and the borrowed or returned state by business, workflow order or
 * asset.
 */
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.AssetManagement.AssetScraps;
using Jalrinix.AssetManagement.AssetScraps.Dtos;
using Jalrinix.AssetManagement.BorrowAndReturns;
using Jalrinix.AssetManagement.BorrowAndReturns.Dtos;
using Volo.Abp;

namespace Jalrinix.AssetManagement.Tests;

public class ScrapAndBorrowTests : AssetManagementTestBase
{
    /// <summary>
    /// These fixed ids are passed as user and organization-unit ids. The list filters in the tests
    /// match on them.
    /// </summary>
    private static readonly Guid ZhangSan = Guid.Parse("3a0f0000-0000-0000-0000-000000000002");
    private static readonly Guid Admin = Guid.Parse("3a0f0000-0000-0000-0000-000000000001");
    private static readonly Guid Headquarters = Guid.Parse("3a0f0000-0000-0000-0000-000000000101");
    private static readonly Guid DeviceDept = Guid.Parse("3a0f0000-0000-0000-0000-000000000102");
    private static readonly DateTime Day1 = new(2025, 3, 1, 9, 0, 0), Day2 = new(2025, 3, 2, 9, 0, 0);

    private IBorrowRecordAppService Borrows => Get<IBorrowRecordAppService>();
    private IReturnRecordAppService Returns => Get<IReturnRecordAppService>();

    /// <summary>
    /// Each asset's device code is "D-" followed by its name, which the token-checked listings
    /// show. The default status is `InUse`, the only status the tests show being accepted for
    /// borrowing.
    /// </summary>
    private async Task<Guid> AssetAsync(string name, AssetStatus status = AssetStatus.InUse)
        => (await Get<IAssetAppService>().CreateAsync(new AssetCreateDto { Name = name, DeviceCode = "D-" + name, Status = status })).Id;

    private async Task<AssetStatus> StatusAsync(Guid id) => (await Get<IAssetRepository>().GetAsync(id)).Status;

    /// <summary>
    /// Each borrow gets a new `OrderId`, so checks by workflow can tell orders apart. The assets go
    /// in as a list.
    /// </summary>
    private Task<BorrowRecordDto> BorrowAsync(string code, Guid? user, Guid? unit, DateTime? time, params Guid[] assets)
        => Borrows.CreateAsync(new CreateUpdateBorrowRecordDto
        {
            UserId = user, OrganizationUnitId = unit, BorrowTime = time, OrderId = Guid.NewGuid(), OrderCode = code, AssetIds = assets.ToList()
        });

    private Task<ReturnRecordDto> ReturnAsync(string code, Guid? user, Guid? unit, DateTime? time, params Guid[] assets)
        => Returns.CreateAsync(new CreateUpdateReturnRecordDto
        {
            UserId = user, OrganizationUnitId = unit, ReturnTime = time, OrderId = Guid.NewGuid(), OrderCode = code, AssetIds = assets.ToList()
        });

    /// <summary>
    /// Returns the message of the `UserFriendlyException` that the action must throw. The test
    /// fails if the action throws nothing or throws another type.
    /// </summary>
    private static async Task<string> RefusedAsync(Func<Task> action) => (await Assert.ThrowsAsync<UserFriendlyException>(action)).Message;

    [Fact]
    public async Task Scrap_order_is_audited_then_scraps_its_assets()
    {
        var scraps = Get<IAssetScrapAppService>();
        var (pump, fan, other) = (await AssetAsync("水泵"), await AssetAsync("风机"), await AssetAsync("电机"));
        var order = await scraps.CreateAsync(new CreateUpdateAssetScrapDto { Name = "2025年报废单", AssetIds = [pump, fan] });
        await scraps.CreateAsync(new CreateUpdateAssetScrapDto { Name = "备用单" });

        // A new order starts in `Auditing`. The filter matches "2025" inside the order name, so
        // the second, empty order is listed only when there is no filter.
        var listed = await scraps.GetListAsync(new GetListAssetScrapRequestDto { Filter = "2025", Status = AssetScrapStatus.Auditing });
        Assert.Equal(order.Id, Assert.Single(listed.Items).Id);
        Assert.Equal(2, (await scraps.GetListAsync(new GetListAssetScrapRequestDto())).TotalCount);
        Assert.Empty((await scraps.GetListAsync(new GetListAssetScrapRequestDto { Status = AssetScrapStatus.Audited })).Items);

        var scrap = new ScrapAssetsInput { AssetScrapId = order.Id, AssetIds = [pump, fan] };
        // Scrapping is refused while the order is not yet audited.
        Assert.Equal("请审核通过后再报废！", await RefusedAsync(() => scraps.ScarpAsync(scrap)));
        // The assertions trace the audit results: 3 gives `Rejected`, 1 gives `Auditing` again,
        // and 2 gives `Audited`. Scrapping is still refused after the rejection.
        await scraps.AuditAsync(new AuditDto { BusinessId = order.Id, Result = 3 });
        Assert.Equal(AssetScrapStatus.Rejected, (await scraps.GetAsync(order.Id)).Status);
        Assert.Equal("请审核通过后再报废！", await RefusedAsync(() => scraps.ScarpAsync(scrap)));
        await scraps.AuditAsync(new AuditDto { BusinessId = order.Id, Result = 1 });
        Assert.Equal(AssetScrapStatus.Auditing, (await scraps.GetAsync(order.Id)).Status);
        await scraps.AuditAsync(new AuditDto { BusinessId = order.Id, Result = 2 });
        Assert.Equal(order.Id, Assert.Single((await scraps.GetListAsync(new GetListAssetScrapRequestDto { Status = AssetScrapStatus.Audited })).Items).Id);

        // An asset outside the order is refused with a message naming both the asset id and the
        // order name.
        Assert.Equal($"资产{other}不在报废单2025年报废单中",
            await RefusedAsync(() => scraps.ScarpAsync(new ScrapAssetsInput { AssetScrapId = order.Id, AssetIds = [other] })));
        // The time is taken before scrapping so that the change-details query returns just the
        // assets this call updated.
        var since = DateTime.Now;
        await scraps.ScarpAsync(scrap);
        var update = (await Get<IAssetAppService>().GetAssetChangeDetailsAsync(since)).Update;
        Assert.Equal(new[] { fan, pump }.Order(), update.Select(x => x.Id).Order());
        Assert.All(update, x => Assert.Equal(AssetStatus.Scrapped, x.Status));
        Assert.Equal(AssetStatus.Scrapped, await StatusAsync(pump));
        Assert.Equal(AssetStatus.Scrapped, await StatusAsync(fan));
        Assert.Equal(AssetStatus.InUse, await StatusAsync(other));
        // Scrapping sets each asset's status and `AssetScrapId`. The third asset, which is not in
        // the order, stays `InUse`.
        Assert.Equal(order.Id, (await Get<IAssetRepository>().GetAsync(pump)).AssetScrapId);

        // Once an asset is scrapped, any new scrap order that lists it is refused.
        Assert.Equal($"资产{pump}已报废",
            await RefusedAsync(() => scraps.CreateAsync(new CreateUpdateAssetScrapDto { Name = "再次报废", AssetIds = [pump] })));
    }

    [Fact]
    public async Task Borrow_marks_assets_in_use_borrowed_and_refuses_the_others()
    {
        var (pump, fan, crane, stored) = (await AssetAsync("水泵"), await AssetAsync("风机"), await AssetAsync("吊车"), await AssetAsync("库存件", AssetStatus.InStore));
        var first = await BorrowAsync("JY-001", ZhangSan, DeviceDept, Day1, pump, fan);
        var second = await BorrowAsync("JY-002", Admin, Headquarters, Day2, crane);

        Assert.Equal(AssetStatus.Borrowed, await StatusAsync(pump));
        Assert.Equal(AssetStatus.Borrowed, await StatusAsync(fan));
        var records = await Get<IAssetBorrowReturnRecordRepository>().GetListAsync(x => x.BorrowRecordId == first.Id);
        // Borrowing creates one borrow-return record per asset, each still open with a null
        // `ReturnRecordId`. Both sides are ordered before comparing, so the order of the records
        // does not matter.
        Assert.Equal(new[] { pump, fan }.OrderBy(x => x), records.Select(x => x.AssetId).OrderBy(x => x));
        Assert.All(records, x => Assert.Null(x.ReturnRecordId));
        Assert.Equal("JY-001", (await Borrows.GetAsync(first.Id)).OrderCode);

        async Task<Guid> OnlyAsync(BorrowRecordGetListInput input) => Assert.Single((await Borrows.GetListAsync(input)).Items).Id;
        Assert.Equal(first.Id, await OnlyAsync(new BorrowRecordGetListInput { UserId = ZhangSan }));
        Assert.Equal(second.Id, await OnlyAsync(new BorrowRecordGetListInput { OrganizationUnitId = Headquarters }));
        Assert.Equal(first.Id, await OnlyAsync(new BorrowRecordGetListInput { BorrowTime = Day1 }));
        // The order-code filter matches part of a code: "002" finds "JY-002".
        Assert.Equal(second.Id, await OnlyAsync(new BorrowRecordGetListInput { OrderCode = "002" }));
        Assert.Equal(2, (await Borrows.GetListAsync(new BorrowRecordGetListInput())).TotalCount);

        // A borrowed asset cannot be borrowed again. An `InStore` asset is refused with the same
        // message, and its status does not change.
        Assert.Equal("当前资产未归还或未在用，无法借用！", await RefusedAsync(() => BorrowAsync("JY-003", ZhangSan, DeviceDept, Day2, pump)));
        Assert.Equal("当前资产未归还或未在用，无法借用！", await RefusedAsync(() => BorrowAsync("JY-004", ZhangSan, DeviceDept, Day2, stored)));
        Assert.Equal(AssetStatus.InStore, await StatusAsync(stored));
    }

    [Fact]
    public async Task Return_closes_the_open_record_and_refuses_assets_not_borrowed()
    {
        var (pump, fan, idle) = (await AssetAsync("水泵"), await AssetAsync("风机"), await AssetAsync("闲置"));
        var borrow = await BorrowAsync("JY-001", ZhangSan, DeviceDept, Day1, pump, fan);

        // Returning one asset of a two-asset borrow closes only that asset's record. "pump" goes
        // back to `InUse`, while "fan" stays `Borrowed` with an open record.
        var first = await ReturnAsync("GH-001", ZhangSan, DeviceDept, Day1, pump);
        Assert.Equal(AssetStatus.InUse, await StatusAsync(pump));
        Assert.Equal(AssetStatus.Borrowed, await StatusAsync(fan));
        var records = Get<IAssetBorrowReturnRecordRepository>();
        Assert.Equal(first.Id, (await records.GetAsync(x => x.AssetId == pump)).ReturnRecordId);
        Assert.Null((await records.GetAsync(x => x.AssetId == fan)).ReturnRecordId);
        var second = await ReturnAsync("GH-002", Admin, Headquarters, Day2, fan);
        // A later return with a different order still closes the record that the first borrow
        // opened for "fan".
        Assert.Equal(borrow.Id, (await records.GetAsync(x => x.ReturnRecordId == second.Id)).BorrowRecordId);

        async Task<Guid> OnlyAsync(ReturnRecordGetListInput input) => Assert.Single((await Returns.GetListAsync(input)).Items).Id;
        Assert.Equal(first.Id, await OnlyAsync(new ReturnRecordGetListInput { UserId = ZhangSan }));
        Assert.Equal(second.Id, await OnlyAsync(new ReturnRecordGetListInput { OrganizationUnitId = Headquarters }));
        Assert.Equal(first.Id, await OnlyAsync(new ReturnRecordGetListInput { ReturnTime = Day1 }));
        Assert.Equal(second.Id, await OnlyAsync(new ReturnRecordGetListInput { OrderCode = "002" }));

        // An asset whose record is already closed is refused like one that was never borrowed, and
        // the message names the asset id. The refused asset keeps its status.
        Assert.Equal($"资产{pump}未被借用，无法归还", await RefusedAsync(() => ReturnAsync("GH-003", ZhangSan, DeviceDept, Day2, pump)));
        Assert.Equal($"资产{idle}未被借用，无法归还", await RefusedAsync(() => ReturnAsync("GH-004", ZhangSan, DeviceDept, Day2, idle)));
        Assert.Equal(AssetStatus.InUse, await StatusAsync(idle));
        await BorrowAsync("JY-002", ZhangSan, DeviceDept, Day2, pump); // a returned asset can be borrowed again
    }

    [Fact]
    public async Task Borrow_return_records_are_listed_paged_and_report_state()
    {
        var records = Get<IAssetBorrowReturnRecordAppService>();
        var (pump, fan, crane, idle) = (await AssetAsync("水泵"), await AssetAsync("风机"), await AssetAsync("吊车"), await AssetAsync("闲置"));
        // The expected return time is already past and both assets are borrowed here. After "pump"
        // comes back below, only "fan" is overdue.
        var repair = await Borrows.CreateAsync(new CreateUpdateBorrowRecordDto
        {
            UserId = ZhangSan, BorrowTime = Day1, ExpectedReturnTime = DateTime.Now.AddDays(-1), BusinessType = "维修", BusinessId = "W1",
            OrderId = Guid.NewGuid(), OrderCode = "JY-001", AssetIds = [pump, fan]
        });
        var transfer = await Borrows.CreateAsync(new CreateUpdateBorrowRecordDto
        {
            UserId = Admin, BorrowTime = Day2, ExpectedReturnTime = DateTime.Now.AddDays(7), BusinessType = "调拨", BusinessId = "D1",
            OrderId = Guid.NewGuid(), OrderCode = "JY-002", AssetIds = [crane]
        });
        var back = await ReturnAsync("GH-001", ZhangSan, DeviceDept, Day2, pump);

        async Task<List<Guid>> AssetsAsync(AssetBorrowReturnRecordGetListInput input)
            => (await records.GetListAsync(input)).Items.Select(x => x.AssetId).OrderBy(x => x).ToList();
        // There are three records, one per borrowed asset: two from the first borrow and one from
        // the second.
        Assert.Equal(3, (await records.GetListAsync(new AssetBorrowReturnRecordGetListInput())).TotalCount);
        Assert.Equal([crane], await AssetsAsync(new() { BusinessType = "调拨" }));
        Assert.Equal([crane], await AssetsAsync(new() { BorrowUserId = Admin }));
        Assert.Equal([crane], await AssetsAsync(new() { BorrowBeginTime = Day2 }));
        Assert.Equal(new[] { pump, fan }.OrderBy(x => x), await AssetsAsync(new() { BorrowRecordId = repair.Id }));
        // Only "pump" has a return record. `IsDeferred` picks "fan", which is past its expected
        // time and not returned. "crane" is not yet due, and "pump" was returned in time to count
        // as closed.
        Assert.Equal([pump], await AssetsAsync(new() { IsReturn = true }));
        Assert.Equal([pump], await AssetsAsync(new() { ReturnOrganizationUnitId = DeviceDept, ReturnEndTime = Day2 }));
        Assert.Equal([fan], await AssetsAsync(new() { IsDeferred = true }));
        // Skipping 2 of the 3 records leaves 1 item, while `TotalCount` still reports all 3.
        var page = await records.GetListAsync(new AssetBorrowReturnRecordGetListInput { SkipCount = 2, MaxResultCount = 2 });
        Assert.Equal(3, page.TotalCount);
        Assert.Single(page.Items);

        // The last record joins the borrow and return orders. It has a null return for an asset
        // still out, and is null itself for an asset never borrowed.
        var last = await records.GetLastRecordAsync(pump);
        Assert.Equal(("JY-001", "GH-001"), (last.BorrowRecord!.OrderCode, last.ReturnRecord!.OrderCode));
        Assert.Null((await records.GetLastRecordAsync(crane)).ReturnRecord);
        Assert.Null(await records.GetLastRecordAsync(idle));

        // Both a null and a wrong token are refused with the same message. `GetBorrowingAsync`
        // also refuses a wrong token.
        foreach (var token in new[] { null, "wrong" })
            Assert.Equal("请输入正确的token", await RefusedAsync(() => records.GetBorrowReturnRecordsAsync(new GetBorrowReturnRecordsInput { Token = token! })));
        await RefusedAsync(() => records.GetBorrowingAsync(new GetBorrowReturnRecordsInput { Token = "wrong" }));
        var infos = (await records.GetBorrowReturnRecordsAsync(new GetBorrowReturnRecordsInput { Token = "<access-token>" })).Items;
        Assert.Equal(3, infos.Count);
        Assert.True(infos.Single(x => x.AssetId == pump).IsReturned);
        Assert.Equal(("风机", "D-风机", false), infos.Where(x => x.AssetId == fan).Select(x => (x.AssetName, x.DeviceCode, x.IsReturned)).Single());
        // A start date of tomorrow matches no record.
        Assert.Empty((await records.GetBorrowReturnRecordsAsync(new GetBorrowReturnRecordsInput { Token = "<access-token>", StartDate = DateTime.Now.AddDays(1) })).Items);
        var borrowing = (await records.GetBorrowingAsync(new GetBorrowReturnRecordsInput { Token = "<access-token>" })).Items;
        // Only assets still out are listed, with the device code as `Name` and the asset name as
        // `Value`.
        Assert.Equal(["D-吊车:吊车", "D-风机:风机"], borrowing.Select(x => $"{x.Name}:{x.Value}").Order().ToList());

        async Task<(bool, bool)> StateAsync(Task<BorrowReturnStateBaseDto> task) { var s = await task; return (s.IsBorrow, s.IsReturn); }
        // Business "W1" covers both "pump" and "fan". It counts as borrowed but not returned while
        // "fan" is still out, so `IsReturn` needs every record closed. Unknown keys give (false,
        // false).
        Assert.Equal((true, false), await StateAsync(records.CheckStateByBusinessAsync("维修", "W1")));
        Assert.Equal((false, false), await StateAsync(records.CheckStateByBusinessAsync("维修", "W9")));
        Assert.Equal((true, false), await StateAsync(records.CheckStateByWorkFlowAsync(transfer.OrderId)));
        Assert.Equal((false, false), await StateAsync(records.CheckStateByWorkFlowAsync(Guid.NewGuid())));
        Assert.Equal((true, true), await StateAsync(records.CheckStateByAssetAsync(pump)));
        Assert.Equal((true, false), await StateAsync(records.CheckStateByAssetAsync(fan)));
        Assert.Equal((false, false), await StateAsync(records.CheckStateByAssetAsync(idle)));

        // Returning "fan" closes the last open record of that order. The business check and the
        // workflow check by `OrderId` then both report (true, true).
        await ReturnAsync("GH-002", ZhangSan, DeviceDept, Day2, fan);
        Assert.Equal((true, true), await StateAsync(records.CheckStateByBusinessAsync("维修", "W1")));
        Assert.Equal((true, true), await StateAsync(records.CheckStateByWorkFlowAsync(repair.OrderId)));
    }
}
