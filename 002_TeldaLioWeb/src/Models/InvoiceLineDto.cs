/*
 * Immutable record for one invoice line, carrying item, unit and store keys with display names,
 * quantities, prices, costs, optional notes, and batch and serial lists.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// The three tracking flags default to false, so callers may omit them.
/// </summary>
public sealed record InvoiceLineDto(
    int     DetailID,
    int     ItemUnitID,
    string  ItemName,
    string  ItemCode,
    string  UnitName,
    int     StoreID,
    string  StoreName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal Total,
    decimal Cost,
    decimal TotalCost,
    string? Notes,
    List<InvoiceLineBatchDto>  Batches,
    List<InvoiceLineSerialDto> Serials,
    bool    RequireBatchNo  = false,
    bool    RequireSerial   = false,
    bool    TrackExpiry     = false
);
