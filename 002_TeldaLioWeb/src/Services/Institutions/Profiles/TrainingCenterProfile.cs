/*
 * Describes the training-center kind of institution as a fixed IInstitutionProfile made of
 * constant identity values, a feature set, two term dictionaries and a setup-wizard preset. Every
 * member is built when the instance is created or is computed from a literal, so the class holds
 * no changing state and needs no call order. The wizard preset passes WizardProfile one
 * WizardTerms set, three flags (activity groups and completion on, motivation off), two class
 * examples and one fee example carrying the decimal 250_000m.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Services.Institutions.Profiles;

/// <summary>مرکز آموزشی — نوعی معتبر و تعریف‌شده (پایه: نوع اصلی/خصوصی).</summary>
public sealed class TrainingCenterProfile : IInstitutionProfile
{
    /// <summary>
    /// Key is the string that identifies this profile. As an expression-bodied property it returns
    /// the same literal on every read, so editing it changes the identifier that every caller sees.
    /// </summary>
    public string Key => "training_center";
    public string TitleAr => "مركز آموزشي";
    public string Icon => "business";
    public string DescriptionAr => "دوره‌های آموزشی، کارگاه‌ها یا کاریابی با کلاس و کارا می‌زنند — پایه، بدون شورای آموزشی.";
    /// <summary>
    /// The module feature reuses InstitutionProfileRegistry.FeatureModules, and the same constant
    /// is the last item passed into Features below. If one is changed without the other,
    /// ModuleFeature names a key that Features does not list.
    /// </summary>
    public string ModuleFeature => InstitutionProfileRegistry.FeatureModules;
    public bool IsCommercial => false;
    public OfficialAuthority Official => OfficialAuthority.None;

    /// <summary>
    /// Features is set once per instance to whatever InstitutionProfileRegistry.CoreWith returns
    /// for these eight keys. The trailing comments give each key's purpose.
    /// </summary>
    public IReadOnlySet<string> Features { get; } = InstitutionProfileRegistry.CoreWith(
        "apply_online",          // ثبت‌نام از قبل
        "installments",          // قسط / پرداخت مرحله‌ای
        "graduation_exam",       // آزمون پایان دوره
        "verify_documents",      // گواهی تأیید
        "attendance_rules",      // حضور
        "discipline_incidents",  // رفتاری
        "compliance",            // گزارش الزامی
        InstitutionProfileRegistry.FeatureModules);

    /// <summary>
    /// Terminology maps term keys to display text. It is filled with index initializers, so a
    /// repeated key would keep its last value instead of throwing. The Dictionary is exposed only
    /// through IReadOnlyDictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> Terminology { get; } = new Dictionary<string, string>
    {
        ["institution.school"] = "مركز",
        ["unit"] = "كلاس",
        ["student.elementary"] = "زماني",
        ["parent.father"] = "خانواده درگير",
        ["staff"] = "مشاور",
        ["guardian"] = "مربي",
        ["activity"] = "واحد مهارتی“",
        ["score"] = "نمره نهايي“",
        ["identity.code"] = "شماره داوطلب (اختياری)",
        ["period.year"] = "ترم يا دفاع“",
        ["session"] = "جلسه"
    };

    /// <summary>
    /// TerminologyForms is a separate, larger map of variant keys (plural, gendered, short and
    /// default forms). It shares some keys with Terminology but not their values. For example,
    /// parent.father maps to different text in the two maps, so each dictionary has to be edited on
    /// its own.
    /// </summary>
    public IReadOnlyDictionary<string, string> TerminologyForms { get; } = new Dictionary<string, string>
    {
        // مفهوم‌های جنسی‌دار: جنس در هر شکل.
        ["institution.school"] = "مركز",
        ["institution.schools"] = "مراكز",
        ["unit.elementary"]     = "هنرجويان",
        ["unit.guidance"]       = "هنرجويان",
        ["unit.hs"]             = "تحصیلي",
        ["unit.hs.short"]       = "كلاس",
        ["student.elementary"]  = "زماني",
        ["student.middle"]      = "زماني",
        ["student.highschool"]  = "مشاور",
        ["student.male"]        = "هنرجو (مرد)",
        ["student.female"]      = "هنرجو (زن)",
        ["parent.father"]       = "مدیر",
        ["parent.mother"]       = "مدیر",
        ["staff.officer"]       = "مربي",
        ["staff.deputy"]        = "مشاور",
        ["staff.teacher.male"]  = "هنرجو (مرد)",
        ["staff.teacher.female"]= "هنرجو (زن)",
        ["staff.employee.male"] = "مدیر",
        ["staff.employee.female"]= "مدیر",
        ["grade"]               = "مربي",
        ["course.area"]         = "مربي",
        ["course"]              = "مدیر",
        ["activity.unit"]       = "واحد مهارتی“",
        ["activity.group"]      = "گروه",
        ["staff.deputy.short"]  = "معاون آموزشی",
        ["staff.employee"]      = "کارمند (مرد)",
        ["activity.units"]      = "واحد مهارتی“",
        ["activity.groups"]     = "گروه",
        ["staff.deputy.plural"] = "معاون آموزشی",
        ["staff.employees"]     = "کارمند (مرد)",
        ["score.default"]       = "نمره نهايي“",
        ["course.plural"]       = "برنامه",
        ["staff.teacher"]       = "مربی",
        ["staff.employee.plural"] = "کارمند (زن)",
        ["identity.code.default"] = "شماره داوطلب (اختياری)",
        ["staff.employee.female.plural"] = "کلاس",
        ["grade.plural"]        = "برنامه‌ها",
        ["course.area.plural"]  = "گروه‌ها",
        ["student.default"]     = "زماني",
        ["course.term"]         = "دوره",
        ["parent.default"]      = "خانواده درگير",
        ["staff.teachers"]      = "مربیان",
        ["unit.groups"]         = "كلاس‌ها",
        ["unit.default.plural"] = "واحدهای مهارتی"
    };

    // «نوع اصلی» UI — بدون مرحله/پایه.
    public WizardProfile Wizard { get; } = new(
        new WizardTerms("مركز", "هنر جويان", "واحد مهارتی“", "نمره نهايي“",
            "شماره داوطلب (اختياری)", "ترم يا دفاع“", "پرداخت مرحله‌ای و کمک هزينه"),
        allowActivityGroups: true,
        allowCompletion: true,
        allowMotivation: false,
        examples: new[]
        {
            new WizardClassExample("بخش الف ۱", 1),
            new WizardClassExample("بخش ب ۱", 1)
        },
        feeExamples: new[] { new WizardFeeExample("کل دوره", 250_000m, 2, "حداکثر ۳ نوبت") },
        note: "پیشنهادی: هر برنامه در چند گروه/کلاس; روند ثبت‌نام از قبل با مرحله‌ها و دسترسی به اسناد پیش از معرفی فعال شود." );
}
