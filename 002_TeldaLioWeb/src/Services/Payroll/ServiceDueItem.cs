namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// One staff member whose time-based salary progression is due this month.
/// </summary>
public sealed record ServiceDueItem(
    int StaffId,
    string StaffCode,
    string FullName,
    int? GradeNo,
    int? StepNo,
    string Kind,
    string Label,
    DateTime? SinceDate);
