/*
 * Bundles dashboard metrics, quick actions, attendance counts, the financial summary and two lists
 * typed as objects into immutable records compared by value.
 */
namespace TeldaLio.Web.Models;

public sealed record SchoolDashboard(
    IReadOnlyList<DashboardMetric> Metrics,
    IReadOnlyList<DashboardAction> QuickActions,
    DashboardAttendance Attendance,
    FinancialSummary Financial,
    IReadOnlyList<object> RecentEnrollments,
    IReadOnlyList<object> DueInstallments);

public sealed record DashboardAction(
    string Title,
    string Description,
    string Icon,
    string Target);

/// <summary>
/// Percentage is stored as passed in; this record does not derive it from the four counts.
/// </summary>
public sealed record DashboardAttendance(
    int Present,
    int Absent,
    int Late,
    int Excused,
    double Percentage);
