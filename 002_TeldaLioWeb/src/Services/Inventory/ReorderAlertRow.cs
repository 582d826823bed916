/*
 * Immutable positional record holding one item's per-store quantity on hand, minimum, reorder
 * quantity and alert level.
 */
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace TeldaLio.Web.Services.Inventory;

public sealed record ReorderAlertRow(
    int ItemID, string ItemCode, string ItemName,
    string CategoryName, string UnitName, string StoreName,
    decimal QtyOnHand, decimal MinQty, decimal ReorderQty,
    string AlertLevel);
