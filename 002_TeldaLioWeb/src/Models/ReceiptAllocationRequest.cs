namespace TeldaLio.Web.Models;

/// <summary>
/// پرداخت برای یک قسط
/// </summary>
/// <param name="InstallmentID">شناسه قسط</param>
/// <param name="Amount">مبلغ پرداخت برای این قسط</param>
public sealed record ReceiptAllocationRequest(int InstallmentID, decimal Amount);

/// <summary>
/// پرداخت برای یک فاکتور نقدی
/// </summary>
public sealed record ReceiptInvoiceAllocationRequest(int InvoiceID, decimal Amount);

/// <summary>
/// خلاصه فاکتور برای انتخاب در فرم دریافت وجه
/// </summary>
public sealed record OpenInvoiceForReceipt(
    int      InvoiceID,
    string?  InvoiceCode,
    DateTime InvoiceDate,
    decimal  Amount,
    decimal  Paid,
    decimal  Remaining,
    string?  Notes);

/// <summary>
/// جزئیات تخصیص پرداخت به یک فاکتور
/// </summary>
public sealed record ReceiptInvoiceAllocationDetail(
    int      InvoiceID,
    string?  InvoiceCode,
    DateTime InvoiceDate,
    decimal  AllocatedAmount);
