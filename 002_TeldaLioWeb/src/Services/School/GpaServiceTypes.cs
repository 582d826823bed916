namespace TeldaLio.Web.Services.School;

/// <summary>Student GPA overview</summary>
public sealed record StudentGpaSummary(
    int StudentID, string StudentName,
    IReadOnlyList<SemesterGpa> Semesters,
    decimal CumulativeGpa,
    int TotalCreditsAttempted, int TotalCreditsEarned
);

/// <summary>GPA scale row</summary>
public sealed record GpaScaleRow(int ScaleID, decimal MinScore, string LetterGrade,
    decimal GradePoints, bool IsPassing);

/// <summary>Course registration row</summary>
public sealed record CourseRegRow(
    int RegID, int StudentID, string StudentName, string StudentCode,
    int SubjectID, string SubjectName, string SubjectCode,
    string SubjectType, int SemesterNo, int CreditHours,
    string RegStatus, decimal? FinalScore, string? LetterGrade,
    decimal? GradePoints, bool? IsPassed, string? Notes, bool IsReplaced = false);
