/*
 * Builds attendance reports over an inclusive date range: a per-person summary of counts and
 * minutes, and a day-by-day timesheet for one person. Both public methods cut the range to whole
 * days, open one connection and fill a shared Context through LoadAsync, then walk every date and
 * classify it with Kind. Kind says what the day should be, from hire date, holidays, shift and
 * leave ranges, while the stored daily row, if there is one, says what was recorded; each day
 * combines the two.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services.Devices;

/// <summary>گزارش حضور و غیاب ادمین: خلاصه کارکنان و برگه زمانی یک نفر - روزشماری.
/// روزهای مرخصی/ماموریت بدون رکورد هم شمرده می‌شوند.</summary>
public sealed class StaffAttendanceReportService
{
    private readonly MelroliaConnectionFactory _db;

    public StaffAttendanceReportService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// One stored daily record: Worked is null when the column is NULL, and Missing is true for any
    /// nonzero IsMissing.
    /// </summary>
    private sealed record DayRow(int StaffID, DateTime Date, string Status, string? StatusSource,
        DateTime? In, DateTime? Out, int Late, int Early, int Excused, int? Worked, bool Missing, string? Notes);

    public async Task<List<AttendanceSummaryRow>> SummaryAsync(DateTime from, DateTime to, int? staffId)
    {
        // Dropping the time part is needed because the row keys and leave bounds are whole dates;
        // with a time left in, TryGetValue would miss every day.
        from = from.Date; to = to.Date;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var ctx = await LoadAsync(conn, from, to, staffId);
        var policy = await AttendanceSettings.LoadAsync(conn);
        // Expected daily minutes come from the default shift of the loaded period, with 360 used
        // when there is no default shift.
        int expectedMinutes = ctx.Period.Default?.Minutes ?? 360;

        var result = new List<AttendanceSummaryRow>();
        foreach (var s in ctx.Staff)
        {
            int workDays = 0, presentDays = 0, leaveDays = 0, missionDays = 0, excusedAbsence = 0, pendingClosed = 0;
            int lateCount = 0, lateMinutes = 0, earlyCount = 0, earlyMinutes = 0, excusedMin = 0, missing = 0, workedMinutes = 0;
            int rawLateOnWork = 0, rawEarlyOnWork = 0;
            for (var d = from; d <= to; d = d.AddDays(1))
            {
                var kind = Kind(ctx, s.StaffID, s.Hire, d, out _, out _);
                ctx.Rows.TryGetValue((s.StaffID, d), out var row);
                // workDays depends only on Kind, so a scheduled working day counts even without a
                // row, and a row on a holiday adds nothing here.
                if (kind == DayKind.Work) workDays++;
                // Without a row, a leave-kind day becomes an excused absence, and a working day
                // becomes pendingClosed only once the policy reports it closed at the current
                // clock time; so the same range can give different totals as time passes.
                if (row is null)
                {
                    if (kind == DayKind.Leave) excusedAbsence++;           // روز مرخصی بدون رکورد
                    else if (kind == DayKind.Work && policy.IsDayClosed(d, DateTime.Now)) pendingClosed++;
                    continue;
                }
                switch (row.Status)
                {
                    case AttendanceCalendar.StatusPresent: presentDays++; break;
                    case AttendanceCalendar.StatusLeave: leaveDays++; break;
                    case AttendanceCalendar.StatusMission: missionDays++; break;
                    case AttendanceCalendar.StatusExcusedAbsence: excusedAbsence++; break;
                }
                // Late and early counts and minutes take rows of any status, while the deduction
                // below uses only Present rows: with Late 10 on a Present day and Late 5 on a
                // Leave day, lateMinutes is 15 but rawLateOnWork is 10.
                if (row.Late > 0) { lateCount++; lateMinutes += row.Late; }
                if (row.Early > 0) { earlyCount++; earlyMinutes += row.Early; }
                if (row.Status == AttendanceCalendar.StatusPresent) { rawLateOnWork += row.Late; rawEarlyOnWork += row.Early; }
                excusedMin += row.Excused;
                if (row.Missing) missing++;
                // A null Worked value adds 0.
                workedMinutes += row.Worked ?? 0;
            }
            // The deduction is worked out from the Present-only totals and the expected minutes,
            // and its Days value is rounded to two decimals.
            var late = LateDeductionPolicy.Compute(policy, rawLateOnWork, rawEarlyOnWork, expectedMinutes);
            // A person with no unmatched punches has no entry in Pending and gets 0.
            result.Add(new AttendanceSummaryRow(s.StaffID, s.Code, s.Name, s.Job,
                workDays, presentDays, leaveDays, missionDays, excusedAbsence, pendingClosed,
                ctx.Pending.GetValueOrDefault(s.StaffID, 0),
                lateCount, lateMinutes, earlyCount, earlyMinutes, excusedMin, missing, workedMinutes,
                late.ChargeableMinutes, Math.Round(late.Days, 2)));
        }
        return result;
    }

    public async Task<(object Staff, List<TimesheetDay> Days)> TimesheetAsync(int staffId, DateTime from, DateTime to)
    {
        from = from.Date; to = to.Date;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var ctx = await LoadAsync(conn, from, to, staffId);
        // LoadAsync applies every staff filter, so an id that exists but is archived too early, or
        // has no schedule rows, also ends in this exception.
        var s = ctx.Staff.FirstOrDefault() ?? throw new InvalidOperationException("کارمند یافت نشد");
        var days = new List<TimesheetDay>();
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            // Every date gets an entry, even without a row, with the row fields left null, 0 or
            // false.
            var kind = Kind(ctx, staffId, s.Hire, d, out var note, out var shift);
            ctx.Rows.TryGetValue((staffId, d), out var r);
            days.Add(new TimesheetDay(d, kind, note, shift?.ShiftName, r?.Status, r?.StatusSource,
                r?.In, r?.Out, r?.Late ?? 0, r?.Early ?? 0, r?.Excused ?? 0, r?.Worked, r?.Missing ?? false, r?.Notes));
        }
        return (new { id = s.StaffID, code = s.Code, name = s.Name, job = s.Job }, days);
    }

    /// <summary>ترتیب: پیش از استخدام ← تعطیل تقویمی ← تعطیلی هفتگی کارمند ← مرخصی/ماموریت ← روز کاری.</summary>
    private static string Kind(Context ctx, int staffId, DateTime? hire, DateTime d, out string? note, out ShiftInfo? shift)
    {
        // The shift is chosen before any check returns, so the timesheet shows a shift name even
        // on pre-hire days and holidays.
        shift = AttendanceCalendar.Pick(staffId, d, ctx.Period);
        note = null;
        if (hire is { } h && d < h) { note = "پیش از شروع کار"; return DayKind.BeforeHire; }
        if (ctx.Holidays.TryGetValue(d, out var hol)) { note = hol; return DayKind.Holiday; }
        if (shift is null || !shift.WorksOn(d)) { note = "روز تعطیل"; return DayKind.OffShift; }
        // FirstOrDefault on a value tuple returns an all-default tuple when nothing matches, so
        // StaffID 0 marks no leave; when ranges overlap, the first one in query order gives the
        // note.
        var lv = ctx.Leaves.FirstOrDefault(l => l.StaffID == staffId && d >= l.A && d <= l.B);
        if (lv.StaffID != 0) { note = lv.T; return DayKind.Leave; }
        return DayKind.Work;
    }

    // ----- دادهٔ خام مشترک برای بازه -----
    private sealed record StaffRef(int StaffID, string Code, string Name, string? Job, DateTime? Hire);

    private sealed record Context(
        List<StaffRef> Staff,
        Dictionary<(int, DateTime), DayRow> Rows,
        Dictionary<DateTime, string> Holidays,
        (ShiftInfo? Default, List<(int StaffID, DateTime From, DateTime? To, ShiftInfo Shift)> Specific) Period,
        List<(int StaffID, DateTime A, DateTime B, string T)> Leaves,
        Dictionary<int, int> Pending);

    private static async Task<Context> LoadAsync(DbConnection conn, DateTime from, DateTime to, int? staffId)
    {
        // کارکنان فعال دارای زمان‌بندی
        var staff = new List<StaffRef>();
        // Keeps people matching the optional id who were not archived before the range start,
        // whose hire date is unknown or not after the range end, and who have at least one
        // schedule row, sorted by first then last name.
        await using (var cmd = conn.CreateCommand(@"
SELECT st.ID, IFNULL(st.StaffCode,'') AS StaffCode, CONCAT_WS(' ', st.FirstName, st.LastName) AS FullName, st.Job, st.HireDate
FROM staff st
WHERE (@sid IS NULL OR st.ID=@sid)
  AND (st.ArchivedAt IS NULL OR st.ArchivedAt >= @from)
  AND CAST(IFNULL(st.SuspendDate, '1900-01-01 00:00:00') AS DATETIME) < CAST(@to AS DATETIME)
  AND (st.HireDate IS NULL OR CAST(st.HireDate AS DATETIME) <= CAST(@to AS DATETIME))
  AND (SELECT COUNT(*) FROM staff_attendance_schedule s WHERE s.StaffID=st.ID)>0
ORDER BY st.FirstName, st.LastName"))
        {
            // A null staffId makes @sid IS NULL true, so every query then covers all staff.
            cmd.Parameters.AddWithValue("sid", staffId);
            cmd.Parameters.AddWithValue("from", from);
            cmd.Parameters.AddWithValue("to", to);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                staff.Add(new StaffRef(DbRows.Int(r, "ID"), DbRows.Text(r, "StaffCode"),
                    DbRows.Text(r, "FullName"), DbRows.TextOrNull(r, "Job"), DbRows.Date(r, "HireDate")?.Date));
        }

        // جدول جمع‌بندی روزها
        var rows = new Dictionary<(int, DateTime), DayRow>();
        await using (var cmd = conn.CreateCommand(@"
SELECT StaffID, `Date`, `Status`, StatusSource, `In`, `Out`, `LateMinutes`, `EarlyMinutes`,
       `ExcusedMinutes`, `WorkedMinutes`, `IsMissing`, `Notes`
FROM staff_attendance_daily
WHERE (@sid IS NULL OR StaffID=@sid) AND `Date`>=@from AND `Date`<=@to"))
        {
            cmd.Parameters.AddWithValue("sid", staffId);
            cmd.Parameters.AddWithValue("from", from);
            cmd.Parameters.AddWithValue("to", to);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // The date is cut to its day part so the key matches the whole-day loop values in
                // both report methods.
                var row = new DayRow(DbRows.Int(r, "StaffID"), DbRows.DateVal(r, "Date").Date,
                    DbRows.Text(r, "Status"), DbRows.TextOrNull(r, "StatusSource"),
                    DbRows.Date(r, "In"), DbRows.Date(r, "Out"),
                    DbRows.Int(r, "LateMinutes"), DbRows.Int(r, "EarlyMinutes"),
                    DbRows.Int(r, "ExcusedMinutes"), r.IsDBNull(r.GetOrdinal("WorkedMinutes")) ? null : DbRows.Int(r, "WorkedMinutes"),
                    DbRows.Int(r, "IsMissing") != 0, DbRows.TextOrNull(r, "Notes"));
                // If two rows share a staff and date, the later one read replaces the earlier.
                rows[(row.StaffID, row.Date)] = row;
            }
        }

        // مرخصی/ماموریت‌ها
        var leaves = new List<(int StaffID, DateTime A, DateTime B, string T)>();
        // This is an overlap test, not a containment test: a leave from the 3rd to the 10th is
        // loaded for a range from the 5th to the 20th, and Kind then checks each day against the
        // bounds, both included.
        await using (var cmd = conn.CreateCommand(@"
SELECT StaffID, DateFrom, DateTo, LeaveType FROM staff_leaves
WHERE (@sid IS NULL OR StaffID=@sid) AND DateTo>=@from AND DateFrom<=@to"))
        {
            cmd.Parameters.AddWithValue("sid", staffId);
            cmd.Parameters.AddWithValue("from", from);
            cmd.Parameters.AddWithValue("to", to);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                leaves.Add((r.GetInt32(0), r.GetDateTime(1).Date, r.GetDateTime(2).Date, r.GetString(3)));
        }

        // خروج‌های ثبت‌نشده
        var pending = new Dictionary<int, int>();
        // Counts, per person, the punches in range with no MatchGroup and KindCode 0; people with
        // none get no entry.
        await using (var cmd = conn.CreateCommand(@"
SELECT StaffID, COUNT(*) AS N FROM staff_day_punches
WHERE (@sid IS NULL OR StaffID=@sid) AND `Date`>=@from AND `Date`<=@to AND MatchGroup IS NULL AND KindCode=0
GROUP BY StaffID"))
        {
            cmd.Parameters.AddWithValue("sid", staffId);
            cmd.Parameters.AddWithValue("from", from);
            cmd.Parameters.AddWithValue("to", to);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) pending[r.GetInt32(0)] = Convert.ToInt32(r.GetValue(1));
        }

        // Holidays and shift periods are loaded for the whole range and not per person; Kind
        // filters the periods by staff through AttendanceCalendar.Pick.
        var holidays = await AttendanceCalendar.HolidaysAsync(conn, from, to);
        var period = await AttendanceCalendar.LoadPeriodAsync(conn, from, to);
        return new Context(staff, rows, holidays, period, leaves, pending);
    }
}
