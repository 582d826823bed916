/*
 * Immutable record holding a subject's weekly hours; grade, class, section, staff, IsRequired and
 * Notes may be null.
 */
namespace TeldaLio.Web.Services;

public sealed record SaveClassSubjectRequest(
    int AcademicYearID,
    int? GradeID,
    int? ClassID,
    int? SectionID,
    int SubjectID,
    int? StaffID,
    int WeeklyHours,
    bool? IsRequired,
    string? Notes);
