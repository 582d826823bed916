namespace TeldaLio.Web.Services;

/// <summary>
/// آیتم فهرست بازبینی.
/// </summary>
public sealed record VoucherReviewListItem(int ShID, long ShRef, string ShCode, System.DateTime VoucherDate, int ShType, string ShTypeName, string EntrySource, string EntrySourceName, int CashBoxAccountID, string CashBoxName, decimal TotalAmountFC, decimal TotalAmountBC, int CurrencyID, string CurrencyCode, decimal ExchangeRate, string Notes, string NoPaper, string ShStatus, string StatusName, string UserName, int? ParentBatchID, int? StudentID, string StudentName, string GuardianName, string ReviewedByUserName, System.DateTime? ReviewedAt, string ReviewNotes, string CancelledByUserName, System.DateTime? CancelledAt, string CancelReason)
{
}
