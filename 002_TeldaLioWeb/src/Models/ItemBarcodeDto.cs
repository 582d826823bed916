namespace TeldaLio.Web.Models;

// One barcode of an item unit; a unit may carry several barcodes.
public sealed record ItemBarcodeDto(
    int ItemUnitBarcodeID,
    int ItemUnitID,
    string Barcode,
    bool IsPrimary,          // the barcode shown by default for this unit
    bool IsActive,
    string? Notes);
