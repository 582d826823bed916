/*
 * Flattens one item into a summary row, giving category name, unit count and total stock instead
 * of nested lists.
 */
namespace TeldaLio.Web.Models
{
    public sealed record ItemListItem(int ItemID, string? ItemCode, string ItemName, string? ItemNameLatin, bool UseLatinNameAsDefault, int? CategoryID, string? CategoryName, int ItemType, bool IsActive, string? ItemImagePath, int UnitsCount, decimal TotalStock);
}
