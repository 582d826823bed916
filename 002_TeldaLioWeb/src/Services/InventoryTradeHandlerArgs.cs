/*
 * Immutable line records describing stock received into and issued from a store, each carrying
 * quantity, unit cost and batch details.
 */
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed record InventoryReceiptLine(
    int DetailID,
    int ItemUnitID,
    int StoreID,
    decimal Quantity,
    decimal UnitCost,
    string Notes,
    List<InvoiceLineBatchInput> Batches);

/// <summary>
/// Consumed batches and serials may be null here, unlike the receipt line's batch list.
/// </summary>
public sealed record InventoryIssueLine(
    int DetailID,
    int ItemUnitID,
    int StoreID,
    decimal Quantity,
    decimal UnitCost,
    string Notes,
    List<InvoiceLineBatchInput>? ConsumedBatches,
    List<InvoiceLineSerialInput>? Serials);
