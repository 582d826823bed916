using System.ComponentModel.DataAnnotations;
namespace TeldaLio.Web.Models;
/// <summary>
/// درخواست ویرایش پروفایل دانش‌آموز — نسخهٔ کامل پرونده
/// </summary>
public sealed record UpdateStudentRequest(
    string FullNameAr,
    string Gender,
    DateTime? BirthDate,
    string? Phone,
    string? Address,
    string? GuardianName,
    string? GuardianPhone,
    string? RelationType,
    string Status,
    string? StudentCode = null,
    bool RegenerateStudentCode = false,
    int? GuardianID = null,
    string? PhotoPath = null,
    string? ExamNumber = null,
    string? RegistryNumber = null,
    string? BirthPlace = null,
    string? MotherName = null,
    string? NationalIdDocPath = null,
    string? ResidenceDocPath = null,
    string? PassportDocPath = null,
    string? EducationApprovalDocPath = null,
    int? CurrentGradeId = null,
    string? AdmissionSerial = null,
    int EnrollmentYear = 0,
    string? AdmissionNumberPrefix = null,
    int? SelectedAdmissionProfileIndex = null,
    string? EnrollmentNumberPrefix = null,
    bool? AdmissionLocked = null);

/// <summary>
/// قالب و پیش‌نمایش کدگذاری دانش‌آموز
/// </summary>
public sealed record StudentNumberingPolicy(
    string Template,
    bool AllowManual,
    bool ResetYearly,
    string Preview,
    string TemplateHelp)
{
    public const string TemplateKey = Services.StudentService.NumberTemplateSettingKey;
    public const string ResetYearlyKey = Services.StudentService.ResetStudentNumberYearlySettingKey;
    public const string CreateDraftsKey = Services.StudentService.AllowManualNumberSettingKey;
    public const string DefaultTemplate = Services.StudentService.DefaultStudentNumberTemplate;
}

/// <summary>
/// نتیجهٔ عمل واحد ثبت دانش‌آموز + ثبت‌نام + پذیرش اکانت پولی + پرداخت اولیه
/// </summary>
public sealed record CreateStudentResult(
    int StudentID,
    int? GuardianID,
    int? EnrollmentID,
    int AccountID,
    string AccountCode,
    string StudentCode,
    string Message,
    int? ReceiptID = null,
    string? ReceiptCode = null,
    decimal? PaidAmount = null)
{
    public bool Success => StudentID > 0;
    public string? Error { get; init; }
}
