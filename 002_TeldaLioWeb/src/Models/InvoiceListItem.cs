/*
 * Immutable record summarising one invoice per row of an invoice list.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// Date, account, store and user names may be null; IsVoid defaults to false when omitted.
/// </summary>
public sealed record InvoiceListItem(
    int     InvoiceID,
    string  InvoiceCode,
    int     InvoiceType,
    string  InvoiceTypeName,
    DateTime? InvoiceDate,
    string? AccName,
    decimal TotalAmount,
    decimal PaidAmount,
    decimal Rimining,
    int     InvoicePayType,
    string? StoreName,
    string? UserFullName,
    bool    IsVoid = false
);
