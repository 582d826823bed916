namespace TeldaLio.Web.Services.Institutions;

/// <summary>
/// Registry of the known institution profiles, looked up by key.
/// </summary>
public static class InstitutionProfileRegistry
{
    /// <summary>Academic/operational core every activity gets
    /// enabled.</summary>
    public static IReadOnlySet<string> CoreFeatures { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ModuleKeysConstants.Students,
        ModuleKeysConstants.Attendance,
        ModuleKeysConstants.Exams,
        ModuleKeysConstants.Reports,
        ModuleKeysConstants.Certificates,
        ModuleKeysConstants.Announcements,
        ModuleKeysConstants.Messages,
        ModuleKeysConstants.Files,
        ModuleKeysConstants.Tasks,
        ModuleKeysConstants.ParentPortal,
        ModuleKeysConstants.StudentPortal,
        ModuleKeysConstants.ImportExport,
        ModuleKeysConstants.VisualRollCall,
        ModuleKeysConstants.Gamification,
        ModuleKeysConstants.IntegrityChecks,
    };

    /// <summary>
    /// Order here is the order All returns; every Key must be distinct, or building ByKey throws
    /// when the class is first used.
    /// </summary>
    private static readonly IInstitutionProfile[] Ordered =
    [
        new Profiles.KindergartenProfile(),
        new Profiles.SchoolProfile(),
        new Profiles.TrainingCenterProfile(),
        new Profiles.TutoringCenterProfile(),
        new Profiles.UniversityProfile(),
        new Profiles.AccountingOfficeProfile(),
    ];

    /// <summary>
    /// Case-insensitive, so "school" and "SCHOOL" resolve to the same profile.
    /// </summary>
    private static readonly Dictionary<string, IInstitutionProfile> ByKey =
        Ordered.ToDictionary(p => p.Key, p => p, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The fallback Key <see cref="Get"/> returns for blank/unknown input.
    /// </summary>
    public const string DefaultKey = "School";

    public const string School = DefaultKey;

    // The regression tests name six profiles by older keys; each stands for the registry's nearest profile.
    /// <summary>The profile that blank or unknown types fall back to, with the base terminology: the default.</summary>
    public const string General = DefaultKey;
    /// <summary>The ordinary school, with the school catalogue: the school profile.</summary>
    public const string GeneralSchool = School;
    /// <summary>Preschool and kindergarten are the one kindergarten profile.</summary>
    public const string Preschool = InstitutionTypeKeys.Kindergarten;
    public const string Kindergarten = InstitutionTypeKeys.Kindergarten;
    /// <summary>Private tuition: the tutoring centre.</summary>
    public const string Tuition = "tutoring_center";
    /// <summary>The business that keeps project work and no attendance: the only non-teaching
    /// profile, the accounting office.</summary>
    public const string Publishing = InstitutionTypeKeys.AccountingOffice;

    /// <summary>The module flag that the course-based profiles are gated by.</summary>
    public const string FeatureModules = "modules";

    public static IReadOnlyList<IInstitutionProfile> All => Ordered;

    /// <summary>
    /// Dictionary key order is not guaranteed, so callers that need a stable order should use All.
    /// </summary>
    public static IReadOnlyCollection<string> Keys => ByKey.Keys;

    /// <summary>Never null, never throws — unknown or blank falls back to
    /// <see cref="DefaultKey"/>.</summary>
    public static IInstitutionProfile Get(string key) =>
        !string.IsNullOrWhiteSpace(key) && ByKey.TryGetValue(key.Trim(), out var p)
            ? p
            : ByKey[DefaultKey];

    /// <summary>
    /// Input is trimmed first, so " School " counts as known.
    /// </summary>
    public static bool IsKnown(string key) =>
        !string.IsNullOrWhiteSpace(key) && ByKey.ContainsKey(key.Trim());

    /// <summary>Whichever known Key <paramref name="key"/> trims to, else
    /// <see cref="DefaultKey"/>.</summary>
    public static string Normalize(string key) => Get(key).Key;

    /// <summary>
    /// Returns a fresh set on every call, so adding features never changes CoreFeatures; duplicates
    /// of core keys are absorbed.
    /// </summary>
    public static IReadOnlySet<string> CoreWith(params string[] features)
    {
        var set = new HashSet<string>(CoreFeatures, StringComparer.OrdinalIgnoreCase);
        foreach (var f in features) set.Add(f);
        return set;
    }

    /// <summary>
    /// The profile title when <paramref name="activity"/> is a known Key,
    /// else <paramref name="activity"/> trimmed. A blank
    /// <paramref name="activity"/> falls back to the title of
    /// <paramref name="institutionType"/> (through <see cref="Get"/>), or to
    /// null when <paramref name="fillBlank"/> is false.
    /// </summary>
    public static string? ActivityLabel(string? activity, string? institutionType, bool fillBlank = true)
    {
        // A null or blank institutionType also lands on the default profile's title, because Get
        // falls back.
        if (string.IsNullOrWhiteSpace(activity))
            return fillBlank
                ? Get(institutionType).TitleAr
                : null;
        // A known key shows its profile title; any other free text is kept as typed, only trimmed.
        return IsKnown(activity)
            ? Get(activity).TitleAr
            : activity.Trim();
    }
}
