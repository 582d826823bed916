namespace TeldaLio.Web.Services.School;

/// <summary>ردیف کتاب‌خانه درسی</summary>
public sealed record CourseRow(
    int      CourseID,
    string   CourseName,
    string?  CourseCode,
    string?  Description,
    decimal? DurationHours,
    int?     SessionCount,
    decimal? PricePerSession,
    decimal? PricePackage,
    string?  Level,
    bool     IsActive
);

/// <summary>ردیف ثبت‌نام دانش‌آموز در دوره</summary>
public sealed record CourseEnrollRow(
    int      EnrollID,
    int      StudentID,
    string   StudentName,
    string   StudentCode,
    int      CourseID,
    string   CourseName,
    string   TeacherName,
    DateOnly EnrollDate,
    string?  PricingType,
    int?     TotalSessions,
    int      SessionsDone,
    decimal  AgreedPrice,
    decimal  PaidAmount,
    decimal  Balance,
    string   Status,
    decimal  CompletionPct,
    string?  FinalGrade,
    string?  Notes
);
