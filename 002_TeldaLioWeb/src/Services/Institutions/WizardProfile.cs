namespace TeldaLio.Web.Services.Institutions;

/// <summary>
/// The setup wizard's per-institution content: what to call people and
/// activities, whether the structure/fee screens fold away, whether
/// example chips can be offered, and both steps' examples.
/// </summary>
public sealed record WizardProfile(
    WizardTerms Terms,
    bool HasStructure,
    bool HasFees,
    bool SuppliesDefault,
    IReadOnlyList<WizardClassExample> Classes,
    IReadOnlyList<WizardFeeExample> Fees,
    string StructureKind = "Classes")
{
    /// <summary>
    /// The forms the profiles declare their wizard in: the school-like ones by kindergarten,
    /// treasury and staff steps, the course-based ones by activity groups, completion and motivation.
    /// </summary>
    public WizardProfile(WizardTerms terms,
        bool hasKindergarten = false, bool hasTreasury = false, bool hasStaff = false,
        IReadOnlyList<WizardClassExample>? classExamples = null, IReadOnlyList<WizardFeeExample>? feeExamples = null,
        string? finalDetailsTitle = null,
        bool allowActivityGroups = false, bool allowCompletion = false, bool allowMotivation = false,
        IReadOnlyList<WizardClassExample>? examples = null, string? note = null)
        : this(terms, hasKindergarten || allowActivityGroups, hasTreasury || allowCompletion, hasStaff || allowMotivation,
            classExamples ?? examples ?? [], feeExamples ?? [],
            examples is null ? WizardStructureKind.Classes : WizardStructureKind.Courses) { }
}

/// <summary>
/// Each field holds the wording the wizard shows for that concept.
/// </summary>
public sealed record WizardTerms(
    string Student,
    string Students,
    string Class,
    string Section,
    string Year,
    string Fee,
    string Structure);

/// <summary>
/// Sections is how many sections the example class is offered with.
/// </summary>
public sealed record WizardClassExample(string Name, int Sections);

/// <summary>
/// Count and Policy pair with Amount to describe one example fee line.
/// </summary>
public sealed record WizardFeeExample(string Name, decimal Amount, int Count, string Policy);
