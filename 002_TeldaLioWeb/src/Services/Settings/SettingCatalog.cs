using System.Collections.Frozen;
using Daa.Helper;

namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// Registration metadata for governed runtime settings: display name, description,
/// group and editor type, rendered by the admin Settings page.
/// </summary>
public static class SettingCatalog
{
    /// <summary>Display group per stored group key.</summary>
    private static readonly FrozenDictionary<string, string> Groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [StaticStrings.GroupKey01()] = StaticStrings.GroupName01(),
        [StaticStrings.FeeGroupKey()] = StaticStrings.FeeGroupName(),
        [StaticStrings.GroupKey03()] = StaticStrings.GroupName03(),
        [StaticStrings.GroupKey04()] = StaticStrings.GroupName04(),
        [StaticStrings.GroupKey05()] = StaticStrings.GroupName05(),
        [StaticStrings.GroupKey06()] = StaticStrings.GroupName06(),
        [StaticStrings.GroupKey07()] = StaticStrings.GroupName07(),
        [StaticStrings.GroupKey08()] = StaticStrings.GroupName08(),
        [StaticStrings.GroupKey09()] = StaticStrings.GroupName09(),
        [StaticStrings.GroupKey10()] = StaticStrings.GroupName10(),
        [StaticStrings.GroupKey11()] = StaticStrings.GroupName11(),
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>Friendly display name per setting key (fallback: the humanized last key segment).</summary>
    private static readonly FrozenDictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [StaticStrings.SettingKey01()] = StaticStrings.SettingName01(),
        [StaticStrings.SettingKey02()] = StaticStrings.SettingName02(),
        [StaticStrings.SettingKey03()] = StaticStrings.SettingName03(),
        [StaticStrings.SettingKey04()] = StaticStrings.SettingName04(),
        [StaticStrings.SettingKey05()] = StaticStrings.SettingName05(),
        [StaticStrings.SettingKey06()] = StaticStrings.SettingName06(),
        [StaticStrings.SettingKey07()] = StaticStrings.SettingName07(),
        [StaticStrings.SettingKey08()] = StaticStrings.SettingName08(),
        [StaticStrings.SettingKey09()] = StaticStrings.SettingName09(),
        [StaticStrings.SettingKey10()] = StaticStrings.SettingName10(),
        [StaticStrings.SettingKey11()] = StaticStrings.SettingName11(),
        [StaticStrings.SettingKey12()] = StaticStrings.SettingName12(),
        [StaticStrings.SettingKey13()] = StaticStrings.SettingName13(),
        [StaticStrings.SettingKey14()] = StaticStrings.SettingName14(),
        [StaticStrings.SettingKey15()] = StaticStrings.SettingName15(),
        [StaticStrings.SettingKey16()] = StaticStrings.SettingName16(),
        [StaticStrings.SettingKey17()] = StaticStrings.SettingName17(),
        [StaticStrings.SettingKey18()] = StaticStrings.SettingName18(),
        [StaticStrings.SettingKey19()] = StaticStrings.SettingName19(),
        [StaticStrings.SettingKey20()] = StaticStrings.SettingName20(),
        [StaticStrings.SettingKey21()] = StaticStrings.SettingName21(),
        [StaticStrings.SettingKey22()] = StaticStrings.SettingName22(),
        [StaticStrings.SettingKey23()] = StaticStrings.SettingName23(),
        [StaticStrings.SettingKey24()] = StaticStrings.SettingName24(),
        [StaticStrings.SettingKey25()] = StaticStrings.SettingName25(),
        [StaticStrings.SettingKey26()] = StaticStrings.SettingName26(),
        [StaticStrings.SettingKey27()] = StaticStrings.SettingName27(),
        [StaticStrings.SettingKey28()] = StaticStrings.SettingName28(),
        [StaticStrings.SettingKey29()] = StaticStrings.SettingName29(),
        [StaticStrings.SettingKey30()] = StaticStrings.SettingName30(),
        [StaticStrings.SettingKey31()] = StaticStrings.SettingName31(),
        [StaticStrings.SettingKey32()] = StaticStrings.SettingName32(),
        [StaticStrings.SettingKey33()] = StaticStrings.SettingName33(),
        [StaticStrings.SettingKey34()] = StaticStrings.SettingName34(),
        [StaticStrings.SettingKey35()] = StaticStrings.SettingName35(),
        [StaticStrings.SettingKey36()] = StaticStrings.SettingName36(),
        [StaticStrings.SettingKey37()] = StaticStrings.SettingName37(),
        [StaticStrings.SettingKey38()] = StaticStrings.SettingName38(),
        [StaticStrings.SettingKey39()] = StaticStrings.SettingName39(),
        [StaticStrings.SettingKey40()] = StaticStrings.SettingName40(),
        [StaticStrings.SettingKey41()] = StaticStrings.SettingName41(),
        [StaticStrings.SettingKey42()] = StaticStrings.SettingName42(),
        [StaticStrings.SettingKey43()] = StaticStrings.SettingName43(),
        [StaticStrings.SettingKey44()] = StaticStrings.SettingName44(),
        [StaticStrings.SettingKey45()] = StaticStrings.SettingName45(),
        [StaticStrings.SettingKey46()] = StaticStrings.SettingName46(),
        [StaticStrings.SettingKey47()] = StaticStrings.SettingName47(),
        [StaticStrings.SettingKey48()] = StaticStrings.SettingName48(),
        [StaticStrings.SettingKey49()] = StaticStrings.SettingName49(),
        [StaticStrings.SettingKey50()] = StaticStrings.SettingName50(),
        [StaticStrings.SettingKey51()] = StaticStrings.SettingName51(),
        [StaticStrings.SettingKey52()] = StaticStrings.SettingName52(),
        [StaticStrings.SettingKey53()] = StaticStrings.SettingName53(),
        [StaticStrings.SettingKey54()] = StaticStrings.SettingName54(),
        [StaticStrings.SettingKey55()] = StaticStrings.SettingName55(),
        [StaticStrings.SettingKey56()] = StaticStrings.SettingName56(),
        [StaticStrings.SettingKey57()] = StaticStrings.SettingName57(),
        [StaticStrings.SettingKey58()] = StaticStrings.SettingName58(),
        [StaticStrings.SettingKey59()] = StaticStrings.SettingName59(),
        [StaticStrings.SettingKey60()] = StaticStrings.SettingName60(),
        [StaticStrings.SettingKey61()] = StaticStrings.SettingName61(),
        [StaticStrings.SettingKey62()] = StaticStrings.SettingName62(),
        [StaticStrings.SettingKey63()] = StaticStrings.SettingName63(),
        [StaticStrings.SettingKey64()] = StaticStrings.SettingName64(),
        [StaticStrings.SettingKey65()] = StaticStrings.SettingName65(),
        [StaticStrings.SettingKey66()] = StaticStrings.SettingName66(),
        [StaticStrings.SettingKey67()] = StaticStrings.SettingName67(),
        [StaticStrings.SettingKey68()] = StaticStrings.SettingName68(),
        [StaticStrings.SettingKey69()] = StaticStrings.SettingName69(),
        [StaticStrings.SettingKey70()] = StaticStrings.SettingName70(),
        [StaticStrings.SettingKey71()] = StaticStrings.SettingName71(),
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>Catalog text wins; else the stored operator description.</summary>
    public static string DescriptionOf(string key, string? stored) =>
        Descriptions.TryGetValue(key, out var d) ? d : stored ?? StaticStrings.NoDescription();

    /// <summary>
    /// Only these keys carry catalog text, and DescriptionOf uses it ahead of any stored
    /// description, so changing the stored description of one of these keys has no visible effect.
    /// Every other key shows the stored text, or the NoDescription string when that is null. The
    /// field sits below DescriptionOf, but it is a static field, so it is filled during type
    /// initialization before any call can read it. Entries are set through the indexer, so a
    /// repeated key, even one differing only in case, silently replaces the earlier text instead of
    /// throwing.
    /// </summary>
    private static readonly FrozenDictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [StaticStrings.SettingKey16()] = StaticStrings.SettingDescription16(),
        [StaticStrings.SettingKey19()] = StaticStrings.SettingDescription19(),
        [StaticStrings.SettingKey21()] = StaticStrings.SettingDescription21(),
        [StaticStrings.SettingKey22()] = StaticStrings.SettingDescription22(),
        [StaticStrings.SettingKey23()] = StaticStrings.SettingDescription23(),
        [StaticStrings.SettingKey24()] = StaticStrings.SettingDescription24(),
        [StaticStrings.SettingKey26()] = StaticStrings.SettingDescription26(),
        [StaticStrings.SettingKey27()] = StaticStrings.SettingDescription27(),
        [StaticStrings.SettingKey28()] = StaticStrings.SettingDescription28(),
        [StaticStrings.SettingKey30()] = StaticStrings.SettingDescription30(),
        [StaticStrings.SettingKey34()] = StaticStrings.SettingDescription34(),
        [StaticStrings.SettingKey59()] = StaticStrings.SettingDescription59(),
        [StaticStrings.SettingKey56()] = StaticStrings.SettingDescription56(),
        [StaticStrings.SettingKey35()] = StaticStrings.SettingDescription35(),
        [StaticStrings.SettingKey63()] = StaticStrings.SettingDescription63(),
        [StaticStrings.SettingKey64()] = StaticStrings.SettingDescription64(),
        [StaticStrings.SettingKey65()] = StaticStrings.SettingDescription65(),
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>Human-readable name: the catalog's friendly name, else the humanized last segment of the key.</summary>
    public static string NameOf(string key) =>
        Names.TryGetValue(key, out var n) ? n : string.Concat((key.Split('.')[^1] ?? key).Select((c, i) => i > 0 && char.IsUpper(c) ? StaticStrings.WordSeparator() + c : c.ToString()));

    /// <summary>Which tab a setting belongs to: its catalog group, else the system default.</summary>
    public static string GroupOf(string? group)
        => group is not null && Groups.TryGetValue(group, out var g) ? g : StaticStrings.DefaultGroup();

    /// <summary>The editor a setting needs and, for a chooser, its permitted values.</summary>
    public static (string Kind, string[]? Options) EditorOf(string key)
    {
        // Checks run in a fixed precedence: chooser, lookup, boolean, number, then text. If a key
        // were added to more than one table, the earliest check would decide its editor, so moving
        // a key to another editor means removing it from its old table. A chooser is the only kind
        // that returns options, and they are the very array stored in Choices.
        if (Choices.TryGetValue(key, out var options)) return (StaticStrings.SelectEditor(), options);
        // For a lookup-backed setting, the returned kind is the lookup source string itself rather
        // than a fixed editor name. The page must therefore treat any kind it does not otherwise
        // recognize as a source. Two of the keys in Lookups share one source.
        if (Lookups.TryGetValue(key, out var source)) return (source, null);
        // SettingKey17 and SettingKey61 are both fee-only keys and members of Booleans, and they
        // still get a boolean editor here. EditorOf never consults IsFeeOnly, so the caller
        // decides whether the editor is shown at all.
        if (Booleans.Contains(key)) return (StaticStrings.BoolEditor(), null);
        // Only the editor kind is chosen here. The catalog attaches no range or parsing rule to
        // numeric settings.
        if (Numbers.Contains(key)) return (StaticStrings.NumberEditor(), null);
        // Any key found in none of the four tables, including a misspelt or never-registered key,
        // falls through to (TextEditor, null).
        return (StaticStrings.TextEditor(), null);
    }

    /// <summary>Whether a setting is changed only through the fee editor: one of the fee-only keys, or any setting of the fee group.</summary>
    public static bool IsFeeOnly(string? key, string? group) =>
        key is not null && FeeOnlyKeys.Contains(key) || string.Equals(group, StaticStrings.FeeGroupKey(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Settings meant to be changed only through the fee editor.</summary>
    public static readonly System.Collections.Frozen.FrozenSet<string> FeeOnlyKeys = System.Collections.Frozen.FrozenSet.ToFrozenSet(
        new[] { StaticStrings.SettingKey17(), StaticStrings.SettingKey18(), StaticStrings.SettingKey16(), StaticStrings.SettingKey61() },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A second case-insensitive set, holding four posting-rule values rather than setting keys.
    /// IsFeeOnly does not read it, so adding a value here does not change which settings are
    /// reserved for the fee editor.
    /// </summary>
    public static readonly System.Collections.Frozen.FrozenSet<string> FeeOnlyPostingRules = System.Collections.Frozen.FrozenSet.ToFrozenSet(
        new[] { StaticStrings.FeePostingRule1(), StaticStrings.FeePostingRule2(), StaticStrings.FeePostingRule3(), StaticStrings.FeePostingRule4() },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gives the tab order by display name, starting with GroupName10 and then the fee group. It
    /// holds all eleven names the Groups table can yield plus DefaultGroup, so every value GroupOf
    /// returns has a position. Because the entries are display names rather than stored keys,
    /// renaming a group's display text means updating both Groups and this array.
    /// </summary>
    public static readonly string[] GroupOrder = [StaticStrings.GroupName10(), StaticStrings.FeeGroupName(), StaticStrings.GroupName01(), StaticStrings.GroupName07(), StaticStrings.GroupName03(), StaticStrings.GroupName08(), StaticStrings.GroupName05(), StaticStrings.GroupName11(), StaticStrings.GroupName04(), StaticStrings.GroupName09(), StaticStrings.GroupName06(), StaticStrings.DefaultGroup()];

    /// <summary>
    /// Maps each setting whose editor draws its values from a named source to that source; the
    /// second and third entries share one source. EditorOf returns the source string as the editor
    /// kind. Unlike the frozen tables above, this table and the three that follow are ordinary
    /// collections, read only through EditorOf.
    /// </summary>
    private static readonly Dictionary<string, string> Lookups = new(StringComparer.OrdinalIgnoreCase)
    {
        [StaticStrings.SettingKey24()] = StaticStrings.LookupSource1(),
        [StaticStrings.SettingKey26()] = StaticStrings.LookupSource2(),
        [StaticStrings.SettingKey27()] = StaticStrings.LookupSource2(),
        [StaticStrings.SettingKey28()] = StaticStrings.LookupSource3(),
    };
    /// <summary>
    /// Keys that get a boolean editor; EditorOf consults this set only when neither Choices nor
    /// Lookups holds the key. The collection initializer calls Add, which returns false on a
    /// repeated key rather than throwing, so a duplicate entry here is silently ignored.
    /// </summary>
    private static readonly HashSet<string> Booleans = new(StringComparer.OrdinalIgnoreCase)
    {
        StaticStrings.SettingKey15(), StaticStrings.SettingKey17(),
        StaticStrings.SettingKey36(), StaticStrings.SettingKey37(),
        StaticStrings.SettingKey61(), StaticStrings.SettingKey62(),
        StaticStrings.SettingKey64(), StaticStrings.SettingKey65(),
        StaticStrings.SettingKey19(), StaticStrings.SettingKey20(),
        StaticStrings.SettingKey21(), StaticStrings.SettingKey22(),
        StaticStrings.SettingKey31(), StaticStrings.SettingKey32(),
        StaticStrings.SettingKey33(), StaticStrings.SettingKey34(),
        StaticStrings.SettingKey54(), StaticStrings.SettingKey55(),
        StaticStrings.SettingKey40(), StaticStrings.SettingKey43(),
    };
    /// <summary>
    /// Keys that get a numeric editor, reached only after the chooser, lookup and boolean checks
    /// all miss. SettingKey56 appears here and also has catalog description text, because the
    /// description and editor tables are independent and each key must be registered in both where
    /// needed.
    /// </summary>
    private static readonly HashSet<string> Numbers = new(StringComparer.OrdinalIgnoreCase)
    {
        StaticStrings.SettingKey10(), StaticStrings.SettingKey11(), StaticStrings.SettingKey12(),
        StaticStrings.SettingKey29(), StaticStrings.SettingKey66(), StaticStrings.SettingKey67(),
        StaticStrings.SettingKey68(), StaticStrings.SettingKey69(), StaticStrings.SettingKey70(),
        StaticStrings.SettingKey71(), StaticStrings.SettingKey57(), StaticStrings.SettingKey58(),
        StaticStrings.SettingKey60(), StaticStrings.SettingKey56(), StaticStrings.SettingKey41(),
        StaticStrings.SettingKey42(), StaticStrings.SettingKey44(), StaticStrings.SettingKey45(),
        StaticStrings.SettingKey46(), StaticStrings.SettingKey47(), StaticStrings.SettingKey48(),
        StaticStrings.SettingKey49(), StaticStrings.SettingKey50(), StaticStrings.SettingKey51(),
        StaticStrings.SettingKey52(), StaticStrings.SettingKey53(),
    };
    /// <summary>
    /// Lists the chooser settings with their permitted values, in the order they are offered.
    /// EditorOf returns these arrays themselves rather than copies, so a caller that reorders or
    /// overwrites an element changes what every later call sees; treat them as read-only.
    /// SettingKey16 is also a fee-only key and has catalog description text.
    /// </summary>
    private static readonly Dictionary<string, string[]> Choices = new(StringComparer.OrdinalIgnoreCase)
    {
        [StaticStrings.SettingKey16()] = [StaticStrings.Setting16Option1(), StaticStrings.Setting16Option2(), StaticStrings.Setting16Option3()],
        [StaticStrings.SettingKey23()] = [StaticStrings.Setting23Option1(), StaticStrings.Setting23Option2(), StaticStrings.Setting23Option3()],
        [StaticStrings.SettingKey30()] = [StaticStrings.Setting30Option1(), StaticStrings.Setting30Option2()],
        [StaticStrings.SettingKey59()] = [StaticStrings.Setting59Option1(), StaticStrings.Setting59Option2()],
        [StaticStrings.SettingKey04()] = [StaticStrings.Setting04Option1(), StaticStrings.Setting04Option2(), StaticStrings.Setting04Option3()],
        [StaticStrings.SettingKey05()] = [StaticStrings.Setting05Option1(), StaticStrings.Setting05Option2(), StaticStrings.Setting05Option3()],
        [StaticStrings.SettingKey06()] = [StaticStrings.Setting06Option1(), StaticStrings.Setting06Option2()],
        [StaticStrings.SettingKey07()] = [StaticStrings.Setting07Option1(), StaticStrings.Setting07Option2()],
        [StaticStrings.SettingKey09()] = [StaticStrings.Setting09Option1(), StaticStrings.Setting09Option2(), StaticStrings.Setting09Option3()],
    };
}
