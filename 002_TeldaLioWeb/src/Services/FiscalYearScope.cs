using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// The fiscal year a posting belongs to: the year whose dates hold the posting date, which must
/// not be closed. Every poster asks here before it writes to the ledger.
/// </summary>
public static class FiscalYearScope
{
    /// <summary>What the caller is doing, for the refusal message.</summary>
    public static class Action
    {
        public const string Create = "ثبت سند";
    }

    /// <summary>The id of the open fiscal year holding <paramref name="date"/>.</summary>
    public static async Task<int> ResolveOpenAsync(DbConnection conn, DbTransaction? tx, DateTime date, string? purpose = null)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT FiscalYearID, Name, IsClosed FROM FiscalYear WHERE @d >= StartDate AND @d <= EndDate ORDER BY StartDate DESC LIMIT 1", tx);
        cmd.Parameters.AddWithValue("@d", date.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            throw new InvalidOperationException($"{Label(purpose)}: سال مالی برای تاریخ {date:yyyy/MM/dd} تعریف نشده است.");
        if (DbRows.Int(r, "IsClosed") == 1)
            throw new InvalidOperationException($"{Label(purpose)}: سال مالی «{DbRows.Text(r, "Name")}» بسته است.");
        return DbRows.Int(r, "FiscalYearID");
    }

    /// <summary>Refuses a posting into a missing or closed year, or dated outside its year.</summary>
    public static async Task EnsureWritableAsync(DbConnection conn, DbTransaction? tx, int fiscalYearId, DateTime date, string? action = null)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT Name, StartDate, EndDate, IsClosed FROM FiscalYear WHERE FiscalYearID = @id", tx);
        cmd.Parameters.AddWithValue("@id", fiscalYearId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            throw new InvalidOperationException($"{Label(action)}: سال مالی یافت نشد.");
        var name = DbRows.Text(r, "Name");
        if (DbRows.Int(r, "IsClosed") == 1)
            throw new InvalidOperationException($"{Label(action)}: سال مالی «{name}» بسته است.");
        if (date.Date < DbRows.DateVal(r, "StartDate").Date || date.Date > DbRows.DateVal(r, "EndDate").Date)
            throw new InvalidOperationException($"{Label(action)}: تاریخ {date:yyyy/MM/dd} در سال مالی «{name}» نیست.");
    }

    private static string Label(string? text) => string.IsNullOrWhiteSpace(text) ? Action.Create : text;
}
