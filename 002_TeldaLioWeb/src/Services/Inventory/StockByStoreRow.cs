/*
 * Immutable record for one item's stock in one store, with quantity, average cost and total value.
 */
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace TeldaLio.Web.Services.Inventory;

public sealed record StockByStoreRow(
    int ItemID, string ItemCode, string ItemName,
    string UnitName, string CategoryName, string StoreName,
    decimal QtyOnHand, decimal AvgCost, decimal TotalValue);
