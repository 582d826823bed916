/*
 * Immutable record that pairs a category's ID and name with its item count.
 */
namespace TeldaLio.Web.Models.Pos;

public sealed record PosCategoryDto(int CategoryID, string CategoryName, int ItemCount);
