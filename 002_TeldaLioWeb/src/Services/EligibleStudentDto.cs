/*
 * Immutable record holding one student's codes, names, grade and section placement,
 * PreviousDistribCount and alert flag.
 */
namespace TeldaLio.Web.Services;

/// <summary>
/// AccountID is nullable, so a student row can carry no account.
/// </summary>
public sealed record EligibleStudentDto(
    int StudentID,
    string StudentCode,
    string FullNameAr,
    int? AccountID,
    string GradeName,
    string SectionName,
    int GradeID,
    int SectionID,
    int PreviousDistribCount,
    bool HasAlert
);
