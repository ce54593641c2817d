/*
 * One row of the borrow/return join: the asset row, its borrow record, and its return record,
 * which is null until the asset is returned.
 */
namespace Jalrinix.AssetManagement.BorrowAndReturns.Models;

public class AssetBorrowReturnRecordModel
{
    public AssetBorrowReturnRecord AssetBorrowReturnRecord { get; set; }
    public BorrowRecord BorrowRecord { get; set; }
    public ReturnRecord? ReturnRecord { get; set; }
}
