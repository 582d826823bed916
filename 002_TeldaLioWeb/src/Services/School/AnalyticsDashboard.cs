/*
 * Immutable records shaping analytics dashboard data: labelled monthly and daily series plus
 * student, grade, fee and revenue figures.
 */
namespace TeldaLio.Web.Services.School;

public sealed record MonthSeries(string Label, decimal Value);
public sealed record DaySeries(string Label, decimal Pct);

/// <summary>
/// Record equality compares the list references, not the contents of the lists.
/// </summary>
public sealed record AnalyticsDashboard(
    IReadOnlyList<MonthSeries> EnrollmentTrend,
    IReadOnlyList<MonthSeries> CollectionTrend,
    IReadOnlyList<DaySeries> AttendanceTrend,
    IReadOnlyList<AtRiskStudent> AtRiskStudents,
    IReadOnlyList<GradePerf> GradePerformance,
    FeeCollectionKpi FeeKpi,
    decimal RevenueNextMonthPrediction,
    string Currency);
