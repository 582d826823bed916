/*
 * Immutable records carry store-to-store stock transfers: a summary row for listings, and a
 * detailed view whose header fields match the summary but omit CreatedAt.
 */
namespace TeldaLio.Web.Models;

public sealed record StoreTransferListItem(
    int TransferID, string TransferNo, DateTime TransferDate,
    int SourceStoreID, string SourceStoreName, int DestStoreID, string DestStoreName,
    decimal TotalQty, decimal TotalCost, string? Notes,
    string? CreatedByName, DateTime CreatedAt);

/// <summary>
/// One transferred item unit with its quantity and cost.
/// </summary>
public sealed record StoreTransferDetailLine(
    int LineID, int ItemUnitID, string ItemName, string? ItemCode,
    string UnitName, decimal Qty, decimal Cost, string? Notes);

/// <summary>
/// Lines holds the transfer's item rows.
/// </summary>
public sealed record StoreTransferDetails(
    int TransferID, string TransferNo, DateTime TransferDate,
    int SourceStoreID, string SourceStoreName, int DestStoreID, string DestStoreName,
    decimal TotalQty, decimal TotalCost, string? Notes,
    string? CreatedByName,
    IReadOnlyList<StoreTransferDetailLine> Lines);
