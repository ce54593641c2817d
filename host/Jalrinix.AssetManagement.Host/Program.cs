/*
 * Boots the ABP application and copies tenants, users, organization units and positions from
 * configuration into their repositories. It then runs the data seeder and prints the asset link
 * sources. The inserts come before seeding, so seed contributors run with those records already
 * stored.
 */
using DataPipeline.OrganizationUnits;
using DataPipeline.Tenants;
using DataPipeline.Users;
using Jalrinix.AssetManagement.AssetLinks;
using Jalrinix.AssetManagement.AssetLinks.Dtos;
using Jalrinix.AssetManagement.Host;
using Jalrinix.Basals.BaseDatas;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;

// Disposing the application at the end of the program shuts down its modules and service provider.
using var application = AbpApplicationFactory.Create<AssetManagementHostModule>();
await application.InitializeAsync();
var services = application.ServiceProvider;
var configuration = services.GetRequiredService<IConfiguration>();

// 外部模块的数据（租户、用户、组织机构、位置）来自 appsettings.json
Guid? ParseId(string? id) => id == null ? null : Guid.Parse(id);
// Each child of a section becomes one record, and a child without an Id makes Guid.Parse throw
// ArgumentNullException.
foreach (var x in configuration.GetSection("Tenants").GetChildren())
    await services.GetRequiredService<IRepository<Tenant, Guid>>().InsertAsync(new Tenant(Guid.Parse(x["Id"]!), x["Name"]!));
foreach (var x in configuration.GetSection("Users").GetChildren())
    await services.GetRequiredService<IRepository<User, Guid>>().InsertAsync(new User(Guid.Parse(x["Id"]!), x["UserName"]!, x["Name"], x["Surname"]));
// Units are inserted in configuration order, and ParentId is only parsed, never looked up, so a
// child may be inserted before its parent.
foreach (var x in configuration.GetSection("OrganizationUnits").GetChildren())
    await services.GetRequiredService<IRepository<OrganizationUnit, Guid>>().InsertAsync(new OrganizationUnit(Guid.Parse(x["Id"]!), x["Code"]!, x["DisplayName"]!, ParseId(x["ParentId"])));
// Positions are stored as BaseData records, with the literal "positions" as the second constructor
// argument.
foreach (var x in configuration.GetSection("Positions").GetChildren())
    await services.GetRequiredService<IRepository<BaseData, Guid>>().InsertAsync(new BaseData(Guid.Parse(x["Id"]!), "positions", x["Code"]!, x["Name"]!, x["FullName"]!, ParseId(x["ParentId"])));

await services.GetRequiredService<IDataSeeder>().SeedAsync();

// The default request has MaxResultCount 10, so with 25 sources the output prints a TotalCount of
// 25 but only 10 rows.
var sources = await services.GetRequiredService<IAssetLinkSourceAppService>().GetListAsync(new GetAssetLinkSourceRequestDto());
Console.WriteLine($"资产关联来源：{sources.TotalCount}");
foreach (var source in sources.Items)
{
    Console.WriteLine($"{source.Name}\t{source.Description}\t{(source.IsEnabled ? "启用" : "停用")}");
}
