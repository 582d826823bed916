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
    string StructureKind = "Classes");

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
