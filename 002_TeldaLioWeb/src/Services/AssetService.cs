
/*
 * Immutable request records that carry the data for saving a plan with its numbered item lines,
 * and for running a distribution for a set of student IDs on a given date.
 */
namespace TeldaLio.Web.Services;

// ─── Request Models ──────────────────────────────────────────

public sealed record SaveDistributionPlanRequest(
    string? PlanName, int AcademicYearID, string PlanType,
    string DistributionMode, int MaxDistributions, bool AlertOnExceed,
    int? RevenueAccID, int? DefaultStoreID, int? DefaultCashBoxID,
    string? AppliesTo, string? GradeIDs, string? SectionIDs,
    string? Notes, bool IsActive,
    IReadOnlyList<SaveDistributionPlanItemRequest> Items);

/// <summary>
/// One item line of a plan. PlanItemID is nullable, so a line can be sent without an existing ID.
/// </summary>
public sealed record SaveDistributionPlanItemRequest(
    int? PlanItemID, int ItemUnitID, decimal QtyPerStudent,
    decimal UnitPrice, string? DisplayName, int? StoreID, int LineNo);

/// <summary>
/// ItemOverrides defaults to null, so callers may leave it out.
/// </summary>
public sealed record ExecuteDistributionRequest(
    int PlanID, int[] StudentIDs, DateTime DistributionDate,
    bool IgnoreAlerts, string? ReceivedBy, string? Notes,
    IReadOnlyList<StudentItemOverride>? ItemOverrides = null);
