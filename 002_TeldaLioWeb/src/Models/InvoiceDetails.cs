/*
 * Carries one invoice's header, totals, currency and party details together with its lines as a
 * single record; trailing parameters have defaults so callers may omit them.
 */
using System; using System.Collections.Generic; using System.Text;

namespace TeldaLio.Web.Models;

/// <summary>
/// Record equality compares Lines by list reference, so copies holding equal lines in separate
/// lists are not equal.
/// </summary>
public sealed record InvoiceDetails(
    int InvoiceID,
    string? InvoiceCode,
    int InvoiceType,
    string? InvoiceTypeName,
    DateTime? InvoiceDate,
    int? AccID,
    string? AccName,
    int InvoicePayType,
    int? CurrencyID,
    decimal TotalAmount,
    decimal TotalDiscount,
    decimal TaxAmount,
    decimal PaidAmount,
    decimal Rimining,
    string? Notes,
    int? RegHeadID,
    string? RegHeadCode,
    List<InvoiceLineDto> Lines,
    int? CenterID = null,
    string DocKey = "Invoice",
    int SaleMode  = 0,
    string? CurrencyCode = null,
    string? CurrencyName = null,
    string? MinorUnitName = null,
    int DecimalPlaces = 0,
    decimal Expenses = 0,
    string? UserName = null,
    string? Phone    = null,
    string? Address  = null,
    bool IsVoid      = false,
    string? VoidReason = null);
