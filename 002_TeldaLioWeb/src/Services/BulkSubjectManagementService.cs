/*
 * Immutable records carry one bulk subject definition for several grades and report counts of the
 * grades, subjects, study plans and section assignments affected.
 */
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// AcademicYearID may be null, and callers who omit the three flags get true for each.
/// </summary>
public sealed record BulkDefineSubjectsRequest(
    int? AcademicYearID, 
    int[] TargetGradeIDs, 
    List<BulkSubjectDefinitionLine> Subjects, 
    bool ApplyToStudyPlans = true, 
    bool ApplyToAllSections = true, 
    bool RespectMinistryGradeRules = true);

public sealed record BulkDefineSubjectsResult(
    int GradesProcessed, 
    int SubjectsCreatedOrUpdated, 
    int StudyPlansUpdated, 
    int SectionAssignmentsUpdated);
