using System;

namespace TeldaLio.Web.Models
{
    // ── ItemUnitPriceDto ──────────────────────────────────────────
    public sealed record ItemUnitPriceDto(
        long     PriceID,
        int      ItemUnitID,
        int      CurrencyID,
        string   CurrencyCode,
        int      PriceTier,
        decimal  UnitPrice,
        DateTime? EffectiveFrom,
        DateTime? EffectiveTo,
        bool     IsDefault,
        string   Notes
    );

    // ── ItemAccountSettingsDto ────────────────────────────────────
    public sealed record ItemAccountSettingsDto(
        int      ItemAccountSettingID,
        int      ItemID,
        int?     DefaultRevenueAccID,
        string   DefaultRevenueAccCode,
        string   DefaultRevenueAccName,
        int?     DefaultExpenseAccID,
        string   DefaultExpenseAccCode,
        string   DefaultExpenseAccName,
        int?     DefaultCostCenterID,
        string   DefaultCostCenterName,
        string   Notes,
        bool     IsActive,
        bool     UseDirectExpenseOnPurchase
    );

    // ── ItemStoreLevelDto ─────────────────────────────────────────
    public sealed record ItemStoreLevelDto(
        int     ItemUnitID,
        int     StoreID,
        string  StoreName,
        decimal MinQty,
        decimal MaxQty,
        decimal ReorderQty
    );
}
