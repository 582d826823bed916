/*
 * Immutable records for exam terms: one describes a stored term for display, the other carries the
 * fields a caller can set when saving.
 */
namespace TeldaLio.Web.Services;

public sealed record ExamTermItem(
    int ExamTermID,
    int AcademicYearID,
    string YearName,
    string TermCode,
    string TermName,
    DateTime StartDate,
    DateTime EndDate,
    bool IsActive,
    bool IsLocked,
    int   ExamsCount,
    string? Notes);

/// <summary>
/// Lacks ExamTermID, YearName, IsLocked and ExamsCount.
/// </summary>
public sealed record SaveExamTermRequest(
    int    AcademicYearID,
    string TermCode,
    string TermName,
    DateTime StartDate,
    DateTime EndDate,
    bool   IsActive,
    string? Notes);
