/*
 * Bundles one item's fields with its units, barcodes, unit prices, account settings and store
 * levels; record equality compares those lists by reference.
 */
namespace TeldaLio.Web.Models
{
    public sealed record ItemDetails(int ItemID, string? ItemCode, string ItemName, string? ItemNameLatin, bool UseLatinNameAsDefault, int? CategoryID, int ItemType, bool IsActive, string? ItemImagePath, List<ItemUnitDto> Units, List<ItemBarcodeDto> Barcodes, List<ItemUnitPriceDto> Prices, ItemAccountSettingsDto AccountSettings, List<ItemStoreLevelDto> StoreLevels);
}
