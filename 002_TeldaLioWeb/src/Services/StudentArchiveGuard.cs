using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services
{
    /// <summary>
    /// محافظ آرشیو دانش‌آموز.
    /// قبل از هر تغییری چک می‌کنه که vStudentBalance.IsArchived = 0 باشه،
    /// وگرنه reject می‌کنه با پیام فارسی مشخص.
    /// </summary>
    public static class StudentArchiveGuard
    {
        /// <summary>
        /// Throws on failure and returns nothing otherwise; pass the caller's transaction so the
        /// check reads the same snapshot.
        /// </summary>
        public static async Task EnsureNotArchivedAsync(DbConnection conn, DbTransaction? tx,
            int studentId, string action)
        {
            await using var cmd = conn.CreateCommand("SELECT StudentName, IsArchived FROM vStudentBalance WHERE StudentID=@sid", tx);
            cmd.Parameters.AddWithValue("@sid", studentId);
            await using var r = await cmd.ExecuteReaderAsync();
            // A missing row is treated as an error rather than as not archived, so changes to
            // unknown students are refused.
            if (!await r.ReadAsync())
                throw new InvalidOperationException("دانش‌آموز یافت نشد.");
            // Only the value 1 blocks; any other archive flag lets the change proceed.
            if (Convert.ToInt32(r["IsArchived"]) == 1)
                throw new InvalidOperationException($"حساب {r["StudentName"]} آرشیو شده و تغییر {action} امکان‌پذیر نیست. ابتدا از آرشیو خارج کنید.");
        }
    }
}
