/*
 * Immutable positional records with value equality that carry grade and class data: save payloads,
 * a delete result, and class lookup and list rows.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// IsTerminal defaults to false, so five-argument constructions still compile and describe a
/// non-terminal grade.
/// </summary>
public sealed record SaveGradeRequest(
    int StageID,
    string GradeCode,
    string GradeName,
    int GradeOrder,
    bool IsActive,
    bool IsTerminal = false);

public sealed record DeleteGradeResult(
    string Action,
    string Message);

public sealed record ClassLookupItem(
    int ClassID,
    string ClassCode,
    string ClassName,
    string YearName,
    string GradeName,
    bool IsActive);

/// <summary>
/// GradeID and Capacity are nullable, so a row can lack either value.
/// </summary>
public sealed record ClassListItem(
    int ClassID,
    int AcademicYearID,
    string YearName,
    int? GradeID,
    string GradeName,
    string ClassCode,
    string ClassName,
    int? Capacity,
    bool IsActive,
    int SectionCount,
    int EnrollmentCount);

public sealed record SaveClassRequest(
    int AcademicYearID,
    int? GradeID,
    string ClassCode,
    string ClassName,
    int? Capacity,
    bool IsActive);
