/*
 * Application service contract with a single asynchronous data-seeding operation.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.Data;

public interface IAssetManagementInstallAppService : IApplicationService
{
    Task SeedDataAsync();
}
