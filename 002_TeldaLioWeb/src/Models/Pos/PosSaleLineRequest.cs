/*
 * Describes one sold item unit by quantity and unit price, with a discount defaulting to zero.
 */
namespace TeldaLio.Web.Models.Pos;
public record PosSaleLineRequest(int ItemUnitID, decimal Quantity, decimal UnitPrice, decimal Discount = 0m);
