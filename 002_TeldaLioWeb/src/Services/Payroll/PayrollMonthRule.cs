/*
 * Guards a payroll month before a new run is created. It finds the non-deleted runs for the year
 * and month and allows creation when there are none. It refuses when any run is approved, or when
 * the caller did not ask to replace drafts; otherwise it deletes every run it found. Passing a
 * transaction adds FOR UPDATE locks and routes the deletes through it, so a rollback restores
 * them.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// Two runs of the same month must not coexist — regenerating a month
/// implies the previous draft is discarded. An approved run locks its month permanently.
/// </summary>
public static class PayrollMonthRule
{
    public static async Task EnsureMonthFreeAsync(DbConnection conn, DbTransaction? tx, int year, int month,
        string title, bool replaceDraft)
    {
        var sql =
            "SELECT RunID,Status FROM tblPayrollRun WHERE AccountingYear=@y AND AccountingMonth=@m AND IFNULL(IsDeleted,0)=0"
            + (tx == null ? "" : " FOR UPDATE");
        await using var cmd = tx == null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue("@y", year);
        cmd.Parameters.AddWithValue("@m", month);
        var existing = new List<(int Id, string Status)>();
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync()) existing.Add((DbRows.Int(r, "RunID"), DbRows.Text(r, "Status")));
        }

        if (existing.Count == 0) return;

        // FirstOrDefault yields a default tuple with Id 0 when no run is approved, and the Id > 0
        // test relies on that.
        var approved = existing.FirstOrDefault(e => e.Status == PayrollRunStatus.Approved);
        if (approved.Id > 0)
            throw new InvalidOperationException(
                $"این ماه تغییرناپذیر است (دورهٔ «{title}» با شناسهٔ {approved.Id} تـأیید و قفل شده و قابل پاک‌سازی یا بازسازی نیست).");
        // The title is used only in these messages, and this error cites the first run found.
        if (!replaceDraft)
            throw new InvalidOperationException(
                $"برای این ماه و واحد حسابداری یک دورهٔ محاسبه‌شده «{title}» وجود دارد (شناسهٔ {existing[0].Id}، وضعیت {existing[0].Status}). ابتدا آن را به‌طور کامل پاک کنید یا واحد حسابداری / ماه را تغییر دهید.");

        // Draft or superseded-calculated would be ambiguous and duplicates per staff: discard fully.
        foreach (var run in existing)
        {
            // Runs are deleted outright by id, not flagged through IsDeleted.
            const string del = "DELETE FROM tblPayrollRun WHERE RunID=@id";
            await using var c = tx == null ? conn.CreateCommand(del) : conn.CreateCommand(del, tx);
            c.Parameters.AddWithValue("@id", run.Id);
            await c.ExecuteNonQueryAsync();
        }
    }
}
