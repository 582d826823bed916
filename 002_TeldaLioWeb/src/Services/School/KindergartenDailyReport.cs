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

/// <summary>One group of kindergarten skills.</summary>
public sealed record SkillCategory(int CategoryID, string CategoryName, string CategoryType, string? Icon, int DisplayOrder);

/// <summary>One skill of a category, with the ages it suits.</summary>
public sealed record SkillItem(int SkillID, int CategoryID, string SkillName, int? MinAge, int? MaxAge, int DisplayOrder);

/// <summary>A child's level (1-4) on one skill at a date.</summary>
public sealed record StudentSkillAssessment(
    int AssessmentID, int StudentID, int SkillID, string SkillName, string CategoryName, string? Icon,
    DateOnly AssessmentDate, int Level, string? Notes);

/// <summary>
/// A class activity of one day; a null ClassID or SectionID shares it with every class or section.
/// ActivityID 0 saves a new activity.
/// </summary>
public sealed record DailyActivity(
    int ActivityID, int AcademicYearID, int? ClassID, int? SectionID, DateOnly ActivityDate,
    string ActivityType, string Title, string? Description, string? Notes, string? Mood);

/// <summary>The actions the archive guard names when it refuses a write for an archived child.</summary>
public static class ArchiveArea
{
    public const string Assessment = "skill assessment";
    public const string DailyNote = "daily note";
}
