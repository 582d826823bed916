namespace TeldaLio.Web.Services.School;

/// <summary>
/// توصیف گواهینامهٔ پایان دورهٔ آموزشگاهی.
/// </summary>
/// <param name="StudentID">شناسهٔ دانشجو</param>
/// <param name="StudentName">نام و نام خانوادگی دانشجو</param>
/// <param name="CourseName">عنوان کتاب/دورهٔ پایان یافته</param>
/// <param name="CourseCode">کد کتاب/دوره</param>
/// <param name="CompletionDate">تاریخ پایان دوره</param>
/// <param name="FinalGrade">نمرهٔ نهایی</param>
/// <param name="SessionsDone">تعداد جلسات تکمیل شده</param>
/// <param name="CompletionPct">درصد تکمیل</param>
public sealed record CourseCompletionCert(
    int StudentID,
    string StudentName,
    string CourseName,
    string CourseCode,
    DateOnly CompletionDate,
    string FinalGrade,
    int SessionsDone,
    decimal CompletionPct);
