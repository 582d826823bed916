/*
 * Groups a year, semester, grade, optional section, subject IDs and creator ID into one immutable
 * value.
 */
using TeldaLio.Web.Services.School;
using MySqlConnector;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// Record equality compares members by value, but compares SubjectIDs by list reference, not by
/// contents.
/// </summary>
public sealed record BulkRegisterRequest(
    int AcademicYearID,
    int SemesterNo,
    int GradeID,
    int? SectionID,
    IReadOnlyList<int> SubjectIDs,
    int CreatedBy);
