namespace TeldaLio.Web.Models;

/// <summary>
/// آیتم یک سند پرداخت در فهرست/گزارش سند پرداخت شهریه.
/// CashBoxName: صندوق/دستگاه POS/حساب بانکی محل پرداخت.
/// NoPaper: شماره سند حسابداری مرتبط با این دریافت.
/// </summary>
public sealed record ReceiptListItem(
    int ShID, long ShRef, string ShCode,
    DateTime ReceiptDate,
    int StudentID, string StudentName, string StudentCode,
    decimal TotalAmountBC, decimal ExchangeRate,
    string CurrencyCode, string? CashBoxName,
    string? Notes, string? NoPaper,
    int AllocationCount,
    string UserName,
    string Status = "Active",
    decimal CreditCreated = 0,
    decimal CreditUsed = 0,
    int EditCount = 0,
    decimal TotalTuition = 0,
    decimal PaidUpTo = 0,
    decimal RemainingBalance = 0,
    decimal CollectionRate = 0);

/// <summary>
/// جزئیات یک تخصیص دریافت (ردیف ReceiptShD + قساط مرتبط).
/// </summary>
public sealed record ReceiptAllocationDetail(
    int AllocationID, int InstallmentID,
    string FeeName, int InstallmentNo, DateTime DueDate,
    decimal OriginalAmount, decimal AllocatedAmount);
