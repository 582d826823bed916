using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Institutions;

/// <summary>
/// Auto-numbering for course codes: a course code is CRS-### per
/// institution, so every course gets a distinct code without anyone
/// having to invent one.
/// </summary>
public static class CourseCodes
{
    public const string Prefix = "CRS-";

    /// <summary>
    /// The next unused CRS-### for this institution (the caller's
    /// transaction) — never below 001, gaps allowed.
    /// </summary>
    public static async Task<string> NextFreeAsync(DbConnection connection, DbTransaction transaction)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // FOR UPDATE locks the matching rows for the caller's transaction, so two concurrent calls
        // cannot both read the same used set and hand out one code twice.
        await using var lookup = connection.CreateCommand(@"
                SELECT `code` FROM `sis_courses`
                WHERE `Is_Deleted` = 0 AND `code` LIKE 'CRS-%'
                FOR UPDATE",
            transaction);
        // Only live codes are collected, so a soft-deleted course's code can be issued again.
        await using (var reader = await lookup.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                used.Add(reader.GetString(0));

        return NextFree(used);
    }

    /// <summary>
    /// First CRS-### (3-digit floor, but past 999 the number just grows)
    /// not in the set of codes already used.
    /// </summary>
    public static string NextFree(ISet<string> usedCodes)
    {
        // Scans upward from 1 and returns the first gap, e.g. used {CRS-001, CRS-003} gives
        // CRS-002, not CRS-004.
        for (var n = 1; n < 100_000; n++)
        {
            // D3 pads to at least three digits: 7 becomes CRS-007, while 1234 stays CRS-1234.
            var candidate = Prefix + n.ToString("D3");
            if (!usedCodes.Contains(candidate)) return candidate;
        }

        // Reached only when every number from 1 to 99,999 is already taken.
        throw new InvalidOperationException("لم يُعثر على رمز مقرر حر.");
    }
}
