namespace TeldaLio.Web.Services.School;

using System.Text.Json.Serialization;

/// <summary>
/// Each candidate is a student currently enrolled in the source year. We expose enough context for the operator
/// to make a decision (review the average, attendance, and prior flags) before committing.
/// </summary>
/// <param name="StudentID">Stable student id.</param>
/// <param name="StudentName">Persian full name for display.</param>
/// <param name="GradeName">Current grade name, used as a hint when the operator does not override.</param>
/// <param name="ClassName">Current class name, used as a hint when the operator does not override.</param>
/// <param name="SectionName">Current section name, used as a hint when the operator does not override.</param>
/// <param name="EnrollmentID">Source-year enrollment id.</param>
/// <param name="EnrollmentStatus">Existing enrollment status.</param>
/// <param name="AvgScore">Student-wide mean score within the source year (null when missing).</param>
/// <param name="PassedAll">True when every recorded exam in the source year was passed.</param>
/// <param name="AbsenceDays">Number of absent days in the source year.</param>
/// <param name="AlreadyEnrolledNextYear">True when the student already has an enrollment row in the target year.</param>
/// <param name="FinalStatus">
/// Operator's resolved new status. <c>null</c> leaves the decision to the automatic rules.
/// </param>
/// <param name="FinalLabel">
/// Optional human-readable label for the student's final status.
/// </param>
public sealed record PromotionCandidate(
    int StudentID,
    string StudentName,
    string GradeName,
    string ClassName,
    string SectionName,
    int EnrollmentID,
    string EnrollmentStatus,
    decimal? AvgScore,
    bool PassedAll,
    int AbsenceDays,
    bool AlreadyEnrolledNextYear,
    string? FinalStatus = null,
    string? FinalLabel = null);

/// <summary>
/// Inbound payload for a promotion transaction. The target placement is optional: null fields mean
/// "no override." The student-id list lets the operator hand-pick individuals before committing.
/// </summary>
/// <param name="SourceYearID">AcademicYearID we are promoting from.</param>
/// <param name="TargetYearID">AcademicYearID we are promoting into.</param>
/// <param name="TargetGradeID">Optional grade override applied uniformly. Null preserves the student's own grade.</param>
/// <param name="TargetClassID">Optional class override applied uniformly. Null preserves the student's own class.</param>
/// <param name="TargetSectionID">Optional section override applied uniformly. Null preserves the student's own section.</param>
/// <param name="StudentIDs">Optional subset to act on. Null/empty means "all candidates."</param>
/// <param name="Reason">Operator-supplied justification for the audit trail.</param>
public sealed record PromotionRequest(
    int SourceYearID,
    int TargetYearID,
    int? TargetGradeID,
    int? TargetClassID,
    int? TargetSectionID,
    IReadOnlyList<int>? StudentIDs,
    string? Reason);

/// <summary>
/// Outcome envelope for the one-shot batch transition.
/// </summary>
/// <param name="Promoted">Number of students promoted.</param>
/// <param name="Skipped">Number of candidates skipped.</param>
/// <param name="Errors">Per-student diagnostics.</param>
public sealed record PromotionResult(
    int Promoted,
    int Skipped,
    IReadOnlyList<string> Errors);
