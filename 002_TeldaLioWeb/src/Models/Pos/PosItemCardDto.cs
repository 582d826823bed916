/*
 * Immutable record that carries one item unit's IDs, codes, unit factor, category, price, balance,
 * expiry and batch flags; Cost may be null.
 */
namespace TeldaLio.Web.Models.Pos;

public sealed record PosItemCardDto(int ItemUnitID, int ItemID, string Name, string ItemCode, string Barcode,
    string UnitName, decimal UnitFactor, int CategoryID, string CategoryName, decimal Price,
    decimal Balance, bool TrackExpiry, bool RequireBatchNo, decimal? Cost);
