using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// سال تحصیلی بسته، بسته می‌ماند: نوشتن در داده‌های یک سال بسته رد می‌شود.
/// </summary>
public static class AcademicYearGuard
{
    /// <summary>اگر سال تحصیلی یافت نشود یا بسته باشد استثنا می‌زند. پرس‌وجو در همان تراکنش tx اجرا می‌شود.</summary>
    public static async Task EnsureOpenAsync(DbConnection conn, DbTransaction tx, int academicYearId, string action = "ویرایش")
    {
        // The command is bound to tx so the closed check sees the same transactional state as the
        // write that follows it.
        await using DbCommand cmd = conn.CreateCommand(
            "SELECT YearName, IsClosed FROM AcademicYears WHERE AcademicYearID=@id", tx);
        cmd.Parameters.AddWithValue("@id", academicYearId);
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        // A missing year throws too, so an unknown id never passes as open.
        if (!await r.ReadAsync()) throw new InvalidOperationException("سال تحصیلی یافت نشد.");
        // IsClosed is read through Convert.ToInt32, so a stored 1 means closed; any other value
        // lets the write proceed.
        if (Convert.ToInt32(r.GetValue(1)) == 1)
            throw new InvalidOperationException($"سال تحصیلی «{r.GetString(0)}» بسته است و قابل {action} نیست (اسناد سال‌های بسته تغییرناپذیرند).");
    }
}
