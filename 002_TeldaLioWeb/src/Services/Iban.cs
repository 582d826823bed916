using System.Text.RegularExpressions;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Shape and checksum checks for Iraqi IBANs. Call Normalize first, then Validate.
/// </summary>
public static class Iban
{
    // IQ + 2 check digits + 4-letter bank code + 15 digits = 23 chars.
    private static readonly Regex IraqiShape = new(@"^IQ\d{2}[A-Z]{4}\d{15}$", RegexOptions.Compiled);

    /// <summary>Uppercase + strip spaces/dashes so users can paste the friendly grouped form.
    /// Returns null for blank input.</summary>
    public static string? Normalize(string? iban)
    {
        if (string.IsNullOrWhiteSpace(iban)) return null;
        return new string(iban.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
    }

    /// <summary>Null if <paramref name="normalized"/> is a valid Iraqi IBAN, otherwise a reason message.</summary>
    public static string? Validate(string normalized)
    {
        // The length check is also covered by the regex, which matches exactly 23 characters.
        // Example: "IQ98 NBIQ 8501 2345 6789 012" normalizes to 23 characters.
        if (normalized.Length != 23 || !IraqiShape.IsMatch(normalized))
            return "IBAN format is invalid.";
        if (Mod97(normalized) != 1)
            return "IBAN checksum is invalid.";
        return null;
    }

    /// <summary>Rearrange so the 4 check chars sit at the end, replace letters with A=10..Z=35,
    /// then reduce mod 97. IBAN is valid iff the remainder is exactly 1. Piecewise reduction keeps
    /// every intermediate under int32 range, so no BigInteger is needed.</summary>
    public static int Mod97(string iban)
    {
        // This moves "IQ" and the two check digits behind the rest. The input must be at least 4
        // characters long, or the slicing throws.
        var rearranged = iban[4..] + iban[..4];
        var remainder = 0;
        foreach (var c in rearranged)
        {
            // This mapping assumes an uppercase letter or a digit. Validate guarantees that
            // through its regex.
            int n = char.IsDigit(c) ? c - '0' : c - 'A' + 10;
            // digits need 1 shift, letters 2 — multiplying remainder by the per-char factor up front
            // would overflow, so shift piecewise.
            remainder = n >= 10
                ? (remainder * 100 + n) % 97
                : (remainder * 10 + n) % 97;
        }
        // The remainder is always in 0..96. The largest intermediate is 96*100+35, far below int
        // range.
        return remainder;
    }
}
