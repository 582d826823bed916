/*
 * Loads attendance rules from the key/value rows returned by the cqc() query into an immutable
 * record, turning each raw string into a typed value through a default, a clamp range or an
 * allowed-choice list. LoadAsync reads every row once into a map, and the local helpers Str and
 * Int then resolve each key against that map before the record is built. The static MoneyKeys and
 * Choices tables describe the same keys for editing. Rules and IsDayClosed derive values from a
 * loaded record.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Admin-tunable attendance rules (system_settings). An unset or a malformed
/// value falls back to its default, never a crash; a value outside a key's
/// allowed choices falls back as well.
/// </summary>
public sealed record AttendanceSettings(
    int DuplicatePunchSeconds,
    int MinOutGapMinutes,
    int GraceMinutes,
    int EarlyGraceMinutes,
    string LateCountMode,
    string MissingCheckoutPolicy,
    int HalfDayBelowPercent,
    string AbsenceMode,
    string AbsenceScope,
    TimeSpan DayCloseTime,
    DateTime? AutoCloseStartDate,
    string LateDeductionMode,
    bool LateDeductionIncludeEarly,
    int MonthlyLateAllowanceMinutes,
    int DeductionDayMinutes,
    string MinutesToDaysRounding,
    decimal PerMinuteAmount,
    string AnnualLeaveCountMode = "WorkingDays")
{
    /// <summary>
    /// Builds a new AttendanceRules on each read, using only the duplicate-punch and minimum
    /// out-gap values.
    /// </summary>
    public AttendanceRules Rules => new AttendanceRules(DuplicatePunchSeconds, MinOutGapMinutes);

    /// <summary>Keys that affect money (deductions), kept apart for the edit page.</summary>
    public static readonly IReadOnlySet<string> MoneyKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        daa.hnb.BLC(), daa.hnb.BLc(), daa.hnb.BLD(), daa.hnb.BLd(),
        daa.hnb.BLE(), daa.hnb.BLe(), daa.hnb.BLF(), daa.hnb.BLf()
    };

    /// <summary>Allowed values per key; null means a free (numeric/date/time) value.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> Choices = new Dictionary<string, string[]>
    {
        [daa.hnb.BLG()] = null,
        [daa.hnb.BLg()] = null,
        [daa.hnb.BLH()] = null,
        [daa.hnb.BLh()] = null,
        [daa.hnb.BLI()] = new[] { daa.hnb.BLi(), daa.hnb.BLJ() },
        [daa.hnb.BLj()] = new[] { daa.hnb.BLK(), daa.hnb.vl() },
        [daa.hnb.BLk()] = null,
        [daa.hnb.BLF()] = new[] { daa.hnb.BLL(), daa.hnb.aWz(), daa.hnb.BLl() },
        [daa.hnb.BLf()] = new[] { daa.hnb.BLM(), daa.hnb.BLm() },
        [daa.hnb.BLN()] = null,
        [daa.hnb.BLn()] = null,
        [daa.hnb.BLC()] = new[] { daa.hnb.uk(), daa.hnb.BLO(), daa.hnb.BLo() },
        [daa.hnb.BLc()] = new[] { daa.hnb.Fg(), daa.hnb.pc() },
        [daa.hnb.BLD()] = null,
        [daa.hnb.BLd()] = null,
        [daa.hnb.BLE()] = new[] { daa.hnb.BLP(), daa.hnb.vl(), daa.hnb.BLp() },
        [daa.hnb.BLe()] = null,
        [daa.hnb.BLQ()] = new[] { daa.hnb.BLq(), daa.hnb.BLR() }
    };

    /// <summary>
    /// The optional transaction is passed to the command so the read can run inside a caller's open
    /// transaction. Each call queries the database again.
    /// </summary>
    public static async Task<AttendanceSettings> LoadAsync(DbConnection conn, DbTransaction tx = null)
    {
        // The map ignores case, so a stored key that differs only in letter case still matches. If
        // the same key comes back twice, the later row wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using (DbCommand cmd = conn.CreateCommand(daa.hnb.cqc(), tx))
        await using (DbDataReader r = await cmd.ExecuteReaderAsync())
        {
            // Column 0 is the key and column 1 is the value. Values are trimmed so stray spaces
            // don't break parsing or choice matching, and a database null becomes the cr() string.
            while (await r.ReadAsync())
                map[r.GetString(0)] = r.IsDBNull(1) ? daa.hnb.cr() : r.GetString(1).Trim();
        }

        string Str(string key, string fallback, string[] allowed = null)
        {
            // Every lookup adds the BLr() prefix to the short key. A missing key, or a value that
            // is empty after trimming, yields the fallback.
            string value = map.TryGetValue(daa.hnb.BLr() + key, out string raw) && raw.Length > 0 ? raw : fallback;
            // The allowed check ignores case but returns the stored spelling unchanged. A value
            // outside the list gives the fallback, and the fallback itself is never checked.
            if (allowed != null && !((ReadOnlySpan<string>)allowed).Contains(value, StringComparer.OrdinalIgnoreCase))
                return fallback;
            return value;
        }

        int Int(string key, int fallback, int min, int max)
        {
            // Missing or non-integer text gives the fallback. A parsed value is clamped rather
            // than rejected: for example, 5000 duplicate-punch seconds becomes 3600 and -5 becomes
            // 0.
            if (!map.TryGetValue(daa.hnb.BLr() + key, out string raw) || !int.TryParse(raw, out int n))
                return fallback;
            return Math.Clamp(n, min, max);
        }

        // A span of one day or more, such as "1.02:00" (26 hours), is rejected along with
        // unparsable text, and both fall back to 16:00.
        TimeSpan dayClose = TimeSpan.TryParse(Str(daa.hnb.BLN(), daa.hnb.cqD()), CultureInfo.InvariantCulture, out TimeSpan parsedClose)
            && parsedClose < TimeSpan.FromDays(1)
            ? parsedClose
            : new TimeSpan(16, 0, 0);

        // Any time of day in the stored value is dropped. Text that does not parse leaves the
        // start unset (null).
        DateTime? autoCloseStart = DateTime.TryParse(Str(daa.hnb.BLn(), daa.hnb.cr()), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedStart)
            ? parsedStart.Date
            : null;

        // NumberStyles.Number accepts thousands separators, so "1,250.50" reads as 1250.50. Zero,
        // negative and unparsable amounts all become zero.
        decimal perMinute = decimal.TryParse(Str(daa.hnb.BLe(), daa.hnb.Fg()), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedAmount)
            && parsedAmount > decimal.Zero
            ? parsedAmount
            : decimal.Zero;

        int duplicatePunchSeconds = Int(daa.hnb.BLG(), 120, 0, 3600);
        int minOutGapMinutes = Int(daa.hnb.BLg(), 30, 0, 720);
        int graceMinutes = Int(daa.hnb.BLH(), 10, 0, 240);
        int earlyGraceMinutes = Int(daa.hnb.BLh(), 10, 0, 240);
        // Each allowed list here repeats the matching Choices entry. A choice added to Choices but
        // not here falls back on load.
        string lateCountMode = Str(daa.hnb.BLI(), daa.hnb.BLi(), new[] { daa.hnb.BLi(), daa.hnb.BLJ() });
        string missingCheckoutPolicy = Str(daa.hnb.BLj(), daa.hnb.BLK(), new[] { daa.hnb.BLK(), daa.hnb.vl() });
        int halfDayBelowPercent = Int(daa.hnb.BLk(), 0, 0, 100);
        string absenceMode = Str(daa.hnb.BLF(), daa.hnb.BLl(), new[] { daa.hnb.BLL(), daa.hnb.aWz(), daa.hnb.BLl() });
        string absenceScope = Str(daa.hnb.BLf(), daa.hnb.BLM(), new[] { daa.hnb.BLM(), daa.hnb.BLm() });
        string lateDeductionMode = Str(daa.hnb.BLC(), daa.hnb.uk(), new[] { daa.hnb.uk(), daa.hnb.BLO(), daa.hnb.BLo() });
        // No allowed list is passed here, so any stored text is kept for the exact comparison
        // below.
        string includeEarly = Str(daa.hnb.BLc(), daa.hnb.pc());
        // These comparisons are exact and case-sensitive, so only the pc() or axv() spelling sets
        // the flag. An unset key takes the pc() fallback and so yields true.
        bool lateDeductionIncludeEarly = includeEarly == daa.hnb.pc() || includeEarly == daa.hnb.axv();

        // The last four arguments are resolved inline in constructor order. The final one replaces
        // the record's AnnualLeaveCountMode default.
        return new AttendanceSettings(
            duplicatePunchSeconds,
            minOutGapMinutes,
            graceMinutes,
            earlyGraceMinutes,
            lateCountMode,
            missingCheckoutPolicy,
            halfDayBelowPercent,
            absenceMode,
            absenceScope,
            dayClose,
            autoCloseStart,
            lateDeductionMode,
            lateDeductionIncludeEarly,
            Int(daa.hnb.BLD(), 0, 0, 100000),
            Int(daa.hnb.BLd(), 0, 0, 1440),
            Str(daa.hnb.BLE(), daa.hnb.BLP(), new[] { daa.hnb.BLP(), daa.hnb.vl(), daa.hnb.BLp() }),
            perMinute,
            Str(daa.hnb.BLQ(), daa.hnb.BLq(), new[] { daa.hnb.BLq(), daa.hnb.BLR() }));
    }

    /// <summary>Absence modes of the day close: mark absent, queue for review, or mark nothing.</summary>
    public const string AbsenceModeAbsent = "absent";
    public const string AbsenceModePending = "pending";
    public const string AbsenceModeHoliday = "none";

    /// <summary>A day is closed once it is in the past, or today after the day-close time.</summary>
    public bool IsDayClosed(DateTime date, DateTime now)
    {
        // The time part of date is ignored. With DayCloseTime at 16:00, today is open at 15:59 and
        // closed from 16:00. An earlier date is always closed, and a future date never is.
        return date.Date < now.Date || (date.Date == now.Date && now.TimeOfDay >= DayCloseTime);
    }
}
