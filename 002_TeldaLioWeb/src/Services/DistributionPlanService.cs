/*
 * Immutable records that carry a distribution plan's settings, its account, store and cash box
 * references, and its list of item lines, each with quantity per student and unit price.
 */
namespace TeldaLio.Web.Services;

/// <summary>
/// StoreID and StoreName are nullable, so an item line may carry no store.
/// </summary>
public sealed record DistributionPlanItemDto(
    int PlanItemID, int ItemUnitID, string? ItemName, string? UnitName,
    string? Barcode, decimal QtyPerStudent, decimal UnitPrice,
    string? DisplayName, int? StoreID, string? StoreName, int LineNo);

/// <summary>
/// Items is exposed as a read-only list of the item records above.
/// </summary>
public sealed record DistributionPlanDetail(
    int PlanID, string PlanName, int AcademicYearID, string PlanType,
    string DistributionMode, int MaxDistributions, bool AlertOnExceed,
    int? RevenueAccID, string? RevenueAccName,
    int? DefaultStoreID, string? DefaultStoreName,
    int? DefaultCashBoxID, string AppliesTo,
    string? GradeIDs, string? SectionIDs, string? Notes,
    bool IsActive,
    IReadOnlyList<DistributionPlanItemDto> Items);
