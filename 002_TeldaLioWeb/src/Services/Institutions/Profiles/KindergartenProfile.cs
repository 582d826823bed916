/*
 * Describes the kindergarten institution type as a non-commercial profile under the education
 * authority. Its feature set adds Health and several academic features to the core set, and Health
 * doubles as its module feature. Terminology names each T concept in kindergarten words, while
 * TerminologyForms maps many plural and prefixed school phrases to replacements. The wizard
 * profile turns on the kindergarten and treasury steps, turns off staff, and carries three class
 * examples and one fee example.
 */
namespace TeldaLio.Web.Services.Institutions.Profiles;

/// <summary>
/// الروضة. مؤسسة تعليمية رسميّة لا نشاط تجاري.
/// </summary>
public sealed class KindergartenProfile : IInstitutionProfile
{
    public string Key => InstitutionTypeKeys.Kindergarten;
    public string TitleAr => "دور حضانة ورياض أطفال";
    public string Icon => "bi-heart";
    public string DescriptionAr =>
        "مرحلة ما قبل المدرسة فقط، من الحضانة وحتى ما فوق روضة 0-3 سنوات. لكل فئة (روضة أولى/ثانية/ثالثة) منهج منفصل ومواد مختلفة";
    /// <summary>
    /// The module feature, Health, is also the last key passed to CoreWith in Features below.
    /// </summary>
    public string? ModuleFeature => FeatureKeys.Health;
    public bool IsCommercial => false;

    /// <summary>A روضة is an official institution.</summary>
    public OfficialAuthority Official => OfficialAuthority.Education;

    /// <summary>
    /// Compared with SchoolProfile, this set leaves out lesson plans, assignments, homework and the
    /// gradebook, and adds Health.
    /// </summary>
    public IReadOnlySet<string> Features { get; } = InstitutionProfileRegistry.CoreWith(
        FeatureKeys.Competitions,
        FeatureKeys.Recruitment,
        FeatureKeys.Curriculum,
        FeatureKeys.SupplementaryClasses,
        FeatureKeys.Academic,
        FeatureKeys.Detention,
        FeatureKeys.FinancialMovements,
        FeatureKeys.Health);

    /// <summary>
    /// These are the same eleven T keys SchoolProfile.Terminology names, each given a kindergarten
    /// value. The TerminologyForms dictionary below keeps bare and prefixed forms of one school
    /// word as separate keys, such as "العام الدراسي", "للعام الدراسي", "بالعام الدراسي" and
    /// "والعام الدراسي", each with its own value.
    /// </summary>
    public IReadOnlyDictionary<string, string> Terminology { get; } = new Dictionary<string, string>
    {
        [T.Grade]        = "الروضة",
        [T.Term]         = "الفترة",
        [T.Staff]        = "الموظفون",
        [T.Mentor]       = "المعلم",
        [T.Institution]  = "دار الحضانة",
        [T.Education]    = "موسم الحضانة",
        [T.Course]       = "الركن",
        [T.Tuition]      = "الرسوم",
        [T.Account]      = "جهة التبرع",
        [T.Receipt]      = "التبرع",
        [T.NewEmployee]  = "موظف جديد",
    };

    /// <summary>The school's own words and the kindergarten's word for each.</summary>
    public IReadOnlyDictionary<string, string> TerminologyForms { get; } = new Dictionary<string, string>
    {
        ["الصف"] = "الروضة",
        ["الصفوف"] = "فئات الروضة",
        ["صفوف"] = "فئات",
        ["بالصف"] = "بالروضة",
        ["صف"] = "روضة",
        ["الفصل الدراسي"] = "الفترة",
        ["الفصول الدراسية"] = "الفترات",
        ["فصل دراسي"] = "فترة",
        ["المدرسة"] = "دار الحضانة",
        ["المدارس"] = "دور الحضانة",
        ["الأعوام الدراسية"] = "مواسم الحضانة",
        ["للعام الدراسي"] = "موسم الحضانة",
        ["للأعوام الدراسية"] = "مواسم الحضانة",
        ["عام دراسي"] = "موسم الحضانة",
        ["مدرسة"] = "دار الحضانة",
        ["مدارس"] = "دور الحضانة",
        ["بالأعوام الدراسية"] = "مواسم الحضانة",
        ["بالعام الدراسي"] = "موسم الحضانة",
        ["والأعوام الدراسية"] = "مواسم الحضانة",
        ["والعام الدراسي"] = "موسم الحضانة",
        ["العام الدراسي"] = "موسم الحضانة",
        ["أعوام دراسية"] = "مواسم الحضانة",
        ["المادة"] = "الركن",
        ["المواد"] = "الأركان",
        ["للمادة"] = "للركن",
        ["موادها"] = "أركانها",
        ["مادة"] = "الركن",
        ["مواد"] = "الأركان",
        ["بالمادة"] = "للركن",
        ["مواده"] = "أركانها",
        ["الزملاء"] = "جهة التبرع",
        ["المعلمون"] = "المعلمات",
        ["الطلاب"] = "الأطفال",
        ["طالب"] = "طفل",
        ["الإيصال الرسمي"] = "التبرع",
        ["الحصة"] = "النشاط",
        ["الحصص"] = "الأنشطة",
        ["الواجب المنزلي"] = "النشاط المنزلي",
        ["شؤون الطلاب"] = "شؤون الأطفال",
        ["مدرسة ومعهد"] = "روضة أطفال",
    };

    /// <summary>
    /// Unlike the other two profiles, hasStaff is false here while the kindergarten and treasury
    /// flags stay true. The fee amount uses a digit separator, so 100_000 is one hundred thousand.
    /// </summary>
    public WizardProfile Wizard { get; } = new(
        terms: new WizardTerms(
            Student: "الروضة",
            Students:  "الفترة",
            Class:  "الركن",
            Section: "الرسوم",
            Year: "جهة التبرع",
            Fee: "التبرع",
            Structure:   "المرحلة العمرية"),

        hasKindergarten: true,
        hasTreasury: true,
        hasStaff: false,

        classExamples: new[]
        {
            new WizardClassExample("الفجر", 1),
            new WizardClassExample("المستكشفون", 1),
            new WizardClassExample("الأمل", 1),
        },

        feeExamples: new[]
        {
            new WizardFeeExample("رسوم التسجيل", 100_000, 9, "Once"),
        },

        finalDetailsTitle: "العملات والضرائب");
}
