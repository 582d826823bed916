namespace TeldaLio.Web.Services.School;

/// <summary>
/// The reason a discount is given, with its display label.
/// </summary>
public static class DiscountReasons
{
    public const string Merit = "Merit";
    public const string Hardship = "Hardship";
    public const string Sibling = "Sibling";
    public const string Staff = "Staff";
    public const string Manual = "Manual";

    /// <summary>
    /// The check is case-insensitive through the Labels comparer. A null value returns false
    /// instead of throwing from ContainsKey.
    /// </summary>
    public static bool IsKnown(string v) => v is not null && Labels.ContainsKey(v);

    /// <summary>
    /// The reasons in the order they are offered.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase)
    {
        [Merit] = "Merit / top student",
        [Hardship] = "Financial hardship",
        [Sibling] = "Sibling",
        [Staff] = "Staff child",
        [Manual] = "Manual (other)",
    };
}
