using System.Security.Claims;

namespace TeldaLio.Web.Services;

/// <summary>
/// Fees-receivable summary card totals (above the table).
/// </summary>
public sealed record FeesReceivableSummary(
    decimal TotalDue,
    decimal TotalPaid,
    decimal TotalRemaining,
    decimal TotalDiscount = 0m);

/// <summary>
/// Page of fees-receivable report rows with the summary card.
/// </summary>
public sealed record FeesReceivableResult(
    IReadOnlyList<object> Items,
    int Total,
    int Page,
    int PageSize,
    FeesReceivableSummary Summary);

/// <summary>
/// One monthly collection row (per month and grade, with summary columns).
/// </summary>
public sealed record MonthlyCollectionRow(
    int Year,
    int Month,
    int GradeID,
    string GradeName,
    decimal Expected,
    decimal Collected,
    decimal Remaining,
    decimal CollectionRate,
    int StudentCount);

/// <summary>
/// Monthly collection report: per-month rows + grand totals.
/// </summary>
public sealed record MonthlyCollectionReport(
    int YearID,
    IReadOnlyList<MonthlyCollectionRow> Rows,
    decimal TotalExpected,
    decimal TotalCollected,
    decimal TotalRemaining,
    decimal TotalRate);

/// <summary>
/// Filter for the student financial summary report: academic year,
/// stage, grade, section, report type and an optional search query.
/// </summary>
public sealed record StudentFinancialSummaryFilter(
    int? AcademicYearID = null,
    int? StageID = null,
    int? GradeID = null,
    int? SectionID = null,
    string ReportType = "all_balances",
    string? Query = null);
