namespace TeldaLio.Web.Services.School;

/// <summary>گزارش روزانه مهدکودک.</summary>
public sealed record StudentDailyNote(
    int             NoteID,
    int             StudentID,
    DateOnly        NoteDate,
    string?         Mood,
    string?         Appetite,
    int?            NapMinutes,
    string?         Toileting,
    string?         BehaviorNote,
    string?         HealthNote,
    string?         AchievementNote,
    string?         ParentMessage,
    bool            SentToParent);

/// <summary>
/// Bundles one child's view for a single date; Note is null when no daily note exists for that
/// child and date, so consumers must handle a report with activities but no note.
/// </summary>
public sealed record KindergartenDailyReport(
    int                              StudentID,
    string                           StudentName,
    DateOnly                         ReportDate,
    IReadOnlyList<DailyActivity>     Activities,           // فعالیت‌های آموزشی
    StudentDailyNote?                Note,                 // گزارش روزانه
    IReadOnlyList<StudentSkillAssessment> RecentSkills);   // مهارت‌های بروز شده

/// <summary>
/// Carries no StudentID; the student must be supplied elsewhere.
/// </summary>
public sealed record SaveSkillRequest(
    int     SkillID, DateOnly AssessDate, int Level, string? Notes);

/// <summary>
/// Carries no NoteID or SentToParent, so saving a note cannot set either field from the request.
/// </summary>
public sealed record SaveDailyNoteRequest(
    int     StudentID, DateOnly NoteDate,
    string? Mood, string? Appetite, int? NapMinutes, string? Toileting,
    string? BehaviorNote, string? HealthNote, string? AchievementNote, string? ParentMessage);
