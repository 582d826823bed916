/*
 * Holds one category's profit totals; its CategoryName, unlike the item rows' names, may be null.
 */
namespace TeldaLio.Web.Services.Inventory;

public sealed record CategoryProfitRow(
    int    CategoryID,
    string? CategoryName,
    int    ItemCount,
    decimal TotalRevenue,
    decimal TotalCost,
    decimal GrossProfit,
    decimal MarginPct
);
