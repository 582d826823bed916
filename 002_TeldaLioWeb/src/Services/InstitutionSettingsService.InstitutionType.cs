using TeldaLio.Web.Services.Institutions;

namespace TeldaLio.Web.Services;

/// <summary>The institution type check that first setup shares with the settings screen.</summary>
public sealed partial class InstitutionSettingsService
{
    /// <summary>
    /// A blank type and a type unknown to the registry both throw. Otherwise the normalized
    /// registry key is returned.
    /// </summary>
    public static string RequireKnownInstitutionType(string? requested)
    {
        if (string.IsNullOrWhiteSpace(requested))
        {
            throw new InvalidOperationException("نمط المنشأة مطلوب.");
        }
        if (!InstitutionProfileRegistry.IsKnown(requested))
        {
            throw new InvalidOperationException($"نمط المنشأة «{requested}» غير معروف في السجل المركزي. تواصل مع الدعم.");
        }
        return InstitutionProfileRegistry.Normalize(requested);
    }
}
