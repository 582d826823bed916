namespace TeldaLio.Web.Services.School;

/// <summary>
/// How a discount is expressed. The stored values are fixed strings.
///
/// - Percent: a percentage of the fee.<br/>
/// - Amount: a flat sum off the fee.<br/>
/// - FullExempt: the whole fee.<br/>
/// </summary>
public static class DiscountKinds
{
    public const string Percent = "Percent";
    public const string Amount = "Amount";
    public const string FullExempt = "FullExempt";
    /// <summary>
    /// The comparison is exact and case-sensitive, unlike DiscountReasons.IsKnown.
    /// </summary>
    public static bool IsKnown(string v) =>
        v is Percent or Amount or FullExempt;
}
