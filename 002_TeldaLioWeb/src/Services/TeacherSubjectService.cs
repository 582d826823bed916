/*
 * Defines records for teacher subject assignments: a read item that pairs each ID with its code or
 * name, and a save request.
 */
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services
{
    // ── DTOs ──
    public sealed record TeacherSubjectItem(
        int TeacherSubjectID, int StaffID, int SubjectID,
        string SubjectCode, string SubjectName,
        int? AcademicYearID, string? YearName,
        int? GradeID, string? GradeName,
        int? ClassID, string? ClassName,
        int? SectionID, string? SectionName,
        bool IsPrimaryTeacher
    );

    /// <summary>
    /// Unlike TeacherSubjectItem, this has no TeacherSubjectID, StaffID or display names, only IDs
    /// and the primary-teacher flag.
    /// </summary>
    public sealed record SaveTeacherSubjectRequest(
        int SubjectID,
        int? AcademicYearID, int? GradeID, int? ClassID, int? SectionID,
        bool IsPrimaryTeacher
    );
}
