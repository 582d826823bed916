/*
 * Immutable records carry one purchase order save: header fields plus its line items in Lines.
 */
namespace TeldaLio.Web.Services;

public sealed record SavePoRequest(
    long PoID,
    string PoCode,
    int PoType,
    string PoDate,
    int? AccID,
    int? StoreID,
    int? FiscalYearID,
    string? Notes,
    IReadOnlyList<SavePoLineRequest> Lines);

/// <summary>
/// Each entry gives one item unit's quantity, unit cost and discount.
/// </summary>
public sealed record SavePoLineRequest(
    int ItemUnitID,
    decimal Qty,
    decimal UnitCost,
    decimal Discount,
    string? Notes);
