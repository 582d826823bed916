/*
 * Reads and changes the number of decimals money is displayed with, kept in the currency table's
 * decimals column. GetAsync returns the current value clamped to 0 to 6 along with the currency
 * code and name. SaveAsync validates the new value and, when lowering, counts stored amounts that
 * would show rounded. It writes only once that count is zero or the caller confirms, then adds an
 * audit entry with the old and new decimals.
 */
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Settings;

// The number of decimals money is shown with is an install-level *display* preference. Stored amounts are never
// rounded or changed here. Lowering the decimals first counts stored amounts with finer precision and, if there
// are any, asks the caller to confirm before saving.
public sealed record MoneyFormatInfo(int Decimals, int MaxDecimals, string CurrencyCode, string CurrencyName);

/// <summary>
/// Confirm only matters when lowering the decimals finds finer stored amounts; set it to true to
/// save anyway.
/// </summary>
public sealed record SaveMoneyFormatRequest(int Decimals, bool Confirm = false);

/// <summary>
/// Saved set to false with FinerAmounts above zero means confirmation is needed; Decimals then
/// holds the unchanged current value.
/// </summary>
public sealed record SaveMoneyFormatResult(bool Saved, int Decimals, long FinerAmounts, string Message);

public sealed class MoneyFormatService
{
    public const int MaxDecimals = 6;

    private readonly MelroliaConnectionFactory _db;
    private readonly AuditLogService _auditLog;

    public MoneyFormatService(MelroliaConnectionFactory db, AuditLogService auditLog)
    {
        _db = db;
        _auditLog = auditLog;
    }

    /// <summary>
    /// Reads the first row the query returns and clamps its decimals to 0 to 6, so a stored 9 is
    /// reported as 6. A table with no rows throws.
    /// </summary>
    public async Task<MoneyFormatInfo> GetAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("""
            SELECT decimals, currencyCode, currencyName
              FROM currency
              LIMIT 1
            """);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            throw new InvalidOperationException("no currency configured");
        return new MoneyFormatInfo(
            Decimals: Math.Clamp(r.GetInt32(0), 0, MaxDecimals),
            MaxDecimals: MaxDecimals,
            CurrencyCode: r.GetString(1),
            CurrencyName: r.GetString(2));
    }

    public async Task<SaveMoneyFormatResult> SaveAsync(SaveMoneyFormatRequest req)
    {
        if (req.Decimals < 0 || req.Decimals > MaxDecimals)
            throw new InvalidOperationException($"decimals must be between 0 and {MaxDecimals}.");

        var current = await GetAsync();
        // Returning early skips both the count and the audit entry, so saving the same value again
        // leaves no log.
        if (current.Decimals == req.Decimals)
            return new SaveMoneyFormatResult(true, req.Decimals, 0, "Display unchanged");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Lowering only changes the display; count the stored amounts that would show rounded and ask first.
        var finer = 0L;
        if (req.Decimals < current.Decimals)
        {
            // Passes each amount column through tjoin with the requested decimals and counts rows
            // whose result is between 1 and 9. Eight subqueries over seven tables are added
            // together; admin_amount_changes is counted once for each of its two columns, so one
            // of its rows can add 2.
            await using var cmd = conn.CreateCommand($"""
                SELECT (SELECT COUNT(*) FROM payments             WHERE tjoin(amount,       @p1) BETWEEN 1 AND 9) +
                       (SELECT COUNT(*) FROM fees                 WHERE tjoin(amount,       @p1) BETWEEN 1 AND 9) +
                       (SELECT COUNT(*) FROM teacher_payroll      WHERE tjoin(amount,       @p1) BETWEEN 1 AND 9) +
                       (SELECT COUNT(*) FROM admin_amount_changes WHERE tjoin(old_amount,   @p1) BETWEEN 1 AND 9) +
                       (SELECT COUNT(*) FROM admin_amount_changes WHERE tjoin(new_amount,   @p1) BETWEEN 1 AND 9) +
                       (SELECT COUNT(*) FROM teacher_adjustments  WHERE tjoin(amount,       @p1) BETWEEN 1 AND 9) +
                       (SELECT COUNT(*) FROM package_payments     WHERE tjoin(amountPaid,   @p1) BETWEEN 1 AND 9) +
                       (SELECT COUNT(*) FROM teacher_badge_history WHERE tjoin(rateAtLevel, @p1) BETWEEN 1 AND 9)
                """);
            var p = cmd.CreateParameter();
            p.ParameterName = "@p1";
            p.Value = req.Decimals;
            cmd.Parameters.Add(p);
            var scalar = await cmd.ExecuteScalarAsync();
            // A null scalar is read as 0, which lets the save go ahead without confirmation.
            finer = Convert.ToInt64(scalar ?? 0L);
            // Raising the decimals never reaches this check, so it saves at once with a count of
            // 0.
            if (finer > 0 && !req.Confirm)
            {
                var countMsg = $"There are {finer:N0} stored amounts with finer precision than {req.Decimals} decimals; they will display rounded.";
                return new SaveMoneyFormatResult(false, current.Decimals, finer,
                    countMsg + " Confirm to save this display change. The stored values are unchanged.");
            }
        }

        // UPDATE currency SET decimals = @p1
        await using (var cmd = conn.CreateCommand("UPDATE currency SET decimals = @p1"))
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@p1";
            p.Value = req.Decimals;
            cmd.Parameters.Add(p);
            await cmd.ExecuteNonQueryAsync();
        }

        // Runs only after the update and records the old and new decimals; the note also gives how
        // many finer amounts will now show rounded.
        await _auditLog.SafeLogAsync(
            AuditActions.MoneyFormatChanged,
            "تغییر مقیاس نمایش پول",
            current.CurrencyCode,
            null,
            new { Decimals = current.Decimals },
            new { Decimals = req.Decimals },
            "settings",
            $"د {current.Decimals} → د {req.Decimals}" +
            (finer > 0 ? $" {finer:N0} مقدار دقیق‌تر برای نمایش گرد می‌شود." : " هیچ مقدار دقیق‌تری جا نمی‌ماند."));

        return new SaveMoneyFormatResult(true, req.Decimals, finer, "Saved");
    }
}
