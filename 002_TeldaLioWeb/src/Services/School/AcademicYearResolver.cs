using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// Resolves the current academic year id (the ONE is_current row), or null when none is
/// marked current yet (fresh install).
/// </summary>
public static class AcademicYearResolver
{
    public static async Task<int?> CurrentAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction? tx = null)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT AcademicYearID FROM academic_years WHERE is_current = 1 LIMIT 1", tx);
        var v = await cmd.ExecuteScalarAsync();
        // An empty result and a NULL column both give null, so a missing current year is never
        // read as id 0.
        return v is null or DBNull ? null : Convert.ToInt32(v);
    }
}
