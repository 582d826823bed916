namespace TeldaLio.Web.Services
{
    /// <summary>A student's raw exam score for a single subject (before promotion logic).</summary>
    public sealed record RawExamResult(
        int SubjectID, string SubjectName,
        decimal? Score, decimal MaxGrade, decimal MinPassGrade,
        bool IsAbsent, int ExamRound,
        string ExamName = "", string TermName = "",
        string SubjectType = "Required",
        string? ExamKind = null,
        bool IsExcused = false,
        DateTime? ExamDate = null);

    /// <summary>Computed pass/fail result for one subject after promotion logic.</summary>
    public sealed record SubjectOutcome(
        int SubjectID, string SubjectName,
        decimal? Score, decimal MaxGrade, decimal MinPassGrade,
        bool IsAbsent, bool IsPassed, decimal Percentage,
        int ExamRound, string ExamName, string TermName,
        int LastRoundSat = 0,
        bool IsActivity = false,
        decimal? Coursework = null,
        decimal? FinalExam = null,
        bool IsDeferred = false,
        bool IsIncomplete = false,
        bool WasDeferred = false);
}
