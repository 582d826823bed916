/*
 * Immutable records holding fee plan data: a list row with year, stage, grade and usage counts,
 * the fields needed to save a plan, and the outcome of a delete.
 */
namespace TeldaLio.Web.Models;

public sealed record FeePlanListItem(
    int FeePlanID,
    int AcademicYearID,
    string YearName,
    DateTime? StartDate,
    int? StageID,
    string StageName,
    int? GradeID,
    string GradeName,
    string PlanName,
    bool IsDefault,
    bool IsActive,
    decimal TotalAmount,
    int MaxInstallmentCount,
    string DuePolicy,
    int ContractCount,
    int StudentCount);

/// <summary>
/// Start date, stage and grade are nullable, so a save request may leave them unset.
/// </summary>
public sealed record SaveFeePlanRequest(
    int AcademicYearID,
    DateTime? StartDate,
    int? StageID,
    int? GradeID,
    string PlanName,
    decimal Amount,
    int InstallmentCount,
    string DuePolicy,
    bool IsDefault,
    bool IsActive);

public sealed record DeleteFeePlanResult(string Action, string Message);
