/*
 * Serves asset borrow-and-return records: a paged, filtered list, the latest record for an asset,
 * and yes/no borrow and return state looked up by asset, by business type and id, or by workflow
 * process instance. List and last-record queries return composite models, which MapOutputDto
 * flattens into one DTO with nested borrow and return summaries. Two anonymous endpoints first
 * check a caller-supplied token against a fixed value. They then load records created since a
 * start date, seven days back by default, and reduce them to one entry per asset.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.AssetManagement.BorrowAndReturns.Dtos;
using Jalrinix.AssetManagement.BorrowAndReturns.Models;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;
using IClock = Volo.Abp.Timing.IClock;

namespace Jalrinix.AssetManagement.BorrowAndReturns;

[RemoteService(isEnabled: false)]
[Authorize]
public class
    AssetBorrowReturnRecordAppService : CrudAppService<AssetBorrowReturnRecord, AssetBorrowReturnRecordDto, Guid,
    AssetBorrowReturnRecordGetListInput
    ,CreateUpdateAssetBorrowReturnRecordDto, CreateUpdateAssetBorrowReturnRecordDto>,IAssetBorrowReturnRecordAppService
{
    private readonly IAssetBorrowReturnRecordRepository _repository;
    private readonly IBorrowRecordRepository _borrowRecordRepository;

    public AssetBorrowReturnRecordAppService(IAssetBorrowReturnRecordRepository repository,IBorrowRecordRepository borrowRecordRepository) : base(repository)
    {
        _repository = repository;
        _borrowRecordRepository = borrowRecordRepository;
    }

    /// <summary>
    /// Maps the record itself, then attaches its borrow and return records as simple DTOs, so one
    /// repository query supplies all three parts.
    /// </summary>
    private AssetBorrowReturnRecordDto MapOutputDto(AssetBorrowReturnRecordModel assetBorrowReturnRecord)
    {
        var dto= ObjectMapper.Map<AssetBorrowReturnRecord,AssetBorrowReturnRecordDto>(assetBorrowReturnRecord.AssetBorrowReturnRecord);
        dto.BorrowRecord = ObjectMapper.Map<BorrowRecord,BorrowRecordSimpleDto>(assetBorrowReturnRecord.BorrowRecord);
        dto.ReturnRecord = ObjectMapper.Map<ReturnRecord,ReturnRecordSimpleDto>(assetBorrowReturnRecord.ReturnRecord);
        return dto;
    }

    public override async Task<PagedResultDto<AssetBorrowReturnRecordDto>> GetListAsync(
        AssetBorrowReturnRecordGetListInput input)
    {
        // Filters and paging are passed by position, so the argument order must match the
        // repository signature; the count call below repeats the same filters without SkipCount
        // and MaxResultCount.
        var data= await _repository.GetListAsync(input.AssetId,input.BusinessType,input.BorrowRecordId,input.BorrowUserId,input.BorrowOrganizationUnitId, input.BorrowBeginTime, input.BorrowEndTime,
            input.ReturnRecordId, input.ReturnUserId, input.ReturnOrganizationUnitId, input.ReturnBeginTime,
            input.ReturnEndTime,input.IsReturn,input.IsDeferred, input.SkipCount, input.MaxResultCount).ConfigureAwait(false);
     
        var count= await _repository.GetCountAsync(input.AssetId,input.BusinessType, input.BorrowRecordId, input.BorrowUserId, input.BorrowOrganizationUnitId, input.BorrowBeginTime, input.BorrowEndTime,
            input.ReturnRecordId, input.ReturnUserId, input.ReturnOrganizationUnitId, input.ReturnBeginTime,
            input.ReturnEndTime,input.IsReturn,input.IsDeferred).ConfigureAwait(false);
        // TotalCount comes from the unpaged count, so with 45 matches and MaxResultCount 10 the
        // result holds 10 items and reports 45.
        return new PagedResultDto<AssetBorrowReturnRecordDto>(count, data.Select(MapOutputDto).ToList());
    }

    public async Task<AssetBorrowReturnRecordDto> GetLastRecordAsync(Guid assetId)
    {
        var entity= await _repository.GetLastRecordAsync(assetId).ConfigureAwait(false);
        // An asset with no records yields null instead of a DTO.
        return entity == null ? null : MapOutputDto(entity);
    }

    [AllowAnonymous]
    public async Task<ListResultDto<AssetBorrowReturnInfoDto>> GetBorrowReturnRecordsAsync(
        GetBorrowReturnRecordsInput input)
    {
        // Anonymous callers get through only when the token equals this fixed value; a blank or
        // different token raises a user-facing error.
        if (string.IsNullOrWhiteSpace(input.Token) || input.Token!="<access-token>")
        {
            throw new UserFriendlyException("请输入正确的token");
        }
        var queryable = await  _repository.WithDetailsAsync().ConfigureAwait(false);
        // The default is written back into input, so a null StartDate becomes Clock.Now minus
        // seven days; on the 10th, records created from the 3rd onward are read.
        input.StartDate ??= Clock.Now.AddDays(-7);
        var data = await AsyncExecuter.ToListAsync(
            queryable.Where(x => x.CreationTime >= input.StartDate)).ConfigureAwait(false);
        // Grouping runs in memory after loading and gives one group per asset.
        var query=  data.GroupBy(x => x.AssetId).ToList();
        List<AssetBorrowReturnInfoDto> borrowReturnRecordDtos=new List<AssetBorrowReturnInfoDto>();
        foreach (var q in query)
        {
            // Only the newest record by CreationTime decides the asset's state.
            var lastRecord= q.OrderByDescending(x =>x.CreationTime).FirstOrDefault();
            // IsBorrowed is always true because an asset appears here only if it has a record.
            // IsReturned is true once that newest record has a return record id, and
            // LastOperateTime falls back to CreationTime when the record was never modified.
            AssetBorrowReturnInfoDto dto = new AssetBorrowReturnInfoDto()
            {
                AssetId = lastRecord!.AssetId,
                AssetName = lastRecord.Asset?.Name,
                DeviceCode = lastRecord.Asset?.DeviceCode,
                IsBorrowed = true, //有一条借用记录默认为已借用
                IsReturned = lastRecord.ReturnRecordId.HasValue,
                LastOperateTime =
                    lastRecord.LastModificationTime ?? lastRecord.CreationTime
            };
            borrowReturnRecordDtos.Add(dto);
        }
        return new ListResultDto<AssetBorrowReturnInfoDto>(borrowReturnRecordDtos);
    }

    [AllowAnonymous]
    public async Task<ListResultDto<NameValue>> GetBorrowingAsync(
        GetBorrowReturnRecordsInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Token) || input.Token!="<access-token>")
        {
            throw new UserFriendlyException("请输入正确的token");
        }
        var queryable = await  _repository.WithDetailsAsync().ConfigureAwait(false);
        input.StartDate ??= Clock.Now.AddDays(-7);
        // Only unreturned records in the window are loaded, so every asset in the result is still
        // out.
        var data = await AsyncExecuter.ToListAsync(
            queryable.Where(x => x.CreationTime >= input.StartDate)
                .Where(x => !x.ReturnRecordId.HasValue)).ConfigureAwait(false);
        // Keeps one record per asset, the first of its group in load order; only that record's
        // asset code and name are used.
        var records=  data.GroupBy(x => x.AssetId).ToList()
            .Select(x=>x.FirstOrDefault()).ToList();

        // NameValue takes the device code as its name and the asset name as its value; both are
        // null when Asset is null.
        return new ListResultDto<NameValue>(records.Select(x=>new NameValue(x.Asset?.DeviceCode,x.Asset?.Name)).ToList());
    }

    public async Task<BorrowReturnStateBaseDto> CheckStateByBusinessAsync(string businessType,string businessId)
    {
        var entity = await _borrowRecordRepository.LastOrDefaultAsync(businessType, businessId).ConfigureAwait(false);
        return new BorrowReturnStateBaseDto()
        {
            IsBorrow = entity != null,
            IsReturn = entity is not null && entity.AssetBorrowReturnRecords.All(x=>x.ReturnRecordId!=null)
        };
    }

    public async Task<BorrowReturnStateBaseDto> CheckStateByWorkFlowAsync(Guid processInstanceId)
    {
        // Finds the borrow record whose OrderId equals the process instance id; return state is
        // worked out as in CheckStateByBusinessAsync.
        var entity = await _borrowRecordRepository.FindAsync(x => x.OrderId == processInstanceId).ConfigureAwait(false);
        return new BorrowReturnStateBaseDto()
        {
            IsBorrow = entity != null,
            IsReturn = entity is not null && entity.AssetBorrowReturnRecords.All(x=>x.ReturnRecordId!=null)
        };
    }

    /// <summary>
    /// 借用资产以后是否归还
    /// </summary>
    /// <param name="assetId"></param>
    /// <returns></returns>
    public async Task<BorrowReturnStateBaseDto> CheckStateByAssetAsync(Guid assetId)
    {
        // Unlike the two checks above, this looks only at the asset's newest borrow-return record,
        // not at every record of one borrow.
        var entity = await _repository.GetLastRecordAsync(assetId).ConfigureAwait(false);

        return new BorrowReturnStateBaseDto()
        {
            IsBorrow = entity != null,
            IsReturn = entity is not null && entity.AssetBorrowReturnRecord.ReturnRecordId != null
        };
    }
}
