/*
 * Carries point-of-sale shift state for one machine and user: the current shift and its totals,
 * the cash boxes, and whether a shift may open.
 */
namespace TeldaLio.Web.Models.Pos;

public sealed record PosShiftContextDto(
    PosShiftDto?             CurrentShift,
    PosShiftTotalsDto?       CurrentTotals,
    IReadOnlyList<PosCashBoxDto> CashBoxes,
    int?                     SuggestedCashBoxID,
    string                   MachineName,
    string                   UserName,
    bool                     CanOpen,
    string?                  BlockReason,
    int?                     LockedCashBoxID = null);
