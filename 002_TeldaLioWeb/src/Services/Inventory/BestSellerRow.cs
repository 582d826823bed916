/*
 * Holds one ranked item of a best-seller report with its quantity sold, revenue, cost, gross
 * profit and margin.
 */
namespace TeldaLio.Web.Services.Inventory;

public sealed record BestSellerRow(
    int    Rank,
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
