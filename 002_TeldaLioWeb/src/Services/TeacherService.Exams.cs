/*
 * Declares an immutable record for one exam, holding its schedule, grade thresholds, lock flag and
 * grading counts, plus names of its term, year, class, section and subject.
 */
using System;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Class, section and subject IDs and names are nullable, and callers that omit the last two
/// arguments get ExamRound 1 and ExamKind "Other".
/// </summary>
public sealed record ExamItem(
    int ExamID, int ExamTermID,
    string TermName, int AcademicYearID, string YearName,
    int? ClassID, string? ClassName,
    int? SectionID, string? SectionName,
    int? SubjectID, string? SubjectName,
    string ExamCode, string ExamName,
    DateTime ExamDate, TimeSpan StartTime, int DurationMinutes,
    decimal MaxGrade, decimal MinPassGrade,
    bool IsLocked,
    int GradedCount, int TotalCount,
    string? Notes,
    int ExamRound = 1,
    string ExamKind = "Other");
