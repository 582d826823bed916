using System.Collections.Generic;

namespace TeldaLio.Web.Services.School;

/// <summary>One subject's rules for the rules page. <c>MaxPerDay</c> null = no cap.</summary>
public sealed record SubjectTimetableRule(int SubjectID, string SubjectName, int? MaxPerDay, string TimePreference);

/// <summary>One day/period unavailability entry with its reason.</summary>
public sealed record StaffAvailabilityItem(int DayOfWeekNo, int PeriodID, string Reason);

/// <summary>One teacher's per-staff rules (cap + unavailable slots).</summary>
public sealed record StaffTimetableRule(
    int StaffID,
    string FullName,
    string StaffType,
    string JobTitle,
    int? MaxPeriodsPerDay,
    IReadOnlyList<StaffAvailabilityItem> Unavailable);

/// <summary>
/// View for the timetable rules page: the periods, stages, subject rules and teacher rules.
/// </summary>
public sealed record TimetableRulesView(
    IReadOnlyList<PeriodView> Periods,
    IReadOnlyList<StagePeriodsView> Stages,
    IReadOnlyList<SubjectTimetableRule> Subjects,
    IReadOnlyList<StaffTimetableRule> Staff);
