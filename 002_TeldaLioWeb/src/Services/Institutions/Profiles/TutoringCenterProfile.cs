/*
 * Describes the tutoring-center institution kind with the same shape as the other profiles:
 * literal identity properties, a feature set from InstitutionProfileRegistry.CoreWith, a
 * Terminology map, a larger TerminologyForms map and a WizardProfile preset. Everything is fixed
 * at construction, so there is no shared state or required call order. The wizard preset enables
 * activity groups and completion, disables motivation, and carries two class examples and one fee
 * example with the decimal 200_000m.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Services.Institutions.Profiles;

/// <summary>آموزشگاه — نوعی معتبر و تعریف‌شده (پایه: نوع اصلی/خصوصی).</summary>
public sealed class TutoringCenterProfile : IInstitutionProfile
{
    public string Key => "tutoring_center";
    public string TitleAr => "آمـوزشگاه";
    public string Icon => "school";
    public string DescriptionAr => "دوره‌های پولی و آزاد، هر کدام چند کلاس با روند از قبل، شرایط و مراحل پرداخت و کمک هزینه؛ شرکت دادن و گزارش نتیجه.";
    /// <summary>
    /// As in the feature list below, the module feature comes from
    /// InstitutionProfileRegistry.FeatureModules, so both stay in step whenever that constant
    /// changes.
    /// </summary>
    public string ModuleFeature => InstitutionProfileRegistry.FeatureModules;
    public bool IsCommercial => false;
    /// <summary>
    /// Official is OfficialAuthority.None and IsCommercial is false, matching
    /// TrainingCenterProfile; among the profiles shown, only UniversityProfile sets an authority.
    /// </summary>
    public OfficialAuthority Official => OfficialAuthority.None;

    /// <summary>
    /// The eight keys, ending with the module feature, are passed to CoreWith once per instance,
    /// and the result is exposed as an IReadOnlySet.
    /// </summary>
    public IReadOnlySet<string> Features { get; } = InstitutionProfileRegistry.CoreWith(
        "apply_online",          // روند از قبل
        "installments",          // پرداخت مرحله‌ای / قسطی / پیش‌پرداخت-تسویه
        "graduation_exam",       // آزمون پایان دوره
        "verify_documents",      // گواهی تأیید
        "attendance_rules",      // حضور
        "discipline_incidents",  // رفتاری (ساده)
        "compliance",            // گزارش الزامی نتیجه
        InstitutionProfileRegistry.FeatureModules);

    /// <summary>
    /// Some values here are key-shaped strings such as student.default, parent.default and
    /// score.default. This class stores them as plain text and does no lookup on them.
    /// </summary>
    public IReadOnlyDictionary<string, string> Terminology { get; } = new Dictionary<string, string>
    {
        ["institution.school"] = "آموزشگاه",
        ["unit"] = "گروه/كلاس",
        ["student.elementary"] = "student.default",
        ["parent.father"] = "parent.default",
        ["staff"] = "مدير",
        ["guardian"] = "همراه",
        ["activity"] = "نمره نهايي“",
        ["score"] = "score.default",
        ["identity.code"] = "شماره داوطلب (اختياری)",
        ["period.year"] = "هر دوره/هر کلاس",
        ["session"] = "جلسه"
    };

    /// <summary>
    /// TerminologyForms repeats institution.school, student.elementary and parent.father from
    /// Terminology, and gives the last two different values there. Because the map uses index
    /// initializers, a duplicated key would keep its last assignment rather than fail.
    /// </summary>
    public IReadOnlyDictionary<string, string> TerminologyForms { get; } = new Dictionary<string, string>
    {
        // مفهوم‌های جنسی‌دار: جنس در هر شکل.
        ["institution.school"] = "آموزشگاه",
        ["institution.schools"] = "آموزشگاهن",
        ["unit.elementary"]     = "هنرجویان",
        ["unit.guidance"]       = "هنرجویان",
        ["unit.hs"]             = "تحصیلن",
        ["unit.hs.short"]       = "گروه/كلاس",
        ["student.elementary"]  = "زمانن",
        ["student.middle"]      = "زمانن",
        ["student.highschool"]  = "مدير",
        ["student.male"]        = "هنرجو (مرد)",
        ["student.female"]      = "هنرجو (زن)",
        ["parent.father"]       = "همراه",
        ["parent.mother"]       = "هنرجو (زن)",
        ["staff.officer"]       = "همراه",
        ["staff.deputy"]        = "مدير",
        ["staff.teacher.male"]  = "هنرجو (مرد)",
        ["staff.teacher.female"]= "هنرجو (زن)",
        ["staff.employee.male"] = "همراه",
        ["staff.employee.female"]= "هنرجو (زن)",
        ["grade"]               = "همراه",
        ["course.area"]         = "همراه",
        ["course"]              = "هنرجو (زن)",
        ["activity.unit"]       = "نمره نهايي“",
        ["activity.group"]      = "برنامه",
        ["staff.deputy.short"]  = "مربی",
        ["staff.employee"]      = "کارمند (زن)",
        ["activity.units"]      = "نمره نهايي“",
        ["activity.groups"]     = "برنامه",
        ["staff.deputy.plural"] = "مربی",
        ["staff.employees"]     = "کارمند (زن)",
        ["identity.code.default"] = "شماره داوطلب (اختياری)",
        ["staff.employee.female.plural"] = "معاون آموزشگاه",
        ["grade.plural"]        = "گروه",
        ["course.area.plural"]  = "حوزه / رشته",
        ["unit.groups"]         = "دوره",
        ["unit.default.plural"] = "استاد"
    };

    // «نوع اصلی» UI — بدون مرحله/پایه.
    public WizardProfile Wizard { get; } = new(
        new WizardTerms("آموزشگاه", "هنر جويان", "نمره نهايي“", "score.default",
            "شماره داوطلب (اختياری)", "هر دوره/هر کلاس", "پرداخت مرحله‌ای و تخفیف"),
        allowActivityGroups: true,
        allowCompletion: true,
        allowMotivation: false,
        examples: new[]
        {
            new WizardClassExample("گروه تابستانن ۱۴۰۶", 1),
            new WizardClassExample("کلاس زبان انگلیسی ۱", 1)
        },
        feeExamples: new[] { new WizardFeeExample("هر دوره/هر کلاس", 200_000m, 3, "حداکثر ۳ نوبت") },
        note: "پیشنهادی: هر برنامه در چند گروه/کلاس; روند ثبت‌نام از قبل با مرحله‌ها و دسترسی به اسناد پیش از معرفی فعال شود." );
}
