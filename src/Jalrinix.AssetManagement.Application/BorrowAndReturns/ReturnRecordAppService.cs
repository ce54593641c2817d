/*
 * Records the return of borrowed assets as a return record and filters lists of those records.
 * CreateAsync saves the record through the base CRUD service first, because each asset's borrow
 * link needs the new record's Id. It then walks the submitted asset IDs. For each one it finds the
 * open borrow link, sets the asset back to in-use and closes that link. The three repositories are
 * injected together, and the return-record repository also backs the base CRUD operations.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Runtime.InteropServices.Marshalling;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.BorrowAndReturns.Dtos;
using System.Linq;
using Volo.Abp;
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
namespace Jalrinix.AssetManagement.BorrowAndReturns;


[Volo.Abp.RemoteServiceAttribute(IsEnabled = false)]
[Microsoft.AspNetCore.Authorization.Authorize] public class ReturnRecordAppService : CrudAppService<ReturnRecord,ReturnRecordDto, Guid, ReturnRecordGetListInput, CreateUpdateReturnRecordDto, CreateUpdateReturnRecordDto>, IReturnRecordAppService
{
    private readonly Jalrinix.AssetManagement.Assets.IAssetRepository _assetRepository;
    private readonly IReturnRecordRepository _returnRecordRepository;
    private readonly IAssetBorrowReturnRecordRepository _assetBorrowReturnRecordRepository;
    public ReturnRecordAppService(Jalrinix.AssetManagement.Assets.IAssetRepository assetRepository,IReturnRecordRepository returnRecordRepository
        ,IAssetBorrowReturnRecordRepository assetBorrowReturnRecordRepository) : base(returnRecordRepository)
    {
        _assetRepository = assetRepository;
        _returnRecordRepository = returnRecordRepository;
        _assetBorrowReturnRecordRepository = assetBorrowReturnRecordRepository;
    }

    /// <summary>
    /// Each filter applies only when its input is set; the order code is matched as a substring
    /// rather than exactly.
    /// </summary>
    protected override async Task<IQueryable<ReturnRecord>> CreateFilteredQueryAsync(ReturnRecordGetListInput input)
    {
        return (await base.CreateFilteredQueryAsync(input))
            .WhereIf(input.UserId.HasValue, x => x.UserId == input.UserId)
            .WhereIf(input.OrganizationUnitId.HasValue, x => x.OrganizationUnitId == input.OrganizationUnitId)
            .WhereIf(input.ReturnTime.HasValue, x => x.ReturnTime == input.ReturnTime)
            .WhereIf(!input.OrderCode.IsNullOrWhiteSpace(), x => x.OrderCode.Contains(input.OrderCode!));

    }
    protected override async Task<ReturnRecord> MapToEntityAsync(CreateUpdateReturnRecordDto createInput)
    {
        var record = await base.MapToEntityAsync(createInput);
        // Order id and code are set through SetOrder after base mapping, not by the mapper.
        record.SetOrder(createInput.OrderId, createInput.OrderCode);
        return record;
    }
    public override async Task<ReturnRecordDto> CreateAsync(CreateUpdateReturnRecordDto input)
    {
        // With an empty AssetIds list, the record is still created and no asset changes.
        var recordDto = await base.CreateAsync(input);
        foreach (var item in input.AssetIds)
        {
            // A borrow link with a null ReturnRecordId is still open; an asset with none cannot be
            // returned.
            var assetBorrowReturnRecord = await _assetBorrowReturnRecordRepository.FirstOrDefaultAsync(x => x.AssetId == item && x.ReturnRecordId == null);
            if (assetBorrowReturnRecord == null)
            {
                // This is thrown after the return record has already been created.
                throw new Volo.Abp.UserFriendlyException($"资产{item}未被借用，无法归还");
            }
            var asset = await _assetRepository.GetAsync(item);
            asset.SetStatus(AssetStatus.InUse);
            await _assetRepository.UpdateAsync(asset);
            // Stamping the new record's Id closes the link, so later lookups skip it.
            assetBorrowReturnRecord.Return(recordDto.Id);
            await _assetBorrowReturnRecordRepository.UpdateAsync(assetBorrowReturnRecord);
        }
        return recordDto;
    }
}
