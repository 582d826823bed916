/*
 * Immutable records that only carry values, with no logic: a teacher's dashboard (staff, year,
 * assignments, timetable, summary counts), plus per-student, per-stage weekday-rule and period
 * shapes.
 */
namespace TeldaLio.Web.Services.School;

public sealed record TeacherStats(int SubjectCount, int ClassCount, int StudentCount, int TotalWeeklyHours);

public sealed record TeacherDashboardData(
    StaffInfo Staff,
    int YearID,
    IReadOnlyList<TeacherAssignment> Assignments,
    IReadOnlyList<TimetableEntry> Timetable,
    TeacherStats Stats);

public sealed record TeacherClassStudent(
    int EnrollmentID,
    int StudentID,
    string FullName,
    string StudentCode,
    string SectionName);

public sealed record StageDayRule(int StageID, int DayOfWeekNo, int PeriodsCount);

public sealed record StagePeriodsView(int StageID, string StageName, IReadOnlyList<StageDayRule> Days);

/// <summary>
/// Start and end times are plain strings here, so nothing in this record parses or checks them.
/// </summary>
public sealed record PeriodView(
    int PeriodID,
    string PeriodName,
    int PeriodOrder,
    string StartTime,
    string EndTime,
    int BreakAfterMinutes);
