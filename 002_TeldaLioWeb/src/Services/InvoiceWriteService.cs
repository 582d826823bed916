/*
 * Immutable request records carrying invoice data, where a draft invoice holds its header values
 * plus a read-only list of line records.
 */
namespace TeldaLio.Web.Services;

/// <summary>
/// Shipping fee, discount and tax values for an existing invoice; the account IDs, reference, type
/// strings and sale mode are nullable.
/// </summary>
public sealed record UpdateInvoiceExtrasRequest(
    decimal      ShippingFee,
    int?         ShippingAccID,
    int?         TaxAccID,
    string?      ExternalRef,
    string?      DiscountType,
    decimal      DiscountRate,
    string?      TaxType,
    decimal      TaxRate,
    int?         SaleMode
);

/// <summary>
/// One draft line, whose own StoreID may be null.
/// </summary>
public sealed record SaveDraftLineRequest(
    int        ItemUnitID,
    int?       StoreID,
    decimal    Quantity,
    decimal    UnitPrice,
    decimal    Discount,
    string?    Notes
);

/// <summary>
/// Header totals and the lines travel together in one record.
/// </summary>
public sealed record SaveDraftInvoiceRequest(
    int        InvoiceType,
    int        SaleMode,
    DateTime   InvoiceDate,
    int?       AccID,
    int?       StoreID,
    int?       CurrencyID,
    int?       CenterID,
    int?       CashBoxID,
    decimal    TotalDiscount,
    decimal    TaxAmount,
    decimal    ShippingFee,
    string?    ExternalRef,
    string?    Notes,
    IReadOnlyList<SaveDraftLineRequest> Lines
);
