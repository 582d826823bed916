/*
 * Positional record for one schedule entry: the ID, section, subject, staff and room are nullable,
 * while the day number and PeriodID are plain ints.
 */
namespace TeldaLio.Web.Controllers.School;

public sealed record SaveScheduleEntryRequest(
    int? ScheduleID,
    int AcademicYearID,
    int? SectionID,
    int? SubjectID,
    int? StaffID,
    int? RoomID,
    int DayOfWeekNo,
    int PeriodID);
