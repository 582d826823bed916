/*
 * Returns one saved sale line with item and unit names beside its quantity, price, discount and
 * line total.
 */
namespace TeldaLio.Web.Models.Pos;
public sealed record PosSavedLineDto(int ItemUnitID, string Name, string UnitName, decimal Quantity, decimal UnitPrice, decimal Discount, decimal LineTotal);
