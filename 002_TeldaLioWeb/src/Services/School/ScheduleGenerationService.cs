/*
 * Positional records holding schedule data: a lesson to be scheduled, a timetable slot, a lesson
 * placed in a slot, and a lesson left unplaced with its remaining hours and a reason.
 */
namespace TeldaLio.Web.Services.School;

public sealed record LessonDemand(int SectionID, string SectionName,
    int SubjectID, string SubjectName, int StaffID, string StaffName, int ClassID);

public sealed record SlotRef(int DayOfWeekNo, int PeriodID, int PeriodOrder, string PeriodName);

/// <summary>
/// RoomID and RoomName are nullable, so a placed lesson can exist without an assigned room.
/// </summary>
public sealed record PlacedLesson(int SectionID, string SectionName, int ClassID,
    int SubjectID, string SubjectName, int StaffID, string StaffName,
    int? RoomID, string? RoomName,
    int DayOfWeekNo, int PeriodID, string PeriodName);

public sealed record UnplacedLesson(string SectionName, string SubjectName,
    string StaffName, int RemainingHours, string Reason);
