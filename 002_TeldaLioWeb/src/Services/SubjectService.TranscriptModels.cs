/*
 * Holds transcript data records: a grade-scale entry pairing a minimum with a label, and one
 * subject's exam result line.
 */
namespace TeldaLio.Web.Services;

public sealed partial class SubjectService
{
}

/// <summary>One entry in the grade scale shown to admins / students.</summary>
public sealed record GradeScaleEntry(decimal Min, string Label);

/// <summary>
/// Trailing parameters default to round 1, with no coursework or final-exam split and no excused,
/// deferred or incomplete flag.
/// </summary>
public sealed record TranscriptSubjectLine(int SubjectID, string SubjectName, string ExamName, string TermName, decimal? Score, decimal MaxGrade, decimal MinPassGrade, bool IsAbsent, bool IsPassed, decimal Percentage, int ExamRound = 1, decimal? Coursework = null, decimal? FinalExam = null, string? ExamKind = null, bool IsExcused = false, bool IsDeferred = false, bool IsIncomplete = false);
