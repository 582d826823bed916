/*
 * Immutable records for fee items: a list row with linked accounts and a usage count, a save
 * payload, and a delete outcome.
 */
namespace TeldaLio.Web.Models
{
    /// <summary>
    /// Every account link is nullable; the deferred-revenue and fine-revenue links carry a code but
    /// no name.
    /// </summary>
    public sealed record FeeItemListItem(
        int FeeItemID,
        string FeeCode,
        string FeeName,
        string FeeType,
        decimal DefaultAmount,
        bool IsActive,
        int? RevenueAccountID,
        string? RevenueAccountCode,
        string? RevenueAccountName,
        int? ReceivableAccountID,
        string? ReceivableAccountCode,
        string? ReceivableAccountName,
        int? DiscountAccountID,
        string? DiscountAccountCode,
        string? DiscountAccountName,
        int? DeferredRevenueAccountID,
        string? DeferredRevenueAccountCode,
        int? FineRevenueAccountID,
        string? FineRevenueAccountCode,
        int UsageCount);

    /// <summary>
    /// Accounts are referenced by ID only, without codes or names.
    /// </summary>
    public sealed record SaveFeeItemRequest(
        string FeeCode,
        string FeeName,
        string FeeType,
        decimal DefaultAmount,
        bool IsActive,
        int? RevenueAccountID,
        int? DeferredRevenueAccountID,
        int? ReceivableAccountID,
        int? DiscountAccountID,
        int? FineRevenueAccountID);

    /// <summary>
    /// Action and Message are plain strings with no fixed set of values here.
    /// </summary>
    public sealed record FeeItemDeleteResult(string Action, string Message);
}
