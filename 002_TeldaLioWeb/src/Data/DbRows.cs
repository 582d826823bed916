/*
 * Reads a column by name from the reader's current row and converts it, turning SQL NULL into a
 * per-type default instead of throwing.
 */
using System.Data.Common;

namespace TeldaLio.Web.Data;

public static class DbRows
{
    public static int Int(this DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        // Convert.ToInt32 accepts any convertible provider type, so a long 42 or a decimal 42.0
        // both give 42; values outside int range throw OverflowException.
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
    }

    public static long Long(this DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal));
    }

    public static decimal Decimal(this DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToDecimal(reader.GetValue(ordinal));
    }

    public static string Text(this DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? "" : Convert.ToString(reader.GetValue(ordinal)) ?? "";
    }

    /// <summary>
    /// Unlike Text, which gives "" for NULL, this gives null for NULL, empty or whitespace, and
    /// trims other values, so "  ab " becomes "ab".
    /// </summary>
    public static string? TextOrNull(this DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        if (reader.IsDBNull(ordinal))
            return null;
        var value = Convert.ToString(reader.GetValue(ordinal));
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public static DateTime? Date(this DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : Convert.ToDateTime(reader.GetValue(ordinal));
    }

    public static DateTime DateVal(this DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        // NULL maps to DateTime.MinValue here, whereas Date returns null.
        return reader.IsDBNull(ordinal) ? DateTime.MinValue : Convert.ToDateTime(reader.GetValue(ordinal));
    }

    public static TimeSpan Time(this DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        if (reader.IsDBNull(ordinal))
            return TimeSpan.Zero;
        var value = reader.GetValue(ordinal);
        // A TIME value that arrives as a TimeSpan is used as is; any other type is parsed from its
        // string form, so "08:30:00" gives 8h30m, and a bad format throws.
        return value is TimeSpan t ? t : TimeSpan.Parse(value.ToString()!);
    }
}
