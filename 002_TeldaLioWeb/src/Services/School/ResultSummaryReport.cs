namespace TeldaLio.Web.Services.School
{
    /// <summary>
    /// One selectable grade level; GradeOrder is a plain int sort key kept apart from GradeID, and
    /// StageName carries the stage the grade belongs to.
    /// </summary>
    public sealed record GradeOption(int GradeID, string GradeName, int GradeOrder, string StageName);

    /// <summary>
    /// One row of the results sheet — a student with a score per subject
    /// plus the final columns: total, average, grade band, final status,
    /// exam/registry numbers and the delivery state with its timestamp.
    /// </summary>
    public sealed record ResultSheetStudent(
        int Seq, int StudentID, string StudentCode, string? ExamNumber,
        string? RegistryNumber, string FullName, string? Gender,
        IReadOnlyList<decimal?> Scores, IReadOnlyList<bool> Absent,
        decimal Total, decimal MaxTotal, decimal Average,
        string GradeLabel, string FinalStatus, string? FinalLabel,
        int FailedSubjects,
        bool Delivered, DateTime? DeliveredAt, string? ReceiverName,
        decimal Balance,
        IReadOnlyList<bool>? Deferred = null);

    /// <summary>Per-subject pass-rate stat.</summary>
    public sealed record SubjectStat(
        string SubjectName, int Examined, int Failed, decimal PassRate);
}
