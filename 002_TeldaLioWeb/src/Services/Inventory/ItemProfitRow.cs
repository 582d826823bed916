/*
 * Holds one item's sales and profit totals: the BestSellerRow fields minus Rank, as a separate
 * immutable record.
 */
namespace TeldaLio.Web.Services.Inventory;

public sealed record ItemProfitRow(
    int    ItemID,
    string ItemCode,
    string ItemName,
    string CategoryName,
    string UnitName,
    decimal TotalQtySold,
    decimal TotalRevenue,
    decimal TotalCost,
    decimal GrossProfit,
    decimal MarginPct
);
