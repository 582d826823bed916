/*
 * Immutable records carry an invoice save request, with its lines, optional point-of-sale context
 * and payments, and the result returned after saving.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// The last four parameters default to null, so callers may omit them positionally.
/// </summary>
public sealed record SaveInvoiceRequest(
    InvoiceType InvoiceType,
    DateTime InvoiceDate,
    int? AccID,
    int? StoreID,
    int? CurrencyID,
    int? CenterID,
    int InvoicePayType,
    int? CashBoxID,
    decimal TotalDiscount,
    decimal TaxAmount,
    string? Notes,
    List<InvoiceLineRequest> Lines,
    InvoicePosContext? Pos = null,
    int? ParentInvoiceID = null,
    decimal? PaidAmount = null,
    List<InvoicePaymentInput>? Payments = null
);

/// <summary>
/// Only PaymentMethodID and Amount are required; the reference, terminal and cheque fields default
/// to null.
/// </summary>
public sealed record InvoicePaymentInput(
    int PaymentMethodID,
    decimal Amount,
    string? ReferenceNo = null,
    string? TerminalNo = null,
    string? ChequeNo = null,
    DateTime? ChequeDueDate = null
);

/// <summary>
/// RegHeadID and RegHeadCode are nullable and may be absent from a result.
/// </summary>
public sealed record InvoiceSaveResult(
    int InvoiceID,
    string InvoiceCode,
    decimal TotalAmount,
    decimal TotalCost,
    int? RegHeadID,
    string? RegHeadCode
);
