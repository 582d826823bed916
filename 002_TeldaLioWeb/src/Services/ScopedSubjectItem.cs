/*
 * Declares immutable positional records for subject and curriculum data: a subject with its grade
 * limits, staff and weekly hours, plus the request, count result and bulk line shapes used when
 * seeding curricula.
 */
using System.Text.Json;
using TeldaLio.Web.Models;
using MySqlConnector;


namespace TeldaLio.Web.Services;

/// <summary>
/// Optional trailing parameters default to no notes, ministry standard true and no advisory.
/// </summary>
public sealed record ScopedSubjectItem(
    int SubjectID,
    string SubjectCode,
    string SubjectName,
    decimal MaxGrade,
    decimal MinPassGrade,
    int? StaffID,
    string StaffName,
    int WeeklyHours,
    bool IsAssignedToClass,
    string SubjectType,
    bool IsPrimary1To3,
    string? Notes = null,
    bool IsMinistryStandard = true,
    string? MinistryAdvisory = null);
    // ── Request / Response Models ────────────────────────────────────────

    public sealed record SeedCurriculumRequest(
        int AcademicYearID,
        int? GradeID = null);

    /// <summary>
    /// Holds three counts only.
    /// </summary>
    public sealed record SeedCurriculumResult(
        int GradesSeeded,
        int SubjectsCreatedOrUpdated,
        int StudyPlansConfigured);

    /// <summary>
    /// Lines that omit values get 4 weekly periods, type "Required", no staff or custom grades, and
    /// UseTemplatePeriods true.
    /// </summary>
    public sealed record BulkSubjectDefinitionLine(
        string SubjectCode,
        string SubjectName,
        int WeeklyPeriods = 4,
        string SubjectType = "Required",
        int? DefaultStaffID = null,
        decimal? CustomMaxGrade = null,
        decimal? CustomMinPassGrade = null,
        bool UseTemplatePeriods = true);
