/*
 * Describes the accounting-office institution type as an IInstitutionProfile. It carries a fixed
 * key, title, icon and description, is commercial with no official authority, and has a feature
 * set built from InstitutionProfileRegistry.CoreWith plus accounting. It also supplies words to
 * use in place of school wording and the setup wizard's settings. The expression-bodied members
 * return constants on each read, while the collection properties are built once per instance.
 */
namespace TeldaLio.Web.Services.Institutions.Profiles;

/// <summary>An accounting office. Not a school: no kindergarten and no treasury.</summary>
public sealed class AccountingOfficeProfile : IInstitutionProfile
{
    public string Key => InstitutionTypeKeys.AccountingOffice;
    public string TitleAr => "مكتب محاسبة";
    public string Icon => "bi-calculator";
    public string DescriptionAr => "مكتب محاسبة واستشارات مالية؛ القيود والقوائم المالية والضرائب";
    /// <summary>
    /// The module feature, Accounting, is also the one key this profile passes to CoreWith for
    /// Features below.
    /// </summary>
    public string? ModuleFeature => FeatureKeys.Accounting;
    public bool IsCommercial => true;
    public OfficialAuthority Official => OfficialAuthority.None;

    public IReadOnlySet<string> Features { get; }
        = InstitutionProfileRegistry.CoreWith(FeatureKeys.Accounting);

    /// <summary>
    /// Indexer-style initializers overwrite rather than throw, so a T key listed twice would
    /// silently keep its last value; the same holds for TerminologyForms.
    /// </summary>
    public IReadOnlyDictionary<string, string> Terminology { get; } = new Dictionary<string, string>
    {
        [T.Grade] = "نوع الخدمة",
        [T.Term] = "الملف",
        [T.Staff] = "فريق المكتب",
        [T.Mentor] = "المحاسب",
        [T.Institution] = "مكتب المحاسبة",
        [T.Education] = "السنة المالية",
        [T.Course] = "خدمة استشارية",
        [T.Tuition] = "الرسوم",
        [T.Account] = "جهة المبيعات",
        [T.Receipt] = "سند قبض",
        [T.NewEmployee] = "موظف جديد",
    };

    public IReadOnlyDictionary<string, string> TerminologyForms { get; } = new Dictionary<string, string>
    {
        ["الصف"] = "نوع الخدمة",
        ["الصفوف"] = "أنواع الخدمات",
        ["صف"] = "نوع خدمة",
        ["الفصل الدراسي"] = "الملف",
        ["المدرسة"] = "مكتب المحاسبة",
        ["المدارس"] = "المكاتب",
        ["للعام الدراسي"] = "للسنة المالية",
        ["عام دراسي"] = "السنة المالية",
        ["العام الدراسي"] = "السنة المالية",
        ["أعوام دراسية"] = "سنوات مالية",
        ["الموظفون"] = "فريق المكتب",
        ["الطالب"] = "العميل",
        ["المعلم"] = "المحاسب",
        ["طلاب"] = "عملاء",
        ["الزملاء"] = "جهة المبيعات",
        ["المعلمون"] = "المحاسبون",
        ["شؤون الطلاب"] = "شؤون العملاء",
        ["مدرسة ومعهد"] = "مكتب محاسبة واستشارات",
    };

    /// <summary>
    /// Both example lists use the shared zero-length array from Array.Empty, so the wizard receives
    /// empty lists rather than null.
    /// </summary>
    public WizardProfile Wizard { get; } = new(
        terms: new WizardTerms(
            Student: "نوع الخدمة",
            Students: "الملف",
            Class: "خدمة استشارية",
            Section: "أتعاب",
            Year: "جهة المبيعات",
            Fee: "القيود والقوائم والضرائب",
            Structure: "الفترة المالية"),

        hasKindergarten: false,
        hasTreasury: false,
        hasStaff: true,

        // لا فصول في المكتب
        classExamples: System.Array.Empty<WizardClassExample>(),

        feeExamples: System.Array.Empty<WizardFeeExample>(),

        finalDetailsTitle: "العملات والضرائب");
}
