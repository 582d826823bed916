/*
 * Immutable records carry stock-destruction data: a request with header fields and its item lines,
 * a summary row for listings, and a detail line that adds item and unit names and codes.
 */
namespace TeldaLio.Web.Models;

// ── request ───────────────────────────────────────────────────────────────────

public sealed record StockDestructionLine(int ItemUnitID, decimal Qty, decimal Cost, string? Notes);

/// <summary>
/// CenterID may be null while StoreID is required; each destroyed item arrives in Lines with its
/// own quantity, cost and notes.
/// </summary>
public sealed record StockDestructionRequest(
    int StoreID,
    int? CenterID,
    DateTime DestructionDate,
    string? Reason,
    string? Notes,
    List<StockDestructionLine> Lines);

// ── list ──────────────────────────────────────────────────────────────────────

public sealed record StockDestructionListItem(
    int TransferID,
    string TransferNo,
    DateTime TransferDate,
    int StoreID,
    string StoreName,
    decimal TotalQty,
    decimal TotalCost,
    string? Reason,
    string CreatedByName,
    DateTime CreatedAt);

// ── detail ────────────────────────────────────────────────────────────────────

public sealed record StockDestructionDetailLine(
    int LineID,
    int ItemUnitID,
    string ItemName,
    string ItemCode,
    string UnitName,
    decimal Qty,
    decimal Cost,
    string? Notes);
