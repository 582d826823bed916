/*
 * Immutable records carry exam data: one saves an exam, one changes its kind, and one holds a
 * single student's grade on an exam.
 */
namespace TeldaLio.Web.Services;

/// <summary>
/// ExamRound defaults to 1 and ExamKind to null when a caller omits them; ClassID, SectionID and
/// SubjectID may be null.
/// </summary>
public sealed record SaveExamRequest(
    int ExamTermID, int AcademicYearID,
    int? ClassID, int? SectionID, int? SubjectID,
    string ExamCode, string ExamName, DateTime ExamDate, TimeSpan StartTime,
    int DurationMinutes, decimal MaxGrade, decimal MinPassGrade, string? Notes,
    int ExamRound = 1, string? ExamKind = null);

public sealed record ChangeExamKindRequest(string ExamKind);

/// <summary>
/// Score is nullable, so a grade row can exist without a score; IsExcused defaults to false when
/// not given.
/// </summary>
public sealed record ExamGradeItem(
    int GradeID, int ExamID, int StudentID,
    string StudentCode, string StudentName,
    decimal? Score, bool IsAbsent, decimal MaxGrade,
    decimal MinPassGrade, bool IsPassed, string? Notes, string EnteredByName,
    bool IsExcused = false);
