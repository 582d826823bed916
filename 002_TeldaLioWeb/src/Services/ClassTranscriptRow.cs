namespace TeldaLio.Web.Services;

/// <summary>
/// One student's row in a class transcript. <see cref="Subjects"/> holds this student's
/// per-subject entries, with <c>null</c> where there is no entry for that subject.
/// </summary>
public sealed record ClassTranscriptRow(
    int Rank,
    int StudentID,
    string StudentCode,
    string FullNameAr,
    IReadOnlyList<ClassTranscriptCell?> Subjects,
    decimal TotalScore,
    decimal TotalMax,
    decimal Percentage,
    bool IsPassed,
    string GradeLabel,
    string? FinalStatus = null,
    string? FinalLabel = null,
    bool IsIncomplete = false);
