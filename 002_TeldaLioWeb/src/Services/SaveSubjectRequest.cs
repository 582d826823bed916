namespace TeldaLio.Web.Services;

/// <summary>
/// SubjectCode, StageID, GradeID, IsActive and Notes may be null; SubjectType defaults to null when omitted.
/// </summary>
public sealed record SaveSubjectRequest(
    string? SubjectCode,
    string SubjectName,
    int? StageID,
    int? GradeID,
    decimal MaxGrade,
    decimal MinPassGrade,
    bool? IsActive,
    string? Notes,
    string? SubjectType = null);
