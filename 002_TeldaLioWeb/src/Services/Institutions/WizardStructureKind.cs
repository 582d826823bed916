namespace TeldaLio.Web.Services.Institutions;

/// <summary>
/// The structure-step kind values used by the setup wizard.
/// </summary>
public static class WizardStructureKind
{
    /// <summary>
    /// These values are compared as plain text, so they must match the kind strings used elsewhere.
    /// </summary>
    public const string Classes = "Classes";
    public const string Courses = "Courses";
}
