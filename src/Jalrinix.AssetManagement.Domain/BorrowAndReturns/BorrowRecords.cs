/*
 * Defines the borrow and return records for assets. A borrow record owns asset-level rows through
 * BorrowRecordId, and the same row later gets a ReturnRecordId when the asset is returned, so one
 * row covers both halves of a loan. Borrow and return records each carry an order id and code,
 * which are set together.
 */
using Jalrinix.AssetManagement.Assets;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.AssetManagement.BorrowAndReturns;

public class BorrowRecord : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid? UserId { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    public DateTime? BorrowTime { get; set; }
    public DateTime? ExpectedReturnTime { get; set; }
    public string? BusinessType { get; set; }
    public string? BusinessId { get; set; }
    public Guid OrderId { get; protected set; }
    public string? OrderCode { get; protected set; }
    public List<AssetBorrowReturnRecord> AssetBorrowReturnRecords { get; set; } = new();

    /// <summary>
    /// Replaces both values together. A null code clears any earlier one.
    /// </summary>
    public void SetOrder(Guid orderId, string? orderCode)
    {
        OrderId = orderId;
        OrderCode = orderCode;
    }
}

public class ReturnRecord : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid? UserId { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    public DateTime? ReturnTime { get; set; }
    public Guid OrderId { get; protected set; }
    public string? OrderCode { get; protected set; }
    public List<AssetBorrowReturnRecord> AssetBorrowReturnRecords { get; set; } = new();

    public void SetOrder(Guid orderId, string? orderCode)
    {
        OrderId = orderId;
        OrderCode = orderCode;
    }
}

public class AssetBorrowReturnRecord : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid AssetId { get; protected set; }
    public Guid BorrowRecordId { get; protected set; }
    /// <summary>
    /// Stays null until Return is called. Queries treat a value here as meaning the asset has been
    /// returned.
    /// </summary>
    public Guid? ReturnRecordId { get; protected set; }
    public Asset? Asset { get; set; }

    /// <summary>
    /// Leaves AssetId and BorrowRecordId as Guid.Empty.
    /// </summary>
    public AssetBorrowReturnRecord() { }

    public AssetBorrowReturnRecord(Guid id, Guid assetId, Guid borrowRecordId, Guid? tenantId) : base(id)
    {
        AssetId = assetId;
        BorrowRecordId = borrowRecordId;
        TenantId = tenantId;
    }

    /// <summary>
    /// Overwrites any earlier return id without any check.
    /// </summary>
    public void Return(Guid returnRecordId) => ReturnRecordId = returnRecordId;
}
