/*
 * Immutable positional records that carry dashboard data: metric cards, attendance counts, quick
 * actions, recent enrollments, outstanding installments and per-month totals, with dates held as
 * preformatted strings.
 */
namespace TeldaLio.Web.Services;
public sealed record DashMetric(string Title, string Value, string Hint, string Tone);
/// <summary>
/// Percentage is passed in as given; nothing here derives it from the four counts.
/// </summary>
public sealed record DashAttendance(int Present, int Absent, int Late, int Excused, decimal Percentage);
public sealed record DashQuickAction(string Title, string Description, string Target, string Icon);
public sealed record DashEnrollment(string StudentName, string GradeName, string SectionName, string EnrollmentDate, string Status);
public sealed record DashInstallment(string StudentName, string FeeName, string DueDate, decimal RemainingAmount, string Status);
/// <summary>
/// Each record pairs one month label with that month's collected and due amounts.
/// </summary>
public sealed record DashMonthData(string Label, decimal Collections, decimal Due);
