using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Devices;

/// <summary>شیفت کاری پرسنل.</summary>
public sealed record ShiftInfo(
    int ShiftID, string ShiftName, TimeSpan Start, TimeSpan End,
    IReadOnlySet<int> WorkDays, bool IsFlexible,
    int? GraceMinutes, int? EarlyGraceMinutes)
{
    /// <summary>
    /// Assumes End is after Start on the same day; a shift crossing midnight gives a negative
    /// count, e.g. 22:00 to 06:00 is -960.
    /// </summary>
    public int Minutes => (int)((End - Start).TotalMinutes);

    /// <summary>روزِ هفتهٔ تاریخ (۰ = یک‌شنبه … ۶ = شنبه) جزئی از کارکرد است؟</summary>
    public bool WorksOn(DateTime date) => WorkDays.Contains((int)date.DayOfWeek);

    /// <summary>«0,1,2,3,4,5,6» → مجموعهٔ معتبر (هر عدد ۰‥۶).</summary>
    public static IReadOnlySet<int> ParseDays(string? csv)
    {
        var set = new HashSet<int>();
        // A null or empty list yields an empty set, so WorksOn is false for every day; values
        // outside 0 to 6 or non-numeric parts are dropped silently.
        foreach (var part in (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(part, out var d) && d is >= 0 and <= 6) set.Add(d);
        return set;
    }
}

public static class AttendanceCalendar
{
    /// <summary>Day statuses as staff_attendance_day and the entered sheet store them.</summary>
    public const string StatusPresent = "present";
    public const string StatusLeave = "leave";
    public const string StatusMission = "mission";
    public const string StatusExcusedAbsence = "excused";

    private const string ShiftCols =
        "s.ShiftID, s.ShiftName, s.StartTime, s.EndTime, s.WorkDays, s.IsFlexible, s.GraceMinutes, s.EarlyGraceMinutes";

    /// <summary>شیفت پرسنل در روز داده‌شده؛ اگر انتسابی پیدا نشود، شیفت پیش‌فرض برمی‌گردد.</summary>
    public static async Task<ShiftInfo> ResolveShiftAsync(DbConnection conn, int staffId, DateTime date,
        DbTransaction? tx = null)
    {
        await using (var cmd = conn.CreateCommand(@$"SELECT {ShiftCols}
FROM `StaffShifts` ss INNER JOIN `Shifts` s ON s.ShiftID = ss.ShiftID
WHERE ss.StaffID = @sid AND ss.EffectiveDateTimeStamp <= @d2
ORDER BY ss.EffectiveDateTimeStamp DESC LIMIT 1", tx))
        {
            cmd.Parameters.AddWithValue("@sid", staffId);
            cmd.Parameters.AddWithValue("@d2", date.Date);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync()) return Read(r);
        }
        // Reached only when the staff member has no assignment effective on or before this day,
        // including days before their first assignment.
        return await DefaultShiftAsync(conn, tx);
    }

    public static async Task<ShiftInfo?> DefaultShiftAsync(DbConnection conn, DbTransaction? tx = null)
    {
        // Rows with Holiday set are never chosen; IsDefault wins, then the lowest ShiftID; with no
        // eligible row this returns null.
        await using var cmd = conn.CreateCommand(@$"SELECT {ShiftCols} FROM `Shifts` s
WHERE s.Holiday = 0 ORDER BY s.IsDefault DESC, s.ShiftID LIMIT 1", tx);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Read(r) : null;
    }

    /// <summary>همهٔ انتساب‌های شیفتِ بازهٔ [from, to] را یک‌جا می‌آورد تا شیفت هر روز
    /// بدون پرس‌وجو به ازای هر روز با <see cref="Pick"/> انتخاب شود.</summary>
    public static async Task<(ShiftInfo Default, List<(int StaffID, DateTime Start, DateTime? End, ShiftInfo Shift)> Rows)>
        LoadPeriodAsync(DbConnection conn, DateTime from, DateTime to)
    {
        // The null-forgiving operator hides the case of no eligible shift, so Pick can return null
        // despite its non-nullable return type.
        var def = (await DefaultShiftAsync(conn))!;
        var rows = new List<(int, DateTime, DateTime?, ShiftInfo)>();
        await using var cmd = conn.CreateCommand(@$"SELECT ss.StaffID, ss.EffectiveDateTimeStamp, ss.EndDate, {ShiftCols}
FROM `StaffShifts` ss INNER JOIN `Shifts` s ON s.ShiftID = ss.ShiftID
WHERE ss.EffectiveDateTimeStamp <= @t AND (ss.EndDate IS NULL OR ss.EndDate >= @f)");
        cmd.Parameters.AddWithValue("@f", from.Date);
        cmd.Parameters.AddWithValue("@t", to.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            rows.Add((r.GetInt32(0), r.GetDateTime(1), r.IsDBNull(2) ? null : r.GetDateTime(2), Read(r, 3)));
        return (def, rows);
    }

    /// <summary>شیفت یک پرسنل در یک روز از میان ردیف‌های بازه؛ آخرین ردیفِ منطبق برنده است.</summary>
    public static ShiftInfo Pick(int staffId, DateTime date,
        (ShiftInfo Default, List<(int StaffID, DateTime Start, DateTime? End, ShiftInfo Shift)> Rows) period)
    {
        ShiftInfo? pick = null;
        foreach (var (sid, s, e, shift) in period.Rows)
            if (sid == staffId && s <= date && (e == null || e >= date)) pick = shift;
        return pick ?? period.Default;
    }

    /// <summary>تعطیلی/مناسبت رسمیِ یک روز (همانی که تقویم سامانه نشان می‌دهد).</summary>
    public static async Task<string?> HolidayAsync(DbConnection conn, DateTime date, DbTransaction? tx = null)
        => (await HolidaysAsync(conn, date, date, tx)).GetValueOrDefault(date.Date);

    /// <summary>رخدادهای تکرارشونده برای سال‌های بعد در بازهٔ پنجرهٔ نمایش بسط می‌یابند
    /// (همان روز و ماه میلادی). غیرتکرارشونده یک‌بار برمی‌گردد.</summary>
    public static IEnumerable<(DateTime From, DateTime To)> Occurrences(
        DateTime from, DateTime to, bool recurring, DateTime windowFrom, DateTime windowTo)
    {
        yield return (from.Date, to.Date);
        if (!recurring) yield break;
        // Starts a year early so a recurring span that began the previous year and runs into the
        // window, such as 25 Dec to 5 Jan, is still produced.
        for (int y = windowFrom.Year - 1; y <= windowTo.Year; y++)
        {
            int d = y - from.Year;
            // The original year is already returned above and earlier years are never expanded.
            if (d <= 0) continue;
            var f = SafeAddYears(from, d);
            var t = SafeAddYears(to, d);
            // Keeps only occurrences that overlap the window.
            if (t >= windowFrom.Date && f <= windowTo.Date) yield return (f, t);
        }
    }

    /// <summary>نقشهٔ تاریخ → عنوانِ تعطیلی/مناسبت در بازهٔ داده‌شده؛ هر روز حداکثر
    /// یک عنوان (اولین معتبر به ترتیب تاریخ شروع).</summary>
    public static async Task<Dictionary<DateTime, string>> HolidaysAsync(DbConnection conn, DateTime from, DateTime to, DbTransaction? tx = null)
    {
        var result = new Dictionary<DateTime, string>();

        var rows = new List<(DateTime From, DateTime To, string Title, bool Recurring)>();
        await using (var cmd = conn.CreateCommand(
            "SELECT `FromDate`, `ToDate`, `Title`, `Recurring` FROM `Holidays` WHERE (`ToDate` >= @f OR `Recurring` <> 0) AND `FromDate` <= @t ORDER BY `FromDate`", tx))
        {
            cmd.Parameters.AddWithValue("@f", from.Date);
            cmd.Parameters.AddWithValue("@t", to.Date);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                rows.Add((r.GetDateTime(0), r.GetDateTime(1), r.GetString(2), Convert.ToInt32(r.GetValue(3)) != 0));
        }

        // Days are looked up by date only; a time part on the key passed to GetValueOrDefault
        // would miss.
        for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
            foreach (var h in rows)
                if (Covers(h.From, h.To, h.Recurring, d)) { result[d] = h.Title; break; }
        return result;
    }

    private static bool Covers(DateTime from, DateTime to, bool recurring, DateTime d)
    {
        if (d >= from.Date && d <= to.Date) return true;
        if (!recurring || d < from.Date) return false;
        // Tries this year's occurrence and the previous year's, so a span crossing New Year still
        // covers early-January days; e.g. 30 Dec 2020 to 2 Jan 2021 covers 1 Jan 2024 via k = 2.
        foreach (var k in new[] { d.Year - from.Year, d.Year - from.Year - 1 })
        {
            var f = SafeAddYears(from, k);
            var t = SafeAddYears(to, k);
            if (d >= f && d <= t) return true;
        }
        return false;
    }

    /// <summary>اگر سال حاصل خارج از بازهٔ DateTime باشد، همان تاریخ برمی‌گردد.</summary>
    private static DateTime SafeAddYears(DateTime d, int years)
    {
        // AddYears moves 29 February to 28 February in non-leap years.
        try { return d.Date.AddYears(years); } catch (ArgumentOutOfRangeException) { return d.Date; }
    }

    /// <summary>
    /// o is the column offset where the shift columns start, 4 when LoadPeriodAsync's staff columns
    /// come first.
    /// </summary>
    private static ShiftInfo Read(DbDataReader r, int o = 0)
    {
        var id = r.GetInt32(o);
        var name = r.GetString(o + 1);
        var start = ToTime(r.GetValue(o + 2));
        var end = ToTime(r.GetValue(o + 3));
        var days = ShiftInfo.ParseDays(r.IsDBNull(o + 4) ? null : r.GetString(o + 4));
        var flex = Convert.ToInt32(r.GetValue(o + 5)) != 0;
        int? grace = r.IsDBNull(o + 6) ? null : Convert.ToInt32(r.GetValue(o + 6));
        int? early = r.IsDBNull(o + 7) ? null : Convert.ToInt32(r.GetValue(o + 7));
        return new ShiftInfo(id, name, start, end, days, flex, grace, early);
    }

    /// <summary>ستون TIME از MySqlConnector به صورت TimeSpan می‌آید؛ در غیر این صورت
    /// متن آن (مثل «13:07:00») تجزیه می‌شود.</summary>
    private static TimeSpan ToTime(object? v) => v switch
    {
        TimeSpan t => t,
        _ => TimeSpan.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture),
    };
}
