using TeldaLio.Web.Services.Institutions;

namespace TeldaLio.Web.Services;

/// <summary>
/// الميزات الأساسية التي تبقى متاحة دوماً مهما كانت صيغة المؤسسة.
/// </summary>
public sealed class FeatureGateService
{
    /// <summary>
    /// These features are granted before any profile lookup, so they hold even for a type whose
    /// profile omits them.
    /// </summary>
    private static readonly HashSet<string> AlwaysEnabled = new(StringComparer.OrdinalIgnoreCase)
    {
        "feature.students",
        "feature.settings",
        "feature.administrative_fees",
    };

    /// <summary>
    /// ميزات الهيئات التجارية فقط: لا تُتاح لغيرها من الصيغ ولو ذكرتها ملفاتها.
    /// </summary>
    private static readonly HashSet<string> CommercialOnlyFeatures = new(StringComparer.OrdinalIgnoreCase)
    {
        SchoolSuppliesConfigFeature,   // عهدة المعلم
        SchoolSuppliesInvoiceFeature, // طلب بيانات اعتماد النظام
        SchoolSuppliesFeature,          // الموردون
    };

    public const string SchoolSuppliesConfigFeature = "feature.teachers_custody";
    public const string SchoolSuppliesInvoiceFeature = "feature.credentials_orders";
    public const string SchoolSuppliesFeature = "feature.suppliers";

    /// <summary>
    /// هل الميزة من ميزات الهيئات التجارية فقط؟
    /// </summary>
    public static bool IsSchoolSuppliesFeature(string featureName) =>
        CommercialOnlyFeatures.Contains(featureName);

    /// <summary>
    /// هل الميزة المطلوبة متاحة لصيغة المؤسسة المُعطاة؟
    /// </summary>
    public bool IsFeatureEnabled(string featureName, string institutionType)
    {
        if (AlwaysEnabled.Contains(featureName))
        {
            return true;
        }

        // The profile is looked up only for features not already covered by AlwaysEnabled.
        var profile = InstitutionProfileRegistry.Get(institutionType);

        // غير التجارية لا تملك هذه الميزات ولو ذكرها ملفها خطئاً.
        if (CommercialOnlyFeatures.Contains(featureName) && !profile.IsCommercial)
        {
            return false;
        }

        // A profile with no module feature (the school) hides nothing.
        if (profile.ModuleFeature is null)
        {
            return true;
        }

        // A commercial-only feature is granted to a commercial type only if its profile lists it.
        return profile.Features.Contains(featureName);
    }

    /// <summary>
    /// قائمة الميزات المتاحة لصيغة معينة.
    /// </summary>
    public IReadOnlyList<string> GetEnabledFeatures(string institutionType)
    {
        var profile = InstitutionProfileRegistry.Get(institutionType);
        var allowed = new List<string>(profile.Features.Count);
        foreach (var feature in profile.Features)
        {
            // This uses the same filter as IsFeatureEnabled, so the list and the single check
            // agree. AlwaysEnabled features are not added unless the profile lists them.
            if (profile.IsCommercial || !CommercialOnlyFeatures.Contains(feature))
            {
                allowed.Add(feature);
            }
        }
        return allowed;
    }

    /// <summary>
    /// هل الميزة متاحة لأي صيغة مؤسسة؟
    /// </summary>
    public static bool IsGrantedToAnyType(string featureName)
    {
        if (AlwaysEnabled.Contains(featureName))
        {
            return true;
        }

        // Unlike IsFeatureEnabled, this does not apply the commercial-only filter. A
        // commercial-only feature listed in any profile counts as granted.
        foreach (var profile in InstitutionProfileRegistry.All)
        {
            if (profile.Features.Contains(featureName))
            {
                return true;
            }
        }

        return false;
    }

    public static IReadOnlyCollection<string> KnownTypes => InstitutionProfileRegistry.Keys;
}
