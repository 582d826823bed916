/*
 * Immutable records hold an institution's profile and its school settings. A summary pairs one
 * InstitutionProfile with a read-only list of setting items. Saving a setting uses a separate
 * request record that carries no SettingID or display fields.
 */
namespace TeldaLio.Web.Models;

public sealed record InstitutionProfile(int CompanyID, string CompanyName, string Address, string Phone, string Email,
    string Activity, string CurrencyName, int? BaseCurrencyID, bool AllowMultiCurrency)
{
    /// <summary>The revenue policy that posts at approval, and the wizard's structure kinds.</summary>
    public const string AccrualPolicy = "Accrual";
    public const string StructureGradesClasses = TeldaLio.Web.Services.Institutions.WizardStructureKind.Classes;
    /// <summary>
    /// Departments maps to the wizard's Courses kind, so both structure constants always equal
    /// WizardStructureKind values.
    /// </summary>
    public const string StructureDepartments = TeldaLio.Web.Services.Institutions.WizardStructureKind.Courses;
}

/// <summary>
/// Unless set, display fields default to empty strings, EditorKind to "text", and Choices to null.
/// </summary>
public sealed record SchoolSettingListItem(int SettingID, string SettingKey, string SettingValue, string SettingGroup,
    string DescriptionAr, bool IsSystem, string DisplayName = "", string GroupName = "", string EditorKind = "text",
    string[]? Choices = null);

public sealed record SaveSchoolSettingRequest(string SettingKey, string SettingValue, string SettingGroup, string DescriptionAr, bool IsSystem);

public sealed record InstitutionSettingsSummary(InstitutionProfile Profile, IReadOnlyList<SchoolSettingListItem> Settings);
