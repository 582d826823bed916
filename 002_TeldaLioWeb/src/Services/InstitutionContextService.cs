/*
 * Supplies the current institution's type, identity, terminology and enabled features. The type
 * comes from the global settings row with id 1 and is normalized through
 * InstitutionProfileRegistry. Identity and terminology come from that registry's profile for a
 * given type. Feature checks combine FeatureGateService's per-type list with a separate
 * supplies_enabled setting, which adds three supply features when it equals "1".
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Institutions;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Display identity copied field by field from the institution profile.
/// </summary>
public sealed record InstitutionIdentity(
    string Key,
    string TitleAr,
    string Icon,
    string DescriptionAr,
    bool IsCommercial);

public sealed class InstitutionContextService
{
    private readonly MelroliaConnectionFactory _db;
    private readonly FeatureGateService _featureGate;

    public InstitutionContextService(MelroliaConnectionFactory db, FeatureGateService featureGate)
    {
        _db = db;
        _featureGate = featureGate;
    }

    public async Task<string> GetInstitutionTypeAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        await using var cmd = new MySqlCommand(
            "SELECT institution_type FROM global_settings WHERE id=1",
            connection);

        var value = await cmd.ExecuteScalarAsync();
        // A missing row or a NULL column falls back to School; any other value goes through the
        // registry's Normalize.
        return value == null || value == DBNull.Value
            ? InstitutionTypes.School
            : InstitutionProfileRegistry.Normalize(value.ToString());
    }

    public InstitutionIdentity GetIdentity(string institutionType)
    {
        var profile = InstitutionProfileRegistry.Get(institutionType);
        return new InstitutionIdentity(
            profile.Key,
            profile.TitleAr,
            profile.Icon,
            profile.DescriptionAr,
            profile.IsCommercial);
    }

    /// <summary>
    /// Returns a new dictionary copied from the profile, so callers can change it without altering
    /// the registry's terminology.
    /// </summary>
    public Dictionary<string, string> GetTerminology(string institutionType)
        => new(InstitutionProfileRegistry.Get(institutionType).Terminology);

    public Dictionary<string, string> GetTerminologyForms(string institutionType)
        => new(InstitutionProfileRegistry.Get(institutionType).TerminologyForms);

    /// <summary>
    /// Synchronous and type-only: it ignores the supplies_enabled setting, which
    /// GetEnabledFeaturesAsync adds.
    /// </summary>
    public IReadOnlyList<string> GetEnabledFeatures(string institutionType)
        => _featureGate.GetEnabledFeatures(institutionType);

    // ── Supplies gate helpers ─────────────────────────────────────────────

    public async Task<bool> GetSuppliesEnabledAsync()
    {
        // Any failure while connecting or querying is swallowed and read as disabled.
        try
        {
            await using var connection = _db.CreateConnection();
            await connection.OpenAsync();
            await using var cmd = new MySqlCommand(
                "SELECT value FROM global_settings WHERE name='supplies_enabled'", connection);
            var v = await cmd.ExecuteScalarAsync();
            // Only the exact text "1" enables supplies; "true" or "01" do not.
            return v != null && v != DBNull.Value && v.ToString() == "1";
        }
        catch { return false; }
    }

    public async Task<IReadOnlyList<string>> GetEnabledFeaturesAsync(string institutionType)
    {
        // ToList makes a new list, so the additions below do not change the gate's own result.
        var features = _featureGate.GetEnabledFeatures(institutionType).ToList();
        // Each supply feature is added only if it is not already listed, so there are no
        // duplicates.
        if (await GetSuppliesEnabledAsync())
            foreach (var f in new[] { FeatureGateService.SchoolSuppliesFeature,
                                      FeatureGateService.SchoolSuppliesConfigFeature,
                                      FeatureGateService.SchoolSuppliesInvoiceFeature })
                if (!features.Contains(f)) features.Add(f);
        return features;
    }

    public async Task<bool> IsFeatureEnabledAsync(string featureName)
    {
        // Checks the type-based gate first, and consults the supplies setting only for supply
        // features, so one call can open up to two connections.
        var type = await GetInstitutionTypeAsync();
        if (_featureGate.IsFeatureEnabled(featureName, type)) return true;
        if (FeatureGateService.IsSchoolSuppliesFeature(featureName) && await GetSuppliesEnabledAsync())
            return true;
        return false;
    }
}
