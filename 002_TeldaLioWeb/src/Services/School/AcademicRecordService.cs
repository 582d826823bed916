/*
 * Declares immutable records for per-semester GPA with its course rows, a student's graduation
 * progress, a program's graduation requirement, and a request to save a course's final score.
 */
using System.Collections.Generic;
using TeldaLio.Web.Data;
using Microsoft.Extensions.Configuration;

namespace TeldaLio.Web.Services.School;

public sealed record SemesterGpa(
    int AcademicYearID, string YearName, int SemesterNo,
    decimal GpaValue, int CreditsAttempted, int CreditsEarned,
    IReadOnlyList<CourseRegRow> Courses);

public sealed record GraduationProgress(
    int StudentID, string StudentName,
    int? ReqID, string ProgramName,
    int CreditsRequired, int CreditsEarned,
    decimal CompletionPct, decimal CumulativeGpa,
    decimal MinimumGpa, bool GpaOk, bool IsEligible);

public sealed record GradRequirement(
    int ReqID, int StageID, string ProgramName,
    int TotalCreditsRequired, decimal MinimumGPA, int? MaxYears, string? Notes);

/// <summary>
/// FinalScore is nullable, so a request can carry no score alongside the modifying user's ID.
/// </summary>
public sealed record SaveCourseGradeRequest(decimal? FinalScore, int ModifiedBy);
