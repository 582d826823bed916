/*
 * Immutable records carry inventory cost report data: per-item rows with store, quantity and cost
 * figures.
 */
namespace TeldaLio.Web.Services.Inventory;

public sealed record InventoryCostRow(
    int ItemID,
    string ItemCode,
    string ItemName,
    string CategoryName,
    string UnitName,
    string StoreName,
    decimal QtyOnHand,
    decimal AvgCost,
    decimal TotalCost);

/// <summary>
/// Totals per category; TotalItems is typed decimal, like the quantity and value sums.
/// </summary>
public sealed record InventoryCostSummary(
    string CategoryName,
    decimal TotalItems,
    decimal TotalQty,
    decimal TotalValue);
