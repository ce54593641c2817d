/*
 * Records borrowings of assets as list-filterable CRUD records. Creating a record first saves it
 * through the base service, then marks each listed asset as borrowed and links it to the new
 * record. An asset can be borrowed only while it is in use and has no link that still lacks a
 * return record.
 */
using Jalrinix.AssetManagement.Assets;
using Jalrinix.AssetManagement.BorrowAndReturns.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using Volo.Abp;
using Volo.Abp.Application.Services;
using System.Linq;
using System.Threading.Tasks;

namespace Jalrinix.AssetManagement.BorrowAndReturns
{
    /// <summary>
    /// 借用记录服务
    /// </summary>
    [RemoteService(IsEnabled = false)]
    [Authorize]
    public class BorrowRecordAppService : CrudAppService<BorrowRecord, BorrowRecordDto, Guid, BorrowRecordGetListInput, CreateUpdateBorrowRecordDto, CreateUpdateBorrowRecordDto>, IBorrowRecordAppService
    {
        #region 私有字段
        private readonly IAssetRepository _assetRepository;
        private readonly IBorrowRecordRepository _borrowRecordRepository;
        private readonly IAssetBorrowReturnRecordRepository _assetBorrowReturnRecordRepository;
        #endregion

        #region 构造方法
        public BorrowRecordAppService(IAssetRepository assetRepository, IBorrowRecordRepository borrowRecordRepository, IAssetBorrowReturnRecordRepository assetBorrowReturnRecordRepository) : base(borrowRecordRepository)
        {
            _assetRepository = assetRepository;
            _borrowRecordRepository = borrowRecordRepository;
            _assetBorrowReturnRecordRepository = assetBorrowReturnRecordRepository;
        }
        #endregion

        #region 重写方法
        /// <summary>
        /// 列表查询创建过滤器
        /// </summary>
        protected override async Task<IQueryable<BorrowRecord>> CreateFilteredQueryAsync(BorrowRecordGetListInput input)
        {
            // Each filter is added only when its input is given: user, unit and borrow time must
            // match exactly, while the order code matches any substring.
            return (await base.CreateFilteredQueryAsync(input))
                .WhereIf(input.UserId.HasValue, x => x.UserId == input.UserId)
                .WhereIf(input.OrganizationUnitId.HasValue, x => x.OrganizationUnitId == input.OrganizationUnitId)
                .WhereIf(input.BorrowTime.HasValue, x => x.BorrowTime == input.BorrowTime)
                .WhereIf(!input.OrderCode.IsNullOrWhiteSpace(), x => x.OrderCode.Contains(input.OrderCode));
        }

        protected override async Task<BorrowRecord> MapToEntityAsync(CreateUpdateBorrowRecordDto createInput)
        {
            var record = await base.MapToEntityAsync(createInput);
            // The order id and code are set through the entity's SetOrder method after the base
            // mapping builds the record.
            record.SetOrder(createInput.OrderId, createInput.OrderCode);
            return record;
        }
        #endregion

        #region 公开方法
        public override async Task<BorrowRecordDto> CreateAsync(CreateUpdateBorrowRecordDto input)
        {
            // The record is saved first so that its Id and TenantId can be written into each asset
            // link below.
            var recordDto = await base.CreateAsync(input);
            foreach (var assetId in input.AssetIds)
            {
                var asset = await _assetRepository.GetAsync(assetId);
                // An asset whose link has a null ReturnRecordId is still out, so borrowing it
                // again is refused; an asset that is not InUse, for example one already Borrowed,
                // is refused as well.
                if (await _assetBorrowReturnRecordRepository.AnyAsync(x => x.AssetId == asset.Id && !x.ReturnRecordId.HasValue) || asset.Status != AssetStatus.InUse)
                {
                    throw new UserFriendlyException("当前资产未归还或未在用，无法借用！");
                }
                asset.SetStatus(AssetStatus.Borrowed);
                await _assetRepository.UpdateAsync(asset);
                // The link carries the tenant of the borrow record, so its asset and record stay
                // under the same tenant.
                var assetBorrowReturnRecord = new AssetBorrowReturnRecord(GuidGenerator.Create(), assetId, recordDto.Id, recordDto.TenantId);
                await _assetBorrowReturnRecordRepository.InsertAsync(assetBorrowReturnRecord);
            }
            return recordDto;
        }
        #endregion
    }
}
