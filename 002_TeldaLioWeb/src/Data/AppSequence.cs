using System.Data.Common;
using MySqlConnector;

namespace TeldaLio.Web.Data;

/// <summary>
/// Application-side monotonic integer sequences backed by the `app_sequences` table.
///
/// Usage:
///     var no = await AppSequence.NextIntAsync(conn, tx, "BillNoSeq");
///     var code = await AppSequence.NextMonthlyCodeAsync(conn, tx, "BILL", DateTime.UtcNow);
///
/// Thread-safe via MariaDB's atomic INSERT ... ON DUPLICATE KEY UPDATE LAST_INSERT_ID(next_val + 1).
/// </summary>
public static class AppSequence
{
    /// <summary>Sequence of journal entry references (RegHeadRef).</summary>
    public const string RegHead = "jour_reghead.RegHeadRef";

    /// <summary>Sequence of imported item serials.</summary>
    public const string KeyItemSerialSeq = "KeyItemSerialSeq";

    /// <summary>Allocate the next value as long.</summary>
    public static async Task<long> NextLongAsync(DbConnection conn, DbTransaction? tx, string seqName)
    {
        // MySqlConnector+MariaDB atomic INSERT pattern — LAST_INSERT_ID(next_val + 1)
        // returns the value after the update, which is the value just allocated.
        await using var ins = conn.CreateCommand(@"
INSERT INTO app_sequences (sequence_name, next_val)
VALUES (@name, LAST_INSERT_ID(2))
ON DUPLICATE KEY UPDATE next_val = LAST_INSERT_ID(next_val + 1);", tx);
        // Sequence names are per counter, such as "BILL-202601", so each name counts
        // independently.
        ins.Parameters.AddWithValue("@name", seqName);
        await ins.ExecuteNonQueryAsync();

        // LAST_INSERT_ID is per connection, so this must run on the same connection right after
        // the insert, with no other insert in between.
        await using var sel = conn.CreateCommand("SELECT LAST_INSERT_ID();", tx);
        sel.Parameters.AddWithValue("@name", seqName); // unused but keeps signature consistent
        var scalar = await sel.ExecuteScalarAsync();
        // The first allocation for a new name returns 2, because the insert seeds
        // LAST_INSERT_ID(2).
        return Convert.ToInt64(scalar ?? 1L);
    }

    /// <summary>Allocate the next value as int (for codes that fit in 32 bits).</summary>
    public static async Task<int> NextIntAsync(DbConnection conn, DbTransaction? tx, string seqName)
    {
        var v = await NextLongAsync(conn, tx, seqName);
        // Unchecked cast; values above int.MaxValue wrap to negative.
        return (int)v;
    }

    /// <summary>
    /// Returns a code like "BILL-202601-0000123" based on the year-month at allocation time.
    /// The sequence name includes the YYYYMM so monthly numbering resets rather than contending
    /// with a single global counter.
    /// </summary>
    public static async Task<string> NextMonthlyCodeAsync(DbConnection conn, DbTransaction? tx, string prefix, DateTime date)
    {
        // Uses the date as passed, so callers choose UTC or local; a month boundary differs
        // between them.
        var ym = date.ToString("yyyyMM");
        var seq = prefix + "-" + ym;
        var n = await NextIntAsync(conn, tx, seq);
        // D7 pads to seven digits but does not truncate, e.g. 123 gives "BILL-202601-0000123" and
        // 12345678 gives eight digits.
        return $"{prefix}-{ym}-{n:D7}";
    }

    /// <summary>Returns a code like "LCR-2026-0000123" from its own yearly sequence.</summary>
    public static async Task<string> NextYearlyCodeAsync(DbConnection conn, DbTransaction? tx, string prefix, DateTime date)
    {
        var year = date.Year.ToString();
        var seq = prefix + "-" + year;
        var n = await NextIntAsync(conn, tx, seq);
        return $"{prefix}-{year}-{n:D7}";
    }

    /// <summary>Sequence of item unit ids.</summary>
    public const string ItemUnit = "ItemUnit";
    /// <summary>Sequence of invoice numbers.</summary>
    public const string Invoices = "Invoices";
}
