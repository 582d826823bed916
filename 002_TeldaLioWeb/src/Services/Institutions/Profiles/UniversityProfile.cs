/*
 * Describes the university institution kind with literal identity properties, a feature set, two
 * term maps and a wizard preset, all fixed when the instance is built. Unlike the two center
 * profiles, it uses its own module key and names OfficialAuthority.HigherEducation. Its wizard
 * terms pass several key-shaped strings, such as institution.school and identity.code.default,
 * exactly as written, alongside a fee example of 1_500_000m.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Services.Institutions.Profiles;

/// <summary>دانشگاه — نوعی معتبر و تعریف‌شده (پایه: نوع اصلی/خصوصی).</summary>
public sealed class UniversityProfile : IInstitutionProfile
{
    public string Key => "university";
    public string TitleAr => "دانشگاه";
    public string Icon => "É";
    public string DescriptionAr => "رشته‌ها و گروه‌های پژوهشی با روند ثبت‌نام از قبل، شرایط پذیرش، عدد معدل، واحدها و قسط؛ مسیر آکادمیک تحصیلات تکمیلی — مجوز آزمون (سازمان سنجش) هم قابل ثبت است.";
    /// <summary>
    /// The literal "university_modules" also ends the Features list. Both places must be edited
    /// together so that ModuleFeature stays among the enabled features.
    /// </summary>
    public string ModuleFeature => "university_modules";
    public bool IsCommercial => false;
    public OfficialAuthority Official => OfficialAuthority.HigherEducation;

    /// <summary>
    /// Eleven keys are passed to CoreWith, adding academic_calendar, academic_kpis and
    /// award_ceremonies to the keys the center profiles pass.
    /// </summary>
    public IReadOnlySet<string> Features { get; } = InstitutionProfileRegistry.CoreWith(
        "apply_online",          // روند ثبت‌نام از قبل
        "installments",          // قسط / پرداخت مرحله‌ای
        "academic_calendar",     // تقویم نیمسال/سال
        "graduation_exam",       // پایان‌نامه / کنکور / امتحان تعیین درجه
        "verify_documents",      // گواهی تأیید
        "academic_kpis",         // عدد معدل، واحد گذرانده شده
        "award_ceremonies",      // مراسم مهمان
        "attendance_rules",      // حضور
        "discipline_incidents",  // انضباطی
        "compliance",            // گزارش الزامی
        "university_modules");

    /// <summary>
    /// unit, student.elementary, parent.father and score map to key-shaped strings. The class
    /// stores them as text and resolves nothing itself.
    /// </summary>
    public IReadOnlyDictionary<string, string> Terminology { get; } = new Dictionary<string, string>
    {
        ["institution.school"] = "دانشگاه",
        ["unit"] = "unit.hs.short",
        ["student.elementary"] = "student.default",
        ["parent.father"] = "parent.default",
        ["staff"] = "مسئول دانشگاه",
        ["guardian"] = "استاد راهنما",
        ["activity"] = "رشته/پژوهش",
        ["score"] = "score.default",
        ["identity.code"] = "کد دانشجویی / داوطلب",
        ["period.year"] = "نیمسال/سال تحصیلی",
        ["session"] = "جلسه"
    };

    /// <summary>
    /// TerminologyForms here has only twenty entries. It has none for institution.school,
    /// institution.schools, unit.elementary, unit.guidance, unit.hs, unit.hs.short,
    /// student.elementary or student.middle, so a lookup of those keys in this map finds no entry.
    /// </summary>
    public IReadOnlyDictionary<string, string> TerminologyForms { get; } = new Dictionary<string, string>
    {
        // مفهوم‌های جنسی‌دار: جنس در هر شکل.
        ["student.highschool"]  = "استاد",
        ["student.male"]        = "استاد راهنمای گروه",
        ["student.female"]      = "مسئول آموزش دانشگاه",
        ["parent.father"]       = "مسئول تحصیلات تکمیلی",
        ["parent.mother"]       = "استاد (مرد)",
        ["staff.officer"]       = "استاد (زن)",
        ["staff.deputy"]        = "استاد",
        ["staff.teacher.male"]  = "استاد راهنمای گروه",
        ["staff.teacher.female"]= "مسئول آموزش دانشگاه",
        ["staff.employee.male"] = "مسئول تحصیلات تکمیلی",
        ["staff.employee.female"]= "استاد (مرد)",
        ["grade"]               = "استاد (زن)",
        ["course.area"]         = "کارمند (مرد)",
        ["course"]              = "کارمند (زن)",
        ["activity.unit"]       = "واحد",
        ["activity.group"]      = "رشته‌ها",
        ["staff.deputy.short"]  = "ر",
        ["staff.employee"]      = "دانشکده",
        ["unit.groups"]         = "رشته",
        ["unit.default.plural"] = "دانشجو (مرد)"
    };

    // «نوع اصلی» UI — بدون مرحله/پایه؛ مسیر تحصیلی در جلسه بعد.
    public WizardProfile Wizard { get; } = new(
        new WizardTerms("institution.school", "unit.hs.short", "واحد", "score.default",
            "identity.code.default", "رشته درسی", "قسط و پرداخت مرحله‌ای"),
        allowActivityGroups: true,
        allowCompletion: true,
        allowMotivation: false,
        examples: new[]
        {
            new WizardClassExample("گروه هوش مصنوعی", 1),
            new WizardClassExample("گروه مدیریت پروژه", 1)
        },
        feeExamples: new[] { new WizardFeeExample("شهریه کل", 1_500_000m, 2, "دو قسط با مهلت مجزا") },
        note: "مثال: ثبت‌نام از قبل، کارگاه‌ها و پایان‌نامه — ماژول‌های «آزمون/آموزشی» و «مالی» فعال خواهند شد." );
}
