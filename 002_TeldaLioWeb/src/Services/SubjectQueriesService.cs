/*
 * Defines immutable records for subject data: a subject list row with a HasRelations flag and a
 * SubjectType that defaults to "Required", a class-subject row for one academic year whose grade,
 * class, section and staff fields are nullable, and a compact per-subject line.
 */
using TeldaLio.Web.Data;
using MySqlConnector;
namespace TeldaLio.Web.Services;
/// <summary>سطر جدول درس.</summary>
public sealed record SubjectListItem(
    int SubjectID,
    string SubjectCode,
    string SubjectName,
    int? StageID,
    string? StageName,
    int? GradeID,
    string? GradeName,
    decimal MaxGrade,
    decimal MinPassGrade,
    bool IsActive,
    string? Notes,
    bool HasRelations,
    string SubjectType = "Required");
/// <summary>سطر درس در کلاس برای یک سال تحصیلی.</summary>
public sealed record ClassSubjectRow(
    int ClassSubjectID,
    int AcademicYearID,
    int? GradeID,
    string? GradeName,
    int? ClassID,
    string? ClassName,
    int? SectionID,
    string? SectionName,
    int SubjectID,
    string SubjectCode,
    string SubjectName,
    int? StaffID,
    string? StaffName,
    int WeeklyHours,
    bool IsRequired,
    string? Notes);
/// <summary>
/// Holds a subject, an optional staff member and weekly hours. A caller that leaves out IsRequired
/// gets true.
/// </summary>
public sealed record BulkSubjectLine(int SubjectID, int? StaffID, int WeeklyHours, bool IsRequired = true);
