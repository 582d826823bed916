/*
 * Immutable record holding one invoice's ID, code, type name, date and amounts.
 */
namespace TeldaLio.Web.Services;

public sealed record AccountPanelInvoice(
    int InvoiceID,
    string InvoiceCode,
    string InvoiceTypeName,
    DateTime InvoiceDate,
    decimal TotalAmount,
    decimal Rimining);
