/*
 * Immutable record of one cost linked to an invoice by InvoiceID.
 */
namespace TeldaLio.Web.Services;

public sealed record PurchaseCostDto(
    int? CostID,
    int InvoiceID,
    string Description,
    int? AccountID,
    string? AccountName,
    decimal Amount,
    string DistributeBy);
