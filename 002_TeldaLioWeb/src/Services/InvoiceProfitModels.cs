/*
 * Immutable records for an invoice's profit totals with per-line breakdown, plus a void request
 * carrying a reason.
 */
namespace TeldaLio.Web.Services;

public sealed record InvoiceProfitDto(
    decimal Revenue,
    decimal Cost,
    decimal GrossProfit,
    decimal GrossMarginPercent,
    IReadOnlyList<InvoiceProfitLine> Lines);

/// <summary>
/// One element of the Lines list in InvoiceProfitDto.
/// </summary>
public sealed record InvoiceProfitLine(
    string ItemName,
    string UnitName,
    decimal Quantity,
    decimal UnitPrice,
    decimal UnitCost,
    decimal LineRevenue,
    decimal LineCost,
    decimal LineProfit,
    decimal MarginPercent);

public sealed record VoidInvoiceRequest(string Reason);
