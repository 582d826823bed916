using System.Text.Json.Serialization;

namespace TeldaLio.Web.Services;

/// <summary>
/// Transcript of one student for one academic year: subject lines, optional
/// exam lines, totals, overall result and class rank.
/// </summary>
public sealed record StudentTranscript(
    int StudentID, string StudentCode, string FullNameAr,
    int AcademicYearID, string YearName,
    string GradeName, string SectionName, string TermName,
    IReadOnlyList<TranscriptSubjectLine> Lines,
    decimal TotalScore, decimal TotalMax, decimal GrandPercentage,
    bool IsOverallPassed, string GradeLabel,
    int Rank, int TotalStudents, IraqiFinalResult? FinalResult = null,
    IReadOnlyList<TranscriptSubjectLine>? Exams = null,
    bool IsIncomplete = false);

/// <summary>
/// Cell-level detail for class transcript rows (per-subject score, absence,
/// deferral and incomplete markers, and configured max grade).
/// </summary>
public sealed record ClassTranscriptCell(
    string SubjectName, decimal? Score, decimal MaxGrade,
    bool IsAbsent, bool IsDeferred = false, bool IsIncomplete = false);
