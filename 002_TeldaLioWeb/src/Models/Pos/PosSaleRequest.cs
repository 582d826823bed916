/*
 * Bundles a whole point-of-sale checkout: shift, store, optional customer, price tier, discounts,
 * tax, item lines and payments.
 */
namespace TeldaLio.Web.Models.Pos;

/// <summary>
/// CashTendered is zero when omitted, and HeldID and CustomerAccountID may be null.
/// </summary>
public sealed record PosSaleRequest(
    long ShiftID,
    int StoreID,
    int? CustomerAccountID,
    int PriceTier,
    decimal HeaderDiscount,
    decimal TaxAmount,
    bool IsCredit,
    long? HeldID,
    string? Notes,
    List<PosSaleLineRequest> Lines,
    List<PosPaymentRequest> Payments,
    decimal CashTendered = 0m);
