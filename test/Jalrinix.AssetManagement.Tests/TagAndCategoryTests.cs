/*
 * Runs the tag, asset-category and QR-code-template application services end to end through the
 * test base. Each test creates or seeds its own data through the services, and later steps read
 * back what earlier steps wrote, so the steps within a test must run in order. The tag test links
 * tags to an asset to check usage counts and the delete guard. The category test checks tree
 * reads, dotted hierarchical codes, moves and repeated seeding, and the template test checks name
 * uniqueness within a category and list filters.
 */
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.AssetManagement.QRCodes;
using Jalrinix.AssetManagement.QRCodes.Dtos;
using Jalrinix.AssetManagement.Tags;
using Jalrinix.AssetManagement.Tags.Dtos;
using Volo.Abp;
using Volo.Abp.Data;

namespace Jalrinix.AssetManagement.Tests;

public class TagAndCategoryTests : AssetManagementTestBase
{
    [Fact]
    public async Task Tags_crud_filter_and_delete_refused_while_used()
    {
        var tags = Get<ITagAppService>();
        // The first tag is kept for rename and delete, and the second only adds a row to the
        // counts.
        var tag = await tags.CreateAsync(new TagCreateDto { Name = "进口" });
        await tags.CreateAsync(new TagCreateDto { Name = "国产" });
        tag = await tags.UpdateAsync(tag.Id, new TagUpdateDto { Name = "进口设备" });
        Assert.Equal("进口设备", (await tags.GetAsync(tag.Id)).Name);
        // The filter text is a leading part of the renamed tag and is absent from the other name,
        // so exactly one item matches.
        var list = await tags.GetListAsync(new GetTagRequestDto { Filter = "进口" });
        Assert.Equal("进口设备", Assert.Single(list.Items).Name);
        // The rename did not add a row, so the unfiltered total is still the two created tags.
        Assert.Equal(2, (await tags.GetListAsync(new GetTagRequestDto())).TotalCount);

        var manager = Get<ITagManager>();
        // A padded name resolves to the existing tag, so the lookup ignores surrounding spaces
        // instead of creating a duplicate.
        Assert.Equal(tag.Id, (await manager.GetOrCreateAsync(" 进口设备 ")).Id);
        var created = await manager.GetOrCreateAsync("关键");
        // Three means two tags from the service plus the one the manager just created.
        Assert.Equal(3, (await tags.GetListAsync(new GetTagRequestDto())).TotalCount);

        var assets = Get<IAssetAppService>();
        // Tags are passed by name, and each named tag's usage count rises to 1.
        var asset = await assets.CreateAsync(new AssetCreateDto { Name = "车床", Tags = ["进口设备", "关键"] });
        Assert.Equal(1, (await tags.GetAsync(tag.Id)).UsageCount);
        Assert.Equal(1, (await tags.GetAsync(created.Id)).UsageCount);
        // Deletion is refused while the usage count is above zero, and the exact message is
        // asserted.
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => tags.DeleteAsync(tag.Id));
        Assert.Equal("标签“进口设备”已被使用，不能删除！", ex.Message);

        // Removing the asset releases both tags, so the delete now succeeds and two tags remain.
        await assets.DeleteAsync(asset.Id);
        Assert.Equal(0, (await tags.GetAsync(tag.Id)).UsageCount);
        await tags.DeleteAsync(tag.Id);
        Assert.Equal(2, (await tags.GetListAsync(new GetTagRequestDto())).TotalCount);
    }

    [Fact]
    public async Task Categories_seeded_from_workbook_tree_queries_and_domain_codes()
    {
        // Categories exist only after seeding, so every read below depends on this call.
        await Get<IDataSeeder>().SeedAsync();
        var categories = Get<IAssetCategoryAppService>();
        var roots = (await categories.GetListAllAsync(new GetAllAssetCategoriesRequestDto())).Items;
        Assert.Equal(["01", "02", "03"], roots.Select(x => x.CategoryCode).Order());
        var general = roots.Single(x => x.CategoryCode == "01");
        // The tuple compares five fields at once, and the root's code is its first five-digit
        // segment.
        Assert.Equal(("通用设备", "台", "00001", 1, 2), (general.DisplayName, general.Unit, general.Code, general.Level, general.ChildrenCount));
        var children = (await categories.GetListAllAsync(new GetAllAssetCategoriesRequestDto { ParentId = general.Id, Recursive = true })).Items;
        // Ordering by code gives a stable comparison whatever order the query returns.
        Assert.Equal(["计算机设备", "办公设备"], children.OrderBy(x => x.Code).Select(x => x.DisplayName));
        Assert.All(children, x => Assert.Equal(2, x.Level));

        // This is the first child of its parent, so its code appends ".00001" and its level is one
        // deeper.
        var child = await categories.CreateAsync(new AssetCategoryCreateDto { ParentId = children[0].Id, CategoryCode = "010101", DisplayName = "服务器" });
        Assert.Equal((children[0].Code + ".00001", 3), (child.Code, child.Level));
        Assert.Equal(1, (await categories.GetAsync(children[0].Id)).ChildrenCount);
        var tree = (await categories.GetListAllAsync(new GetAllAssetCategoriesRequestDto { Recursive = true })).Items;
        Assert.Equal("服务器", tree.Single(x => x.Id == general.Id).Children.Single(x => x.Id == children[0].Id).Children.Single().DisplayName);
        // A CurrentId query returns the chain from the node up to its root in that order.
        var path = (await categories.GetListAllAsync(new GetAllAssetCategoriesRequestDto { CurrentId = child.Id })).Items;
        Assert.Equal([child.Id, children[0].Id, general.Id], path.Select(x => x.Id));
        // A read without details carries no children left by a detailed read.
        Assert.All((await categories.GetListAllAsync(new GetAllAssetCategoriesRequestDto { ParentId = general.Id })).Items, x => Assert.Empty(x.Children));

        // Moved under another root: code and level follow the new parent, both parents' counts change.
        var special = roots.Single(x => x.CategoryCode == "02");
        var moved = await categories.UpdateAsync(children[0].Id, new AssetCategoryUpdateDto { ParentId = special.Id, CategoryCode = "0201", DisplayName = "计算机" });
        Assert.Equal((special.Code + ".00001", 2), (moved.Code, moved.Level));
        Assert.Equal(special.Code + ".00001.00001", (await categories.GetAsync(child.Id)).Code);
        Assert.Equal(1, (await categories.GetAsync(general.Id)).ChildrenCount);
        Assert.Equal(1, (await categories.GetAsync(special.Id)).ChildrenCount);

        await categories.DeleteAsync(child.Id);
        Assert.Equal(0, (await categories.GetAsync(moved.Id)).ChildrenCount);
        // Five is the three seeded roots plus the two remaining second-level nodes, since the
        // added child (6 in all) was deleted.
        Assert.Equal(5, (await categories.GetListAsync(new GetAssetCategoryRequestDto())).TotalCount);

        // Moved under its own child: the call ends, the old descendants are recoded once.
        await categories.UpdateAsync(special.Id, new AssetCategoryUpdateDto { ParentId = moved.Id, CategoryCode = "02", DisplayName = "专用设备" });
        // moved.Code still holds S.00001, the value from before this update, where S is special's
        // code. Special becomes S.00001.00001, and its former child ends at S.00001.00001.00001,
        // level 4.
        Assert.Equal(moved.Code + ".00001", (await categories.GetAsync(special.Id)).Code);
        var recoded = await categories.GetAsync(moved.Id);
        Assert.Equal((moved.Code + ".00001.00001", 4), (recoded.Code, recoded.Level));

        // Seeding again leaves the categories as they are.
        await Get<IDataSeeder>().SeedAsync();
        // The second seed adds nothing, and the total stays at 5.
        Assert.Equal(5, (await categories.GetListAsync(new GetAssetCategoryRequestDto())).TotalCount);
    }

    [Fact]
    public async Task QRCode_templates_crud_filter_and_name_unique_per_category()
    {
        var templates = Get<IQRCodeTemplateAppService>();
        var small = await templates.CreateAsync(new CreateUpdateQRCodeTemplateDto { Name = "小标签", Description = "40x30", Category = "资产" });
        await templates.CreateAsync(new CreateUpdateQRCodeTemplateDto { Name = "大标签", Category = "资产" });
        // The same name is accepted because the category differs.
        await templates.CreateAsync(new CreateUpdateQRCodeTemplateDto { Name = "小标签", Description = "备件用", Category = "备件" });
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => templates.CreateAsync(new CreateUpdateQRCodeTemplateDto { Name = "小标签", Category = "资产" }));
        Assert.Equal("相同的类别下名称要保持唯一！", ex.Message);

        // Saving a template with its own unchanged name and category is not treated as a
        // duplicate.
        small = await templates.UpdateAsync(small.Id, new CreateUpdateQRCodeTemplateDto { Name = "小标签", Description = "50x30", Category = "资产" });
        Assert.Equal("50x30", (await templates.GetAsync(small.Id)).Description);
        // The helper joins name and category and sorts them, so the assertions do not depend on
        // server order.
        async Task<string[]> ListAsync(string? filter, string? category) => (await templates.GetListAsync(new QRCodeTemplateGetListInput { Filter = filter, Category = category }))
            .Items.Select(x => x.Name + x.Category).Order().ToArray();
        Assert.Equal(["大标签资产", "小标签备件", "小标签资产"], await ListAsync(null, null));
        Assert.Equal(["大标签资产", "小标签资产"], await ListAsync(null, "资产"));
        // No name contains "50x", so the match comes from the updated description.
        Assert.Equal(["小标签资产"], await ListAsync("50x", null));
        // Filter and category combine, and the name prefix matches both small templates before the
        // category leaves one.
        Assert.Equal(["小标签备件"], await ListAsync("小", "备件"));

        await templates.DeleteAsync(small.Id);
        Assert.Equal(["大标签资产", "小标签备件"], await ListAsync(null, null));
    }
}
