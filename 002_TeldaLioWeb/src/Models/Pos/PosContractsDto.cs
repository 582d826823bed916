/*
 * Immutable records carry point-of-sale data: payment methods, a catalog context of settings and
 * lookup lists that includes the payment method records, and one page of catalog items.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Models.Pos
{
    /// <summary>
    /// Percentage and fixed fees are kept as separate decimal values.
    /// </summary>
    public sealed record PosPaymentMethodDto(
        int PaymentMethodID,
        string MethodCode,
        string MethodName,
        string MethodKind,
        bool IsCashDrawer,
        bool AllowChangeReturn,
        bool RequiresReference,
        bool RequiresTerminal,
        decimal FeePercent,
        decimal FeeFixed);

    /// <summary>
    /// DefaultStoreID is nullable, so a context can have no default store.
    /// </summary>
    public sealed record PosCatalogContextDto(
        string Mode,
        int ItemCount,
        int PageSize,
        int ServerSearchThreshold,
        int DefaultPriceTier,
        int? DefaultStoreID,
        bool AllowNegativeStock,
        decimal MaxDiscountPercent,
        bool AllowCreditSale,
        bool AllowReturnWithoutInvoice,
        IReadOnlyList<PosStoreDto> Stores,
        IReadOnlyList<PosCategoryDto> Categories,
        IReadOnlyList<PosPriceTierDto> PriceTiers,
        IReadOnlyList<PosPaymentMethodDto> PaymentMethods);

    /// <summary>
    /// HasMore tells whether another page follows, since no total count is carried.
    /// </summary>
    public sealed record PosCatalogPageDto(
        IReadOnlyList<PosItemCardDto> Items,
        int Page,
        int PageSize,
        bool HasMore,
        int ElapsedMs);
}
