/*
 * Immutable records holding a school summary: per-grade enrollment counts, staff details with
 * leave status, and leave periods, bundled into one form whose year name may be null.
 */
namespace TeldaLio.Web.Services.School;

public sealed record GradeCount(
    string GradeName, int Sections, int Students, int Males, int Females);

public sealed record StaffBrief(
    string FullName, string StaffType, string StaffTypeName, string JobTitle,
    string? Qualification, string? Specialty, string? Gender, string? Phone,
    string? Address, DateTime? BirthDate, DateTime? FirstAppointment,
    DateTime? SchoolStartDate, bool OnLeave, string? LeaveName);

/// <summary>
/// Days is a stored value; nothing here derives it from FromDate and ToDate.
/// </summary>
public sealed record LeaveBrief(
    string FullName, string LeaveName, DateTime FromDate, DateTime ToDate,
    int Days, string? Reason);

public sealed record SchoolInfoForm(
    string? YearName,
    IReadOnlyList<GradeCount> Grades,
    IReadOnlyList<StaffBrief> Staff,
    IReadOnlyList<LeaveBrief> Leaves);
