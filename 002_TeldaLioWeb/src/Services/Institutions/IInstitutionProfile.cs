/*
 * Contract for an institution profile, bundling Arabic display text, a read-only set of enabled
 * feature names, a module feature, a commercial flag, terminology maps, and wizard and official
 * authority settings.
 */
namespace TeldaLio.Web.Services.Institutions;

public interface IInstitutionProfile
{
    string Key { get; }
    string TitleAr { get; }
    string Icon { get; }
    string DescriptionAr { get; }
    IReadOnlySet<string> Features { get; }
    string ModuleFeature { get; }
    bool IsCommercial { get; }
    IReadOnlyDictionary<string, string> Terminology { get; }
    IReadOnlyDictionary<string, string> TerminologyForms { get; }

    /// <summary>Per-profile setup wizard declaration.</summary>
    WizardProfile Wizard { get; }

    /// <summary>Per-profile official authority configuration.</summary>
    OfficialAuthority Official { get; }
}
