/*
 * Positional record holding an academic year, an array of day numbers, two nullable per-day limits
 * and two flags.
 */
namespace TeldaLio.Web.Controllers.School;

public sealed record GenerateScheduleRequest(
    int AcademicYearID,
    int[] Days,
    int? MaxSameSubjectPerDay,
    int? MaxPeriodsPerTeacherPerDay,
    bool AssignRooms,
    bool ReplaceExisting);
