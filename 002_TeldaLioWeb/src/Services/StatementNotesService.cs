using System;
using System.Collections.Generic;
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>خط یاداشت: کد/نام حساب + مبلغ دورهٔ جاری و مقایسه‌ای.</summary>
public sealed record NoteRow(string Code, string Name, decimal Amount, decimal? Comparative);

/// <summary>
/// یک یاداشت توضیحی متصل به بند صورت مالی.
/// </summary>
public sealed record StatementNote(
    int Number,
    string Key,
    string Title,
    int SortOrder,
    string Explain,
    IReadOnlyList<NoteRow> Rows,
    decimal Total,
    decimal ComparativeTotal,
    string CurrencyCode);

/// <summary>مجموعهٔ یاداشت‌های یک بازه.</summary>
public sealed record StatementNotesDto(
    DateTime FromDate,
    DateTime ToDate,
    string CurrencyCode,
    string CompanyName,
    IReadOnlyList<StatementNote> Notes);

/// <summary>درخواست ذخیرهٔ بدنهٔ یک یاداشت.</summary>
public sealed record StatementNoteSaveRequest(string Key, string Title, string Body, int SortOrder = 500);

/// <summary>
/// یک موردِ کنترلِ یکپارچگیِ صورت‌های مالی.
/// </summary>
public sealed record CrossCheckItem(
    string Code,
    string Title,
    string Why,
    bool Passed,
    decimal Left,
    decimal Right,
    decimal Difference,
    string Message);

/// <summary>
/// Explanatory notes to the financial statements: one note per root category of the chart, with its
/// accounts' amounts for the period and a year earlier, and the title and text saved for it.
/// </summary>
public sealed class StatementNotesService
{
    private readonly MelroliaConnectionFactory _db;

    public StatementNotesService(MelroliaConnectionFactory db) => _db = db;

    public async Task<StatementNotesDto> GetAsync(DateTime from, DateTime to)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var saved = new Dictionary<string, (string Title, string Body, int Sort)>();
        await using (var cmd = conn.CreateCommand("SELECT NoteKey, Title, COALESCE(Body, '') AS Body, SortOrder FROM statement_notes"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                saved[DbRows.Text(r, "NoteKey")] = (DbRows.Text(r, "Title"), DbRows.Text(r, "Body"), DbRows.Int(r, "SortOrder"));

        var current = await AmountsAsync(conn, from, to);
        var prior = await AmountsAsync(conn, from.AddYears(-1), to.AddYears(-1));
        var currency = await ScalarAsync(conn, "SELECT CurrencyCode FROM currency WHERE IsBase = 1 LIMIT 1") ?? BaseCurrency.Code;
        var company = await ScalarAsync(conn, "SELECT CompanyName FROM CompanyInfo ORDER BY CompanyID LIMIT 1") ?? "";

        var notes = new List<StatementNote>();
        await using (var cmd = conn.CreateCommand("SELECT AccMainCatID, CatIDNm, CatCode FROM tbl_mg_accmaincat WHERE CatLevel = 0 ORDER BY CatCode"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                var cat = DbRows.Int(r, "AccMainCatID");
                var key = DbRows.Text(r, "CatCode");
                var s = saved.GetValueOrDefault(key, (DbRows.Text(r, "CatIDNm"), "", 500));
                var rows = current.Where(a => a.Cat == cat)
                    .Select(a => new NoteRow(a.Code, a.Name, a.Amount,
                        prior.FirstOrDefault(p => p.Code == a.Code)?.Amount))
                    .OrderBy(x => x.Code, StringComparer.Ordinal).ToList();
                notes.Add(new StatementNote(0, key, s.Item1, s.Item3, s.Item2, rows,
                    rows.Sum(x => x.Amount), rows.Sum(x => x.Comparative ?? 0m), currency));
            }
        // Notes are numbered in their saved order.
        var numbered = notes.OrderBy(n => n.SortOrder).ThenBy(n => n.Key, StringComparer.Ordinal)
            .Select((n, i) => n with { Number = i + 1 }).ToList();
        return new StatementNotesDto(from, to, currency, company, numbered);
    }

    public async Task SaveNoteAsync(string key, string title, string body, int sortOrder)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("کلید یادداشت الزامی است.");
        if (string.IsNullOrWhiteSpace(title)) throw new InvalidOperationException("عنوان یادداشت الزامی است.");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("""
            INSERT INTO statement_notes (NoteKey, Title, Body, SortOrder, UpdatedAt) VALUES (@k, @t, @b, @s, NOW())
            ON DUPLICATE KEY UPDATE Title = VALUES(Title), Body = VALUES(Body), SortOrder = VALUES(SortOrder), UpdatedAt = NOW()
            """);
        cmd.Parameters.AddWithValue("@k", key.Trim());
        cmd.Parameters.AddWithValue("@t", title.Trim());
        cmd.Parameters.AddWithValue("@b", body ?? "");
        cmd.Parameters.AddWithValue("@s", sortOrder);
        await cmd.ExecuteNonQueryAsync();
    }

    private sealed record AccountAmount(int Cat, string Code, string Name, decimal Amount);

    /// <summary>
    /// Balance-sheet accounts (categories 1 and 2) at the end of the period, result accounts
    /// (3 and 4) over it, each on its natural side; accounts with nothing are left out.
    /// </summary>
    private static async Task<List<AccountAmount>> AmountsAsync(DbConnection conn, DateTime from, DateTime to)
    {
        await using var cmd = conn.CreateCommand("""
            SELECT a.AccountCatID AS Cat, a.AccountCode, a.AccountName,
                   SUM(CASE WHEN a.AccountCatID IN (1, 2) OR h.RegHeadDate >= @from THEN b.DebitBC - b.CreditBC ELSE 0 END) AS Net
            FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID JOIN accounts a ON a.AccountID = b.AccountID
            WHERE h.IsPosted = 1 AND b.IsVoided = 0 AND h.RegHeadDate < @toEx AND a.AccountCatID IN (1, 2, 3, 4)
            GROUP BY a.AccountCatID, a.AccountCode, a.AccountName
            """);
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@toEx", to.Date.AddDays(1));
        var list = new List<AccountAmount>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var cat = DbRows.Int(r, "Cat");
            var net = DbRows.Decimal(r, "Net");
            if (net == 0m) continue;
            list.Add(new AccountAmount(cat, DbRows.Text(r, "AccountCode"), DbRows.Text(r, "AccountName"),
                cat is 2 or 4 ? -net : net));
        }
        return list;
    }

    private static async Task<string?> ScalarAsync(DbConnection conn, string sql)
    {
        await using var cmd = conn.CreateCommand(sql);
        var v = await cmd.ExecuteScalarAsync();
        return v is null or DBNull ? null : v.ToString();
    }
}
