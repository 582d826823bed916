/*
 * Immutable records for study-plan summaries, the requests that save stage days, subject rules,
 * staff rules and plan lines, the request that applies a plan, and its result; they hold data
 * only.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Services.School;

public sealed record StudyPlanLine(int SubjectID, string SubjectName, int WeeklyPeriods);

public sealed record StudyPlanGrade(
    int GradeID,
    string GradeName,
    int Sections,
    int PlanLines,
    int PlanPeriods);

public sealed record SaveStageDaysRequest(int StageID, List<StageDayRule> Days);
public sealed record SaveSubjectRuleRequest(int? MaxPerDay, string TimePreference);
public sealed record SaveStaffRuleRequest(
    int? MaxPeriodsPerDay,
    List<StaffAvailabilityItem> Unavailable);
public sealed record SaveStudyPlanRequest(List<StudyPlanLine> Lines);
/// <summary>
/// GradeID is nullable, so a request can leave the grade unset.
/// </summary>
public sealed record ApplyStudyPlanRequest(
    int AcademicYearID,
    int? GradeID,
    bool ReplaceSectionPlan,
    bool AssignTeachers);

public sealed record ApplyStudyPlanResult(
    int Sections,
    int Lines,
    int Unassigned,
    IReadOnlyList<string> Warnings);
