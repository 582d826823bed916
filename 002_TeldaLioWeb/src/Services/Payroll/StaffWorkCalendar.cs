using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Devices;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// Iraqi WORK calendar for deductions and overtime: Friday + Saturday are the
/// weekends. Official public holidays (AttendanceCalendar.HolidayAsync / HolidaysAsync)
/// and hire/leave dates are also off days; a custom attendance shift overrides the
/// weekend rule.
/// </summary>
public static class StaffWorkCalendar
{
    private static readonly string[] DayNames =
        { "الأحد", "الإثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };

    public sealed record StaffSpan(int StaffID, string FullName, DateTime? HireDate, DateTime? LeftDate);

    /// <summary>Iraqi weekend = Friday + Saturday ONLY.</summary>
    private static bool IsIraqiWeekend(DateTime d) =>
        d.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday;

    /// <summary>
    /// Per-staff reason a date is NOT a working day, or no entry when the staff works it.
    /// Precedence: hire/leave boundary → official holiday → rest day;
    /// a custom attendance-shift working-day overrides a Fri/Sat weekend.
    /// Staff ids missing from staff_members get no entry.
    /// </summary>
    public static async Task<Dictionary<int, string>> OffDayReasonsAsync(
        DbConnection conn, DateTime date, IReadOnlyCollection<int> staffIds)
    {
        var d = date.Date;
        var result = new Dictionary<int, string>();
        if (staffIds.Count == 0) return result;

        var spans = await LoadSpansAsync(conn, staffIds);
        // The holiday and shift lookups are read once for the single date and shared across every
        // staff member.
        var holiday = await AttendanceCalendar.HolidayAsync(conn, d);
        var shifts = await AttendanceCalendar.LoadPeriodAsync(conn, d, d);
        // Distinct keeps a repeated id from being evaluated twice; the dictionary would hold one
        // entry per id either way.
        foreach (var id in staffIds.Distinct())
        {
            if (!spans.TryGetValue(id, out var m)) continue;
            // Only the date part is compared, so the hire day itself and the leaving day itself
            // still count as working days.
            if (m.HireDate is { } hireDate && d < hireDate.Date)
                result[id] = $"{m.FullName} لم يباشر بعد ({d:yyyy-MM-dd} قبل تاريخ التعيين {hireDate:yyyy-MM-dd})";
            else if (m.LeftDate is { } leftDate && d > leftDate.Date)
                result[id] = $"{m.FullName} مفصول ({d:yyyy-MM-dd} بعد تاريخ الفكّ {leftDate:yyyy-MM-dd})";
            else if (holiday is not null)
                result[id] = $"عطلة رسمية ({d:yyyy-MM-dd}): {holiday}";
            else
            {
                var shift = AttendanceCalendar.Pick(id, d, shifts);
                // With a matching shift, its own working days decide and a Friday or Saturday can
                // be a working day. Without one, the Friday and Saturday weekend rule applies.
                if (shift is not null ? !shift.WorksOn(d) : IsIraqiWeekend(d))
                    result[id] = $"{m.FullName} يوم استراحة ({DayNames[(int)d.DayOfWeek]} {d:yyyy-MM-dd})" +
                                 (shift is null ? "" : $" — الوردية «{shift.ShiftName}»");
            }
        }
        return result;
    }

    /// <summary>Working days (holidays-aware) for ONE staff over an inclusive span.</summary>
    public static async Task<int> WorkingDaysAsync(DbConnection conn, int staffId, DateTime from, DateTime to)
    {
        from = from.Date; to = to.Date;
        // A reversed range counts as zero days rather than throwing.
        if (to < from) return 0;
        var holidays = await AttendanceCalendar.HolidaysAsync(conn, from, to);
        var shifts = await AttendanceCalendar.LoadPeriodAsync(conn, from, to);
        var count = 0;
        // The span is inclusive: 1 to 7 of a month covers seven days, two of which fall on Friday
        // and Saturday when no shift applies.
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            // Holidays are keyed by date-only values, which matches because the loop starts from
            // from.Date.
            if (holidays.ContainsKey(d)) continue;
            var shift = AttendanceCalendar.Pick(staffId, d, shifts);
            if (shift is not null ? !shift.WorksOn(d) : IsIraqiWeekend(d)) continue;
            count++;
        }
        return count;
    }

    /// <summary>One staff_members read for a whole run (by id list); missing ids omitted.</summary>
    private static async Task<Dictionary<int, StaffSpan>> LoadSpansAsync(
        DbConnection conn, IReadOnlyCollection<int> staffIds)
    {
        var map = new Dictionary<int, StaffSpan>();
        // Ids are formatted with the invariant culture so the IN list stays plain digits separated
        // by commas. An empty collection would give "IN ()", so callers must pass at least one id;
        // OffDayReasonsAsync returns early before reaching here.
        var inList = string.Join(",", staffIds.Distinct().Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        await using var cmd = conn.CreateCommand(
            $"SELECT StaffID, FullName, HireDate, LeftDate FROM staff_members WHERE StaffID IN ({inList})");
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            map[r.GetInt32(0)] = new StaffSpan(r.GetInt32(0), r.GetString(1),
                r.IsDBNull(2) ? null : r.GetDateTime(2), r.IsDBNull(3) ? null : r.GetDateTime(3));
        return map;
    }
}
