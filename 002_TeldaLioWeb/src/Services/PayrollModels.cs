using System.Text.Json.Serialization;

namespace TeldaLio.Web.Services;

/// <summary>
/// A payroll run header for one period and academic year.
/// </summary>
public sealed record PayrollRunItem(
    int RunID,
    int AcademicYearID,
    string YearName,
    string RunTitle,
    int PayrollMonth,
    int PayrollYear,
    int WorkingDays,
    string Status,
    decimal TotalGross,
    decimal TotalDeductions,
    decimal TotalNet,
    string? Notes,
    int? RegHeadID,
    DateTime? PostedAt,
    DateTime CreatedAt,
    int LineCount);

/// <summary>
/// A run header plus its per-employee lines.
/// </summary>
public sealed record PayrollRunDetail(PayrollRunItem Header, IReadOnlyList<PayrollLineItem> Lines);
