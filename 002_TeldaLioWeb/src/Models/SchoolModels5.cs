/*
 * Immutable positional records that carry stock destruction details, stock opening requests and
 * stock opening list rows; they hold data only, with no logic.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// The header totals sit beside Lines, and nothing here checks that they match those lines.
/// </summary>
public sealed record StockDestructionDetails(
    int TransferID,
    string TransferNo,
    DateTime TransferDate,
    int StoreID,
    string StoreName,
    decimal TotalQty,
    decimal TotalCost,
    string Reason,
    string? Notes,
    string? CreatedByName,
    IReadOnlyList<StockDestructionDetailLine> Lines);

public sealed record StockOpeningLine(
    int ItemUnitID,
    decimal Qty,
    decimal       Cost);

/// <summary>
/// Lines is a mutable List, so lines can still be added or removed after construction.
/// </summary>
public sealed record StockOpeningRequest(
    int             StoreID,
    int?            CenterID,
    DateTime        OpeningDate,
    string?         Notes,
    List<StockOpeningLine> Lines);

public sealed record StockOpeningListItem(
    int      TransferID,
    string   TransferNo,
    DateTime TransferDate,
    int      StoreID,
    string   StoreName,
    decimal  TotalQty,
    decimal  TotalCost,
    string?  Notes,
    string?  CreatedByName,
    DateTime CreatedAt);
