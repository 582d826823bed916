/*
 * Describes the school-and-institute type, whose Terminology values are the school wording that
 * other profiles' TerminologyForms keys are written in. It is non-commercial under the education
 * authority and declares no module feature. Its feature set adds the full academic range,
 * including lesson plans, homework and the gradebook, to the core set. Its TerminologyForms is
 * empty, and its wizard turns on kindergarten, treasury and staff.
 */
namespace TeldaLio.Web.Services.Institutions.Profiles;

/// <summary>
/// المدرسة والمعهد — الحالة التي كان النظام يفترضها لوحده في كل شيء.
/// لا يوجد نشاط تجاري هنا بحال.
/// </summary>
public sealed class SchoolProfile : IInstitutionProfile
{
    public string Key => InstitutionTypeKeys.School;
    public string TitleAr => "مدرسة ومعهد";
    public string Icon => "bi-mortarboard";
    public string DescriptionAr =>
        "مؤسسة تعليمية رسمية: المراحل من الروضة وحتى الصف الثالث الثانوي. " +
        "تديرها وزارة التربية والتعليم، في الداخل وفي الخارج. " +
        "وكذلك المعاهد المعتمدة من الجهة المختصة (القطاع الخاص، المراكز العامة، " +
        "المعاهد الأزهرية)";
    public string? ModuleFeature => null; // لا تحتاج نشاطًا اقتصاديًا، فلا تُخفي شيئًا
    public bool IsCommercial => false;

    /// <summary>The default choice: an existing school is never silently moved.</summary>
    public OfficialAuthority Official => OfficialAuthority.Education;

    /// <summary>
    /// This is the widest of the three sets shown: it is the only one with lesson plans,
    /// assignments, homework and the gradebook, and it lacks only Health and Accounting from the
    /// others.
    /// </summary>
    public IReadOnlySet<string> Features { get; } = InstitutionProfileRegistry.CoreWith(
        FeatureKeys.Competitions,
        FeatureKeys.Recruitment,
        FeatureKeys.Curriculum,
        FeatureKeys.SupplementaryClasses,
        FeatureKeys.LessonPlans,
        FeatureKeys.Assignments,
        FeatureKeys.Homework,
        FeatureKeys.Academic,
        FeatureKeys.Detention,
        FeatureKeys.FinancialMovements,
        FeatureKeys.Gradebook);

    /// <summary>The school's own words; the other institutions map from these.</summary>
    public IReadOnlyDictionary<string, string> Terminology { get; } = new Dictionary<string, string>
    {
        [T.Grade]        = "الصف",
        [T.Term]         = "الفصل الدراسي",
        [T.Staff]        = "الموظفون",
        [T.Mentor]       = "المعلم",
        [T.Institution]  = "المدرسة",
        [T.Education]    = "العام الدراسي",
        [T.Course]       = "المادة",
        [T.Tuition]      = "الرسوم",
        [T.Account]      = "الزملاء",
        [T.Receipt]      = "الإيصال",
        [T.NewEmployee]  = "موظف جديد",
    };

    /// <summary>
    /// Left empty because these are already the school's own words; a new Dictionary is still
    /// created, so the property never returns null.
    /// </summary>
    public IReadOnlyDictionary<string, string> TerminologyForms { get; } = new Dictionary<string, string>();

    /// <summary>
    /// The wizard terms reuse the Terminology values, except Fee, which uses the fuller receipt
    /// wording that KindergartenProfile's forms map from, and Structure, which has no Terminology
    /// entry.
    /// </summary>
    public WizardProfile Wizard { get; } = new(
        terms: new WizardTerms(
            Student: "الصف",
            Students: "الفصل الدراسي",
            Class: "المادة",
            Section: "الرسوم",
            Year: "الزملاء",
            Fee: "الإيصال الرسمي",
            Structure: "المرحلة"),
        hasKindergarten: true,
        hasTreasury: true,
        hasStaff: true,

        classExamples: new[]
        {
            new WizardClassExample("الأول", 2), // الصف
            new WizardClassExample("الثاني", 2),
            new WizardClassExample("السادس", 2),
        },

        feeExamples: new[]
        {
            new WizardFeeExample("مصاريف تسجيل الفصل الدراسي", 750_000, 4, "PerTerm"),
        },

        finalDetailsTitle: "العملات والضرائب");
}
