/*
 * Contracts for borrowing and returning assets. Borrow and return records are order-level CRUD,
 * and per-asset records join one asset to a borrow record and, once one exists, a return record.
 * The per-asset service also reads an asset's last record and lists borrow and return activity or
 * current borrowings from a token and start date. It reports borrow and return state looked up by
 * business reference, workflow instance or asset.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.AssetManagement.BorrowAndReturns.Dtos;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.AssetManagement.BorrowAndReturns
{
    /// <summary>
    /// With four type arguments, one DTO serves both create and update; the return record service
    /// below follows the same pattern.
    /// </summary>
    public interface IBorrowRecordAppService : ICrudAppService<BorrowRecordDto, Guid, BorrowRecordGetListInput, CreateUpdateBorrowRecordDto>
    {
    }

    public interface IReturnRecordAppService : ICrudAppService<ReturnRecordDto, Guid, ReturnRecordGetListInput, CreateUpdateReturnRecordDto>
    {
    }

    public interface IAssetBorrowReturnRecordAppService : ICrudAppService<AssetBorrowReturnRecordDto, Guid, AssetBorrowReturnRecordGetListInput, CreateUpdateAssetBorrowReturnRecordDto>
    {
        /// <summary>
        /// Returns the latest join record for one asset.
        /// </summary>
        Task<AssetBorrowReturnRecordDto> GetLastRecordAsync(Guid assetId);
        Task<ListResultDto<AssetBorrowReturnInfoDto>> GetBorrowReturnRecordsAsync(GetBorrowReturnRecordsInput input);
        /// <summary>
        /// Returns ABP NameValue pairs, each holding a name and a value.
        /// </summary>
        Task<ListResultDto<NameValue>> GetBorrowingAsync(GetBorrowReturnRecordsInput input);
        /// <summary>
        /// All three state checks return the same IsBorrow and IsReturn pair, looked up by business
        /// type and id, by workflow process instance, or by asset.
        /// </summary>
        Task<BorrowReturnStateBaseDto> CheckStateByBusinessAsync(string businessType, string businessId);
        Task<BorrowReturnStateBaseDto> CheckStateByWorkFlowAsync(Guid processInstanceId);
        Task<BorrowReturnStateBaseDto> CheckStateByAssetAsync(Guid assetId);
    }
}

namespace Jalrinix.AssetManagement.BorrowAndReturns.Dtos
{
    public class BorrowRecordSimpleDto : EntityDto<Guid>
    {
        public Guid? UserId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public DateTime? BorrowTime { get; set; }
        public DateTime? ExpectedReturnTime { get; set; }
        public string? BusinessType { get; set; }
        public string? BusinessId { get; set; }
        /// <summary>
        /// OrderId is required, while OrderCode is optional.
        /// </summary>
        public Guid OrderId { get; set; }
        public string? OrderCode { get; set; }
    }

    /// <summary>
    /// Adds the tenant id; AssetBorrowReturnRecordDto embeds the simple form without it.
    /// </summary>
    public class BorrowRecordDto : BorrowRecordSimpleDto
    {
        public Guid? TenantId { get; set; }
    }

    public class BorrowRecordGetListInput : PagedAndSortedResultRequestDto
    {
        public Guid? UserId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public DateTime? BorrowTime { get; set; }
        public string? OrderCode { get; set; }
    }

    public class CreateUpdateBorrowRecordDto
    {
        public Guid? UserId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public DateTime? BorrowTime { get; set; }
        public DateTime? ExpectedReturnTime { get; set; }
        public string? BusinessType { get; set; }
        public string? BusinessId { get; set; }
        public Guid OrderId { get; set; }
        public string? OrderCode { get; set; }
        /// <summary>
        /// One borrow record covers all the listed assets.
        /// </summary>
        public List<Guid> AssetIds { get; set; } = new();
    }

    public class ReturnRecordSimpleDto : EntityDto<Guid>
    {
        public Guid? UserId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public DateTime? ReturnTime { get; set; }
        public Guid OrderId { get; set; }
        public string? OrderCode { get; set; }
    }

    public class ReturnRecordDto : ReturnRecordSimpleDto
    {
        public Guid? TenantId { get; set; }
    }

    public class ReturnRecordGetListInput : PagedAndSortedResultRequestDto
    {
        public Guid? UserId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public DateTime? ReturnTime { get; set; }
        public string? OrderCode { get; set; }
    }

    public class CreateUpdateReturnRecordDto
    {
        public Guid? UserId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public DateTime? ReturnTime { get; set; }
        public Guid OrderId { get; set; }
        public string? OrderCode { get; set; }
        /// <summary>
        /// Likewise, one return record covers all the listed assets.
        /// </summary>
        public List<Guid> AssetIds { get; set; } = new();
    }

    public class AssetBorrowReturnRecordSimpleDto : EntityDto<Guid>
    {
        public Guid AssetId { get; set; }
        public Guid BorrowRecordId { get; set; }
        /// <summary>
        /// Nullable, so a join record can hold a borrow with no return.
        /// </summary>
        public Guid? ReturnRecordId { get; set; }
    }

    public class AssetBorrowReturnRecordDto : AssetBorrowReturnRecordSimpleDto
    {
        public DateTime CreationTime { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public BorrowRecordSimpleDto? BorrowRecord { get; set; }
        /// <summary>
        /// Both embedded records are nullable and may be absent.
        /// </summary>
        public ReturnRecordSimpleDto? ReturnRecord { get; set; }
    }

    /// <summary>
    /// Has no fields, so the CRUD create and update calls carry no data.
    /// </summary>
    public class CreateUpdateAssetBorrowReturnRecordDto
    {
    }

    /// <summary>
    /// Derives from PagedResultRequestDto, so it supports paging but has no Sorting property,
    /// unlike the other list requests here.
    /// </summary>
    public class AssetBorrowReturnRecordGetListInput : PagedResultRequestDto
    {
        public Guid? AssetId { get; set; }
        public string? BusinessType { get; set; }
        public Guid? BorrowRecordId { get; set; }
        public Guid? BorrowUserId { get; set; }
        public Guid? BorrowOrganizationUnitId { get; set; }
        /// <summary>
        /// The Borrow begin and end times give a time range for borrowing, and the Return pair
        /// below does the same for returning.
        /// </summary>
        public DateTime? BorrowBeginTime { get; set; }
        public DateTime? BorrowEndTime { get; set; }
        public Guid? ReturnRecordId { get; set; }
        public Guid? ReturnUserId { get; set; }
        public Guid? ReturnOrganizationUnitId { get; set; }
        public DateTime? ReturnBeginTime { get; set; }
        public DateTime? ReturnEndTime { get; set; }
        /// <summary>
        /// Nullable flags, so each can be left out of the query.
        /// </summary>
        public bool? IsReturn { get; set; }
        public bool? IsDeferred { get; set; }
    }

    public class GetBorrowReturnRecordsInput
    {
        /// <summary>
        /// Token and an optional StartDate serve as the input for both GetBorrowReturnRecordsAsync
        /// and GetBorrowingAsync.
        /// </summary>
        public string Token { get; set; }
        public DateTime? StartDate { get; set; }
    }

    public class AssetBorrowReturnInfoDto
    {
        public Guid AssetId { get; set; }
        public string? AssetName { get; set; }
        public string? DeviceCode { get; set; }
        /// <summary>
        /// Borrowed and returned are two separate flags rather than a single state value.
        /// </summary>
        public bool IsBorrowed { get; set; }
        public bool IsReturned { get; set; }
        public DateTime LastOperateTime { get; set; }
    }

    public class BorrowReturnStateBaseDto
    {
        /// <summary>
        /// Shared result type of all three CheckState calls.
        /// </summary>
        public bool IsBorrow { get; set; }
        public bool IsReturn { get; set; }
    }
}
