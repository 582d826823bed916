/*
 * Defines two immutable positional records: a summary row for each student refund, and a row for
 * each amount of a refund allocated to an installment.
 */
namespace TeldaLio.Web.Models;
 
/// <summary>
/// CenterName and GradeSection default to null, so a row can be built from just the first twenty
/// positional values.
/// </summary>
public sealed record StudentRefundListItem(
    int      ShID, 
    long     ShRef, 
    string  ShCode, 
    DateTime RefundDate, 
    int      StudentID, 
    string  StudentCode, 
    string  StudentName, 
    decimal  TotalAmountFC, 
    decimal  TotalAmountBC, 
    int      CashBoxAccountID, 
    string  CashBoxName, 
    int      CurrencyID, 
    string  CurrencyCode, 
    decimal  ExchangeRate, 
    string  RefundReasonCode, 
    string  RefundReasonName, 
    string  RefundReasonText, 
    string  Notes, 
    string  ShStatus, 
    string  UserName,
    string CenterName   = null,
    string GradeSection = null);
 
/// <summary>
/// OriginalReceiptID is nullable, so an allocation row can have no original receipt linked.
/// </summary>
public sealed record StudentRefundDetail(
    int      RefundAllocationID,
    int      InstallmentID,
    string  FeeName,
    int      InstallmentNo,
    DateTime DueDate,
    decimal  RefundAmount,
    string  AccountingTreatment,
    string  AccountingTreatmentName,
    int?     OriginalReceiptID,
    string  OriginalReceiptCode);
