
namespace TeldaLio.Web.Services;

/// <summary>ملخص ولي الأمر: الطالب + الغياب + النتائج + المالية + آخر وصولات.</summary>
public sealed record ParentReportDto(
    StudentInfo Student,
    AttendanceSummary Attendance,
    IReadOnlyList<ExamTermGroup> ExamTerms,
    FinancialStatus Financial,
    IReadOnlyList<ReceiptLine> RecentReceipts);

/// <summary>بروفايل الطالب المرتبط بولي الأمر.</summary>
public sealed record StudentInfo(
    int StudentID,
    string StudentCode,
    string FullNameAr,
    string Phone,
    string Status,
    string GradeName,
    string SectionName,
    string YearName,
    string GuardianName,
    string GuardianPhone,
    string RelationType,
    DateTime EnrollmentDate);

/// <summary>ملخص الحضور.</summary>
public sealed record AttendanceSummary(
    int Total,
    int Present,
    int Absent,
    int Late,
    int Excused,
    double Percentage);

/// <summary>سطر اختبار مع حالة الغياب/درجة.</summary>
public sealed record ExamResultRow(
    string TermName,
    string SubjectName,
    string ExamName,
    decimal MaxGrade,
    decimal MinPassGrade,
    decimal? Score,
    bool IsAbsent);
