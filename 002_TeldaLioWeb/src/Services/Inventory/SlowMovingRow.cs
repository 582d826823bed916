/*
 * Immutable record for one item in one store: quantity on hand, days since last outflow, and total
 * value.
 */
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace TeldaLio.Web.Services.Inventory;

public sealed record SlowMovingRow(
    int ItemID, string ItemCode, string ItemName,
    string CategoryName, string UnitName, string StoreName,
    decimal QtyOnHand, int DaysSinceLastOut, string LastOutDate,
    decimal TotalValue);
