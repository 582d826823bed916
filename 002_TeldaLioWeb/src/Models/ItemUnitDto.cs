/*
 * Immutable record describing one packing unit of an item, with its prices, an optional single
 * barcode, descriptive attributes, and per-unit expiry, batch and serial settings.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// Further barcodes for a unit travel separately as ItemBarcodeDto records that carry the same
/// ItemUnitID.
/// </summary>
public sealed record ItemUnitDto(
    int ItemUnitID,
    long ItemUnitRef,
    int ItemID,
    int UnitID,
    string UnitName,
    decimal UnitFactory,
    string? Barcode,
    string? Color,
    string? Size,
    decimal? SalePrice1,
    decimal? SalePrice2,
    decimal? SalePrice3,
    decimal? SalePrice4,
    decimal? PurPrice,
    bool IsDefault,
    string? Notes,
    // Expiry/per-sale-detail settings, held per packing unit
    bool TrackExpiry,
    bool RequireBatchNo,
    bool RequireSerial,
    int? DefaultShelfLifeDays);
