using TeldaLio.Web.Services.Institutions.Profiles;

namespace TeldaLio.Web.Services.Institutions;

/// <summary>
/// Which stages a school runs, by its level. The level is kept as one
/// setting in sch_school_settings.
/// </summary>
public static class SchoolLevels
{
    /// <summary>The sch_school_settings key holding the level.</summary>
    public const string SettingKey = "School.Level";

    /// <summary>
    /// What a school is assumed to be when the setting was never chosen.
    /// </summary>
    public const string DefaultKey = "Comprehensive";

    /// <summary>
    /// The school stages, in order. A comprehensive school runs all of them;
    /// the other levels run only some.
    /// </summary>
    public static readonly string[] SchoolStageCodes =
    {
        SchoolStageCodes_.Kindergarten,
        SchoolStageCodes_.Primary,
        SchoolStageCodes_.Progressive,
        SchoolStageCodes_.Preparatory,
    };

    /// <summary>
    /// These arrays are the GradeCodes fed to the wizard, not StageCodes. The names here do not
    /// have to match the stage constant each one holds. Levels share them through Concat, which
    /// builds new arrays, so these originals are never modified.
    /// </summary>
    private static readonly string[] Primary = { SchoolStageCodes_.Primary };
    private static readonly string[] Intermediate = { SchoolStageCodes_.Progressive };
    private static readonly string[] Preparatory = { SchoolStageCodes_.Preparatory };

    /// <summary>Every level, described once, usable by the wizard and by the guard.</summary>
    public static readonly IReadOnlyList<Level> All = new Level[]
    {
        new(
            SchoolLevelKeys.KindergartenOnly,
            "روضة أطفال",
            "للأطفال في مرحلة ما قبل المدرسة فقط، من الحضانة وحتى سنّ ما فوق الرَّوضة 3 سنوات",
            new[] { SchoolStageCodes_.Kindergarten },
            new[] { SchoolStageCodes_.Kindergarten }),
        new(
            SchoolLevelKeys.KindergartenWithPrimary,
            "روضة أطفال مدمجة بابتدائية",
            "الحضانة حتى ما فوق روضة 3 سنوات، والمنهج حتى السادس الابتدائي",
            new[] { SchoolStageCodes_.Kindergarten, SchoolStageCodes_.Primary },
            Primary),
        new(
            SchoolLevelKeys.IntermediateOnly,
            "مدرسة إعدادية",
            "للمرحلة الإعدادية وحدها، من الأول الإعدادي حتى الثالث الإعدادي",
            new[] { SchoolStageCodes_.Progressive },
            Intermediate),
        new(
            SchoolLevelKeys.KindergartenPrimaryAndIntermediate,
            "مدرسة من الرَّوضة إلى الإعدادية",
            "الروضة وما فوقها والابتدائية والإعدادية",
            new[] { SchoolStageCodes_.Kindergarten, SchoolStageCodes_.Primary, SchoolStageCodes_.Progressive },
            Primary.Concat(Intermediate).ToArray()),
        new(
            SchoolLevelKeys.SecondaryOnly,
            "مدرسة ثانوية",
            "للمرحلة الثانوية وحدها، من الأول الثانوي حتى الثالث الثانوي",
            new[] { SchoolStageCodes_.Preparatory },
            Preparatory),
        new(
            DefaultKey,
            "مدرسة (ابتدائية وإعدادية وثانوية)",
            "الابتدائية والإعدادية والثانوية العامة، مع مرحلة الروضة حيث سُجّلت الصفوف بها",
            new[] { SchoolStageCodes_.Kindergarten, SchoolStageCodes_.Primary, SchoolStageCodes_.Progressive, SchoolStageCodes_.Preparatory },
            Primary.Concat(Intermediate).Concat(Preparatory).ToArray()),
    };

    /// <summary>
    /// Lookup is case-insensitive, so "comprehensive" finds the default level. Two levels with the
    /// same key, even differing only by case, make ToDictionary throw when the type initializes,
    /// which breaks every use of SchoolLevels.
    /// </summary>
    private static readonly Dictionary<string, Level> ByKey =
        All.ToDictionary(l => l.Key, l => l, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The current level as SQL, falling back to the default when the setting
    /// was never chosen.
    /// </summary>
    public const string CurrentLevelSql =
        "COALESCE(NULLIF((SELECT ss.SettingValue FROM sch_school_settings ss WHERE ss.SettingKey = 'School.Level' LIMIT 1), ''), 'Comprehensive')";

    /// <summary>True for a level this release knows.</summary>
    public static bool IsKnown(string? key) =>
        !string.IsNullOrWhiteSpace(key) && ByKey.ContainsKey(key.Trim());

    /// <summary>
    /// The level for this key. An unknown key collapses to the comprehensive
    /// default rather than hiding the grades the school already has.
    /// </summary>
    public static Level Get(string? key) =>
        IsKnown(key) ? ByKey[key!.Trim()] : ByKey[DefaultKey];

    /// <summary>
    /// The key of the level for this key, or the comprehensive default for
    /// one this release does not know.
    /// </summary>
    public static string Normalize(string? key) => Get(key).Key;

    /// <summary>
    /// A scope condition on ParentType: true for a row of a non-school
    /// institution or outside the school stages, otherwise true when the
    /// current level runs the row's stage.
    /// </summary>
    public static string StageWithinLevelSql(string alias)
    {
        // One WHEN per level: the current level decides which stages count.
        var branches = string.Join(" ", All.Select(l =>
            $"WHEN '{l.Key}' THEN {alias}.`ParentType` IN ('{string.Join("','", l.StageCodes)}')"));

        // Three ways to pass, tried in order. Any institution type other than School passes every
        // row. A row whose ParentType is not one of the school stages passes. Otherwise the
        // current level's WHEN branch decides. A level key no entry in All knows falls to ELSE 1,
        // so rows stay visible rather than vanishing. A NULL ParentType makes this expression
        // NULL, and StageSql's COALESCE then counts it as passing.
        return $"({InstitutionScope.CurrentTypeSql} <> 'School' OR {alias}.`ParentType` NOT IN ('{string.Join("', '", SchoolStageCodes)}') OR CASE {CurrentLevelSql} {branches} ELSE 1 END)";
    }

    /// <param name="Key">The level.</param>
    /// <param name="TitleAr">What the wizard card says, and the owner's dashboard.</param>
    /// <param name="DescriptionAr">The grades this level teaches.</param>
    /// <param name="StageCodes">The parent-stage codes a school of this level runs.</param>
    /// <param name="GradeCodes">The grade codes the wizard seeds for it.</param>
    public sealed record Level(
        string Key,
        string TitleAr,
        string DescriptionAr,
        IReadOnlyList<string> StageCodes,
        IReadOnlyList<string> GradeCodes);
}
