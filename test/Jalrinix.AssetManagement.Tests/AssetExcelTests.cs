/*
 * Tests the asset Excel template, export and Base64 import of IAssetAppService. SeedAsync creates
 * the data that template lookup sheets and import rows refer to: users, organization units,
 * position and brand base data, three enabled extra properties and one adscription. Workbook
 * builds an in-memory sheet in the layout the import reads, and Row reads cells back for
 * assertions. The import test works inside its own tenant and ends by enqueueing an import job
 * from the host context. That shows the job writes into the tenant named in its args. All tests of
 * the class share a non-parallel collection because one of them swaps the process working
 * directory.
 */
using DataPipeline.OrganizationUnits;
using DataPipeline.Users;
using Jalrinix.AbpExtensions.EpPlusExtensions;
using Jalrinix.AssetManagement.AssetAdscriptions;
using Jalrinix.AssetManagement.AssetAdscriptions.Dtos;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.Assets.Dtos;
using Jalrinix.Basals.BaseDatas;
using OfficeOpenXml;
using Volo.Abp;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using ExtraPropertyAppService = Jalrinix.AssetManagement.AssetExtraProperties.IAssetExtendPropertyAppService;

namespace Jalrinix.AssetManagement.Tests;

// The export reads the template from the working directory, which one test changes: run alone.
[CollectionDefinition(nameof(AssetExcelTests), DisableParallelization = true)]
public class AssetExcelCollection;

[Collection(nameof(AssetExcelTests))]
public class AssetExcelTests : AssetManagementTestBase
{
    /// <summary>
    /// Static readonly, so SeedAsync and the assertions in every test of the class use the same
    /// ids.
    /// </summary>
    private static readonly Guid ZhangSan = Guid.NewGuid(), LiSi = Guid.NewGuid(), Hq = Guid.NewGuid(), Dept = Guid.NewGuid(),
        Building = Guid.NewGuid(), Room = Guid.NewGuid(), Huawei = Guid.NewGuid();

    /// <summary>
    /// Resolved on each access from the application of the current test instance.
    /// </summary>
    private IAssetAppService Assets => Get<IAssetAppService>();

    private async Task SeedAsync()
    {
        // Passes the current tenant id, so a call inside a Change(tenantId) scope seeds that
        // tenant rather than the host.
        await Get<IDataSeeder>().SeedAsync(Get<ICurrentTenant>().Id); // link source Jalrinix.DeviceManagement, categories (0101 计算机设备 …)
        var users = Get<IRepository<User, Guid>>();
        await users.InsertAsync(new User(ZhangSan, "zhangsan", "三", "张"));
        await users.InsertAsync(new User(LiSi, "lisi", "李四"));
        // This user and the next one share a display name, which the import test relies on to get
        // the error that a repeated name needs a user name instead.
        await users.InsertAsync(new User(Guid.NewGuid(), "wangwu1", "王五"));
        await users.InsertAsync(new User(Guid.NewGuid(), "wangwu2", "王五"));
        var units = Get<IRepository<OrganizationUnit, Guid>>();
        // Dept is a child of Hq with code "01.01". Import rows name departments by this code, and
        // the department sheet lists name, code and parent name.
        await units.InsertAsync(new OrganizationUnit(Hq, "01", "总部"));
        await units.InsertAsync(new OrganizationUnit(Dept, "01.01", "设备部", Hq));
        var baseData = Get<IRepository<BaseData, Guid>>();
        await baseData.InsertAsync(new BaseData(Building, "positions", "01", "一号楼", "一号楼"));
        // Room is a child of Building. Its path "一号楼/101室" is what import rows give as
        // PlaceOfStorage and what the export writes back.
        await baseData.InsertAsync(new BaseData(Room, "positions", "0101", "101室", "一号楼/101室", Building));
        await baseData.InsertAsync(new BaseData(Huawei, "brands", "HW", "华为", "华为"));
        var properties = Get<ExtraPropertyAppService>();
        var sort = 0;
        // Each tuple holds a field name, a data type and, for BaseData only, the base-data
        // category. "brands" matches the category of the Huawei record. Sort takes 0, 1 and 2 in
        // this order, and the template test expects the columns Keeper, KeepDept, Brand in that
        // sequence.
        foreach (var (field, type, typeId) in new[] { ("Keeper", "User", null), ("KeepDept", "Department", null), ("Brand", "BaseData", "brands") })
        {
            var property = await properties.CreateExtendPropertyAsync(new CreateAssetExtendPropertyDto
                { FieldName = field, DisplayName = field + "名", DataType = type, DataTypeId = typeId, Sort = sort++ });
            // Each property is enabled right after it is created. The template and import
            // assertions expect all three as columns.
            await properties.EnableAsync(property.Id);
        }
        // The key "IT" is what rows put in AssetAdscriptionKeys. The export turns it back into the
        // name "信息资产".
        await Get<IAssetAdscriptionAppService>().CreateAsync(new AssetAdscriptionCreateDto { Name = "信息资产", Key = "IT" });
    }

    /// <summary>
    /// Returns the displayed Text of the given 1-based columns in one row. For example, Row(sheet,
    /// 4, 2, 3) gives the texts of B4 and C4.
    /// </summary>
    private static string[] Row(ExcelWorksheet sheet, int row, params int[] cols) => cols.Select(c => sheet.Cells[row, c].Text).ToArray();

    // Row 3 holds the property names, data from row 4; cells of a line are separated by '|'.
    private static Base64Dto Workbook(string header, params string[] rows)
    {
        using var package = new ExcelPackage();
        var sheet = package.Workbook.Worksheets.Add("资产数据");
        var lines = rows.Prepend(header).ToList();
        for (var r = 0; r < lines.Count; r++)
        {
            // Split keeps empty pieces. So "|B1" leaves column 1 empty and puts B1 in column 2.
            var cells = lines[r].Split('|');
            for (var c = 0; c < cells.Length; c++)
            {
                // r + 3 puts the header in row 3 and the first data line in row 4. c + 1 is needed
                // because EPPlus columns start at 1. Empty pieces leave the cell unset so it reads
                // as blank.
                if (cells[c] != "") sheet.Cells[r + 3, c + 1].Value = cells[c];
            }
        }
        // The bytes are wrapped as Base64 because ImportWithBase64Async takes the file in that
        // form.
        return new Base64Dto { FileName = "assets.xlsx", Base64 = Convert.ToBase64String(package.GetAsByteArray()) };
    }

    [Fact]
    public async Task Import_template_gets_extra_property_columns_and_lookup_sheets()
    {
        await SeedAsync();
        var root = AppContext.BaseDirectory;

        // The application base directory is passed as the root that holds the template.
        var file = await Assets.GetAssetImportTemplateAsync(root);

        // The filled template is expected to be written into a "temp" folder under the given root.
        Assert.Equal(Path.Combine(root, "temp"), Path.GetDirectoryName(file.FilePath));
        using var package = new ExcelPackage(new FileInfo(file.FilePath));
        var sheets = package.Workbook.Worksheets;
        // The fixed fields Name and OperatorUser sit in columns 3 and 25. The enabled extra
        // properties follow from column 26 in Sort order.
        Assert.Equal(["Name", "OperatorUser", "Keeper", "KeepDept", "Brand"], Row(sheets[0], 3, 3, 25, 26, 27, 28));
        // Row 2 holds the display names, built in SeedAsync as field name plus "名".
        Assert.Equal(["Keeper名", "KeepDept名", "Brand名"], Row(sheets[0], 2, 26, 27, 28));
        // Row 4 of the position sheet is the seeded room: code, name and full path.
        Assert.Equal(["0101", "101室", "一号楼/101室"], Row(sheets["位置数据"], 4, 2, 3, 4));
        Assert.Equal(["设备部", "01.01", "总部"], Row(sheets["部门数据"], 4, 2, 3, 4));
        Assert.Equal(["信息资产", "IT"], Row(sheets["资产类型"], 3, 2, 3));

        // With a new empty directory as root, the method returns null instead of throwing.
        Assert.Null(await Assets.GetAssetImportTemplateAsync(Directory.CreateTempSubdirectory().FullName));
    }

    [Fact]
    public async Task Export_writes_the_selected_assets_from_row_4_with_names()
    {
        await SeedAsync();
        // One asset with every lookup field set and one bare asset. The filter below selects only
        // the first one.
        await Assets.CreateAsync(new AssetCreateDto
        {
            Name = "服务器", AssetCode = "A1", AssetAdscriptionKeys = "IT", UsageOrganizationUnitId = Dept, ManageOrganizationUnitId = Hq,
            PlaceOfStorage = Room.ToString(), UsageUser = ZhangSan.ToString(), EnableDate = new DateTime(2024, 5, 1),
            ExtraProperties = [new() { FieldName = "Keeper", Value = LiSi.ToString() }, new() { FieldName = "KeepDept", Value = Dept.ToString() },
                new() { FieldName = "Brand", Value = Huawei.ToString() }]
        });
        await Assets.CreateAsync(new AssetCreateDto { Name = "打印机", AssetCode = "A2" });

        var file = await Assets.ExportExcelAssetDataAsync(new GetListAllAssetRequestDto { Filter = "服务器" });

        using var package = new ExcelPackage(new FileInfo(file.FilePath));
        var sheet = package.Workbook.Worksheets[0];
        // Ids stored on the asset come out as names. The unit ids become department names, the
        // room id becomes its path and the user id becomes the user's name. The enable date is
        // written as yyyy-MM-dd.
        Assert.Equal(["A1", "服务器", "信息资产", "2024-05-01", "设备部", "总部", "一号楼/101室", "张三"], Row(sheet, 4, 2, 3, 8, 15, 17, 18, 20, 21));
        // Row 3 of column 26 holds the field name, and the extra property values are resolved to
        // names the same way as the fixed fields.
        Assert.Equal(["Keeper", "李四", "设备部", "华为"], [sheet.Cells[3, 26].Text, .. Row(sheet, 4, 26, 27, 28)]);
        // Row 5 is empty, so the filter limited the export to one asset.
        Assert.Equal("", sheet.Cells[5, 3].Text);
        Assert.NotNull(package.Workbook.Worksheets["位置数据"]);

        // An export whose query matches nothing throws a user-facing error instead of writing an
        // empty file.
        var error = await Assert.ThrowsAsync<UserFriendlyException>(() => Assets.ExportExcelAssetDataAsync(new() { Filter = "无此资产" }));
        Assert.Equal("当前查询无数据！", error.Message);
        var directory = Environment.CurrentDirectory;
        // Moves the process into an empty directory, so the export finds no template. This is the
        // reason the collection must not run in parallel.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            error = await Assert.ThrowsAsync<UserFriendlyException>(() => Assets.ExportExcelAssetDataAsync(new()));
            Assert.Equal("资产数据导入模板不存在！", error.Message);
            Directory.CreateDirectory("temp");
            File.WriteAllText("temp/asset-template.xlsx", "x"); // not a workbook: the export fails, not returns a deleted file
            // ThrowsAnyAsync is used because the exception type thrown for an unreadable workbook
            // is not fixed by this test.
            await Assert.ThrowsAnyAsync<Exception>(() => Assets.ExportExcelAssetDataAsync(new()));
        }
        finally
        {
            // Restored in finally so a failed assertion does not leave later tests in the
            // temporary directory.
            Environment.CurrentDirectory = directory;
        }
    }

    /// <summary>
    /// Column order of the import sheet, from A to N. Name is column 1, Code column 4,
    /// PlaceOfStorage column 5, UsageUser column 9, OperatorUser column 10 and Keeper to Brand
    /// columns 11 to 13. For example, "位置|B5|||二号楼" puts "二号楼" under PlaceOfStorage.
    /// </summary>
    private const string Header = "Name|AssetCode|DeviceCode|Code|PlaceOfStorage|LinkSourceName|CategoryCode|UsageOrganizationUnit|UsageUser|OperatorUser|Keeper|KeepDept|Brand|AssetAdscriptionKeys";

    [Fact]
    public async Task Import_checks_every_row_then_the_job_creates_the_assets_in_the_tenant()
    {
        var tenantId = Guid.NewGuid();
        // Seeding, importing and listing all happen in this tenant until the scope ends.
        using (Get<ICurrentTenant>().Change(tenantId))
        {
            await SeedAsync();

            // Users are matched by user name ("zhangsan") or by display name ("李四"). Departments
            // are matched by code, positions by full path and brands by name. The second row has
            // only a name and "N/A" codes.
            var result = await Assets.ImportWithBase64Async(Workbook(Header,
                "服务器|A1|D1||一号楼/101室|Jalrinix.DeviceManagement|0101|01.01|zhangsan|李四|zhangsan|01.01|华为|IT",
                "打印机|N/A|N/A"));

            Assert.Empty(result.Errors);
            var assets = (await Assets.GetListAllAsync(new())).Items.OrderBy(x => x.Name).ToList();
            Assert.Equal(["打印机", "服务器"], assets.Select(x => x.Name));
            var server = assets[1];
            // The names and codes in the row are stored as ids. For example, OperatorUser "李四"
            // becomes LiSi and "01.01" becomes Dept.
            Assert.Equal(("A1", "D1", Room.ToString(), ZhangSan.ToString(), LiSi.ToString(), Dept, "IT"),
                (server.AssetCode, server.DeviceCode, server.PlaceOfStorage, server.UsageUser, server.OperatorUser, server.UsageOrganizationUnitId, server.AssetAdscriptionKeys));
            Assert.Equal("0101", server.AssetCategory?.CategoryCode);
            Assert.Equal([ZhangSan.ToString(), Dept.ToString(), Huawei.ToString()],
                new[] { "Keeper", "KeepDept", "Brand" }.Select(f => server.ExtraProperties.Single(x => x.FieldName == f).Value));
            // Like the create path, an asset code of "N/A" is kept while a device code of "N/A" is
            // stored as null.
            Assert.Equal(("N/A", null), (assets[0].AssetCode, assets[0].DeviceCode));

            // Every row here breaks a rule. Errors are numbered by sheet row, and the first data
            // row is row 4. Rows 5 to 8 repeat codes inside the file. Rows 9 and 10 reuse codes
            // saved by the first import. Row 11 gives an unknown system code.
            result = await Assets.ImportWithBase64Async(Workbook(Header,
                "|B1",
                "重复|B2|D2", "重复|B2|D3", "设备|C1|D5", "设备|C2|D5",
                "旧编码|A1", "旧设备|B3|D1", "系统编码|B4||X9",
                "位置|B5|||二号楼",
                "多错|B6||||无来源|99|09|王五",
                "经办|B7||||||||赵六",
                "扩展|B8|||||||||无人|09|小米"));

            // One row can report several errors. Row 13 gets four: link source, category,
            // department and the display name shared by two users. Extra property values in row 15
            // are checked per field.
            Assert.Equal([
                "第4行资产名称不能为空！",
                "第5行的资产编码【B2】重复！", "第6行的资产编码【B2】重复！", "第7行的设备编码【D5】重复！", "第8行的设备编码【D5】重复！",
                "第9行的资产编码【A1】已存在！", "第10行的设备编码【D1】已存在！", "第11行的资产系统编码【X9】不存在！",
                "第12行存放位置【二号楼】不存在！",
                "第13行管理类别【无来源】不存在！", "第13行资产分类【99】不存在！", "第13行使用部门【09】不存在！", "第13行【使用人】的名称【王五】重复，请使用用户名！",
                "第14行【经办人】的名称【赵六】不存在！",
                "第15行【Keeper】的【无人】不存在！", "第15行【KeepDept】的【09】不存在！", "第15行【Brand】的【小米】不存在！"
            ], result.Errors);
            // Still two assets, so none of the rejected rows was created.
            Assert.Equal(2, (await Assets.GetListAllAsync(new())).Items.Count);

            // A row with the system code of an existing asset updates it, keeping or changing its own codes.
            Assert.Empty((await Assets.ImportWithBase64Async(Workbook(Header, $"打印机|P1||{assets[0].Code}||||||lisi", $"服务器|A1|D1|{assets[1].Code}||||||lisi"))).Errors);
            assets = (await Assets.GetListAllAsync(new())).Items.OrderBy(x => x.Name).ToList();
            // The names stay the same and the count does not grow, so both rows changed the
            // existing assets. The operator was matched by the user name "lisi".
            Assert.Equal([("打印机", "P1", LiSi.ToString()), ("服务器", "A1", LiSi.ToString())], assets.Select(x => (x.Name, x.AssetCode, x.OperatorUser)));
        }
        // Outside the tenant scope the host sees none of the imported assets.
        Assert.Empty((await Assets.GetListAllAsync(new())).Items);

        // Enqueued from the host context, with only the args naming the tenant. The assertions
        // right after this line expect the job to have run already.
        await Get<IBackgroundJobManager>().EnqueueAsync(new AssetImportsArgs { TenantId = tenantId, Assets = [new() { Name = "交换机" }] });
        Assert.Empty((await Assets.GetListAllAsync(new())).Items);
        using (Get<ICurrentTenant>().Change(tenantId))
        {
            Assert.Contains("交换机", (await Assets.GetListAllAsync(new())).Items.Select(x => x.Name));
        }
    }
}
