/*
 * Immutable records for teachers, staff details, class-subject assignments and timetable slots;
 * they hold data only and compare by value.
 */
namespace TeldaLio.Web.Services.School;

public sealed record TeacherOption(int StaffID, string FullName, string StaffCode, string JobTitle);

public sealed record StaffInfo(int StaffID, string FullName, string StaffCode, string StaffType, string? Email, string? Phone, string? Specialization);

/// <summary>
/// ClassID, SectionID and GradeID are nullable, so an assignment can carry grade, class and section
/// names without the matching IDs.
/// </summary>
public sealed record TeacherAssignment(int ClassSubjectID, string GradeName, string ClassName, string SectionName, string SubjectCode, string SubjectName, int WeeklyHours, bool IsRequired, int? ClassID, int? SectionID, int? GradeID);

public sealed record TimetableEntry(int EntryID, int DayOfWeek, int PeriodNumber, string? StartTime, string? EndTime, string? SubjectName, string? ClassName, string? SectionName, string? RoomName);
