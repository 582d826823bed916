/*
 * Reads and writes per-day staff attendance in the staffattendance table, keyed by staff member
 * and date. The two read methods cover one calendar month, from its first day to its last.
 * GetMonthlyGridAsync builds a per-day grid with device punch times in memory, while
 * GetMonthSummaryAsync lets SQL count statuses per staff member. The two write methods check the
 * status and date, refuse dates that StaffAttendanceDeriver reports as locked, refuse Leave or
 * Absent on days StaffWorkCalendar reports as off, and then upsert rows. Every method opens its
 * own connection from the injected factory, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Devices;
using TeldaLio.Web.Services.Payroll;

namespace TeldaLio.Web.Services
{
    /// <summary>
    /// Input for a single-day save; AttendanceDate is a string parsed with DateTime.TryParse and
    /// Status must be one of ValidStatuses, both checked in SaveAttendanceAsync.
    /// </summary>
    public sealed record SaveStaffAttendanceRequest(
        int    StaffID,
        int    AcademicYearID,
        string AttendanceDate,
        string Status,
        string? Notes);

    /// <summary>
    /// Input for applying DefaultStatus to every id in StaffIds on one date; the list must be
    /// non-empty, and a repeated id just rewrites the same row.
    /// </summary>
    public sealed record BulkAttendanceRequest(
        int             AcademicYearID,
        string          AttendanceDate,
        string          DefaultStatus,
        IReadOnlyList<int> StaffIds);

    public sealed class PayrollAttendanceService
    {
        /// <summary>
        /// The only statuses the write methods accept; the default string comparer is
        /// case-sensitive, so "present" is rejected. The month methods count these same four
        /// values.
        /// </summary>
        private static readonly HashSet<string> ValidStatuses = new HashSet<string>
        {
            "Present", "Absent", "Leave", "OfficialBusiness"
        };

        private readonly MelroliaConnectionFactory _db;

        public PayrollAttendanceService(MelroliaConnectionFactory db) => _db = db;

        private static void EnsureMonth(int month, int year)
        {
            // Rejects months outside 1..12 and years outside 2000..2100 before any DateTime is
            // built, so new DateTime(year, month, 1) cannot throw an out-of-range error; month 13,
            // for example, fails here with an InvalidOperationException.
            if (month is < 1 or > 12 || year is < 2000 or > 2100)
                throw new InvalidOperationException("ماه یا سال نامعتبر است");
        }

        /// <summary>
        /// Bulk month-grid for the HR attendance register: one row per employee, one status cell per
        /// day (plus the raw device punch-in/out per day, overlaid so HR sees the actual recorded times).
        /// </summary>
        public async Task<object> GetMonthlyGridAsync(int yearId, int month, int year)
        {
            EnsureMonth(month, year);
            var from = new DateTime(year, month, 1);
            // The last day of the month is the first of the next month minus one day, which
            // handles leap years: month 2 of 2024 gives 2024-02-01 to 2024-02-29, so days later
            // holds 29 entries.
            var to   = from.AddMonths(1).AddDays(-1);

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            await using var staffCmd = conn.CreateCommand(
                "SELECT StaffID, FullName, DefaultOvertimeType, EmployeeCode FROM staff WHERE IsActive=1 ORDER BY FullName;");
            await using var sr = await staffCmd.ExecuteReaderAsync();
            var staff = new List<(int Id, string Name, string OtType, string EmpCode)>();
            while (await sr.ReadAsync())
                staff.Add((
                    DbRows.Int(sr, "StaffID"),
                    DbRows.Text(sr, "FullName"),
                    DbRows.Text(sr, "DefaultOvertimeType"),
                    DbRows.Text(sr, "EmployeeCode")));
            // The staff reader is closed explicitly before the next command runs, because await
            // using would dispose it only at method end and a connection can typically have just
            // one open reader.
            await sr.DisposeAsync();

            await using var attCmd = conn.CreateCommand(
                @"SELECT StaffID, AttendanceDate, Status, PunchInAt, PunchOutAt, PunchSubject FROM staffattendance
                  WHERE AcademicYearID=@yr AND AttendanceDate BETWEEN @from AND @to;");
            attCmd.Parameters.AddWithValue("@yr", yearId);
            attCmd.Parameters.AddWithValue("@from", from.Date);
            attCmd.Parameters.AddWithValue("@to", to.Date);
            await using var ar = await attCmd.ExecuteReaderAsync();
            // Both maps use the yyyy-MM-dd string as the date key so lookups match the strings in
            // days exactly; if a (staff, date) pair comes back twice, the row read last wins.
            var attMap = new Dictionary<(int sid, string date), string>();
            var punchMap = new Dictionary<(int sid, string date), string>();
            while (await ar.ReadAsync())
            {
                int sid = DbRows.Int(ar, "StaffID");
                string d = DbRows.DateVal(ar, "AttendanceDate").ToString("yyyy-MM-dd");
                attMap[(sid, d)] = DbRows.Text(ar, "Status");

                int inOrd = ar.GetOrdinal("PunchInAt"), outOrd = ar.GetOrdinal("PunchOutAt");
                // Punch text is built only when at least one punch time exists, and a missing side
                // stays empty: an in-time of 07:45 with no out-time gives "07:45-". A fixed prefix
                // is added only when PunchSubject equals "Staff".
                if (!ar.IsDBNull(inOrd) || !ar.IsDBNull(outOrd))
                {
                    string subj = ar.IsDBNull(ar.GetOrdinal("PunchSubject")) ? "" : ar.GetString(ar.GetOrdinal("PunchSubject"));
                    string inS = ar.IsDBNull(inOrd) ? "" : ar.GetDateTime(inOrd).ToString("HH:mm");
                    string outS = ar.IsDBNull(outOrd) ? "" : ar.GetDateTime(outOrd).ToString("HH:mm");
                    punchMap[(sid, d)] = (subj == "Staff" ? "اثر انگشت" : "") + inS + "-" + outS;
                }
            }
            await ar.DisposeAsync();

            var days = new List<string>();
            for (var d = from; d <= to; d = d.AddDays(1))
                days.Add(d.ToString("yyyy-MM-dd"));

            // Every active staff member gets every day of the month. A day with no record maps to
            // an empty status, which matches no case below and adds to no counter, while Punches
            // holds only days that had a punch.
            var rows = staff.Select(s =>
            {
                int attended = 0, leave = 0, om = 0, absent = 0;
                var dayMap = new Dictionary<string, string>();
                var punchDayMap = new Dictionary<string, string>();
                foreach (var d in days)
                {
                    string st = attMap.GetValueOrDefault((s.Id, d), "");
                    dayMap[d] = st;
                    if (punchMap.TryGetValue((s.Id, d), out var p))
                        punchDayMap[d] = p;
                    switch (st)
                    {
                        case "Present":         attended++; break;
                        case "Leave":           leave++;    break;
                        case "OfficialBusiness": om++;      break;
                        case "Absent":          absent++;   break;
                    }
                }
                return new
                {
                    StaffID = s.Id, FullName = s.Name, OtType = s.OtType, EmpCode = s.EmpCode,
                    Attended = attended, Leave = leave, OM = om, Absent = absent,
                    Days = dayMap,
                    Punches = punchDayMap,
                };
            }).ToList();

            // Returned as an anonymous object, so callers see only the property names month, year,
            // days and rows.
            return new { month, year, days, rows };
        }


        public async Task<IReadOnlyList<StaffAttendanceSummary>> GetMonthSummaryAsync(int yearId, int month, int year)
        {
            EnsureMonth(month, year);
            var from = new DateTime(year, month, 1);
            var to   = from.AddMonths(1).AddDays(-1);

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // The LEFT JOIN keeps the year and date filters in its ON clause, so active staff with
            // no rows in the month still appear with zero counts. Each COUNT(CASE ...) has no
            // ELSE, so it counts only the matching status, and Recorded counts every joined row
            // whatever its status. Leave is quoted with backticks because it is a reserved word in
            // MySQL.
            await using var cmd = conn.CreateCommand(@"
SELECT
    s.StaffID,
    s.FullName,
    s.DefaultOvertimeType,
    s.EmployeeCode, s.StaffType,
    COUNT(CASE WHEN sa.Status = 'Present'          THEN 1 END) AS Attended,
    COUNT(CASE WHEN sa.Status = 'Leave'             THEN 1 END) AS `Leave`,
    COUNT(CASE WHEN sa.Status = 'OfficialBusiness'  THEN 1 END) AS OM,
    COUNT(CASE WHEN sa.Status = 'Absent'            THEN 1 END) AS Absent,
    COUNT(sa.AttendanceDate) AS Recorded
FROM staff s
LEFT JOIN staffattendance sa
    ON  sa.StaffID = s.StaffID
    AND sa.AcademicYearID = @yr
    AND sa.AttendanceDate BETWEEN @from AND @to
WHERE s.IsActive = 1
GROUP BY s.StaffID, s.FullName, s.DefaultOvertimeType, s.EmployeeCode, s.StaffType
ORDER BY s.FullName;");

            cmd.Parameters.AddWithValue("@yr",   yearId);
            cmd.Parameters.AddWithValue("@from", from.Date);
            cmd.Parameters.AddWithValue("@to",   to.Date);

            await using var r = await cmd.ExecuteReaderAsync();
            var list = new List<StaffAttendanceSummary>();
            while (await r.ReadAsync())
            {
                list.Add(new StaffAttendanceSummary(
                    DbRows.Int(r, "StaffID"),
                    DbRows.Text(r, "EmployeeCode"),
                    DbRows.Text(r, "FullName"),
                    DbRows.Text(r, "StaffType"),
                    DbRows.Int(r, "Attended"),
                    DbRows.Int(r, "Absent"),
                    DbRows.Int(r, "Leave"),
                    HalfDays: 0,   // no status of this register (ValidStatuses) is a half day
                    DbRows.Int(r, "Recorded")));
            }
            return list;
        }

        /// <summary>Upsert attendance for one staff member on a specific date.</summary>
        public async Task SaveAttendanceAsync(SaveStaffAttendanceRequest req, int userId)
        {
            // Status and date are checked before a connection is opened, so bad input is rejected
            // without touching the database.
            if (!ValidStatuses.Contains(req.Status))
                throw new InvalidOperationException($"وضعیت حضور نامعتبر است: {req.Status}");

            if (!DateTime.TryParse(req.AttendanceDate, out var date))
                throw new InvalidOperationException("تاریخ حضور نامعتبر است");

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // Once device punches exist for this date, manual edits are rejected.
            string? lockMsg = await StaffAttendanceDeriver.ManualEditLockAsync(conn, date, date);
            // The lock check asks about the single-day range from date to date, and any non-null
            // message is thrown unchanged.
            if (lockMsg != null)
                throw new InvalidOperationException(lockMsg);

            // A staff day off cannot be recorded as leave or absence.
            if ((req.Status == "Leave" || req.Status == "Absent")
                && (await StaffWorkCalendar.OffDayReasonsAsync(conn, date, new[] { req.StaffID }))
                        .TryGetValue(req.StaffID, out var offWhy))
            {
                // Only Leave and Absent are checked against the calendar; the lookup covers this
                // one staff id, and its reason text is appended to the message.
                throw new InvalidOperationException("نمی‌توان روز غیرکاری را حاضر/غایب ثبت کرد: " + offWhy);
            }

            // When the insert hits an existing unique key, it overwrites Status, Notes and
            // CreatedBy, while AcademicYearID keeps the value from the first insert. A null Notes
            // is written as DBNull, so it clears any earlier note.
            await using var cmd = conn.CreateCommand(@"
INSERT INTO staffattendance (StaffID, AcademicYearID, AttendanceDate, Status, Notes, CreatedBy)
VALUES (@sid, @yr, @date, @status, @notes, @uid)
ON DUPLICATE KEY UPDATE Status=@status, Notes=@notes, CreatedBy=@uid;");

            cmd.Parameters.AddWithValue("@sid",    req.StaffID);
            cmd.Parameters.AddWithValue("@yr",     req.AcademicYearID);
            cmd.Parameters.AddWithValue("@date",   date.Date);
            cmd.Parameters.AddWithValue("@status", req.Status);
            cmd.Parameters.AddWithValue("@notes",  (object?)req.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@uid",    userId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Bulk-save one status for many staff members on a single date.</summary>
        public async Task BulkSaveAttendanceAsync(BulkAttendanceRequest req, int userId)
        {
            if (!ValidStatuses.Contains(req.DefaultStatus))
                throw new InvalidOperationException("وضعیت حضور نامعتبر است");

            if (!DateTime.TryParse(req.AttendanceDate, out var date))
                throw new InvalidOperationException("تاریخ حضور نامعتبر است");

            // An empty list is rejected before a connection is opened, so the transaction below
            // always has at least one write.
            if (!req.StaffIds.Any())
                throw new InvalidOperationException("هیچ کارمندی انتخاب نشده است");

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // A date that already has device punches belongs to the device — manual save is locked.
            string? lockMsg = await StaffAttendanceDeriver.ManualEditLockAsync(conn, date, date);
            if (lockMsg != null)
                throw new InvalidOperationException(lockMsg);

            // A staff day off cannot be recorded as leave or absence.
            if (req.DefaultStatus == "Leave" || req.DefaultStatus == "Absent")
            {
                // Distinct keeps a repeated staff id from being sent twice to the off-day lookup.
                var offDay = await StaffWorkCalendar.OffDayReasonsAsync(
                    conn, date, req.StaffIds.Distinct().ToList());
                if (offDay.Count > 0)
                {
                    // The message shows at most three distinct reasons plus a count of the
                    // remaining off staff: with five staff off, it lists up to three reasons and a
                    // suffix with 2.
                    throw new InvalidOperationException("نمی‌توان روز غیرکاری را حاضر/غایب ثبت کرد: "
                        + string.Join("، ", offDay.Values.Distinct().Take(3))
                        + (offDay.Count > 3 ? $" و {offDay.Count - 3} مورد دیگر" : ""));
                }
            }

            // All upserts share one transaction, so a failure on any staff id rolls back the whole
            // batch and no part of it is saved.
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                foreach (var staffId in req.StaffIds)
                {
                    // Unlike the single save, this upsert leaves Notes alone, so a note already on
                    // the row survives a bulk update.
                    await using var cmd = conn.CreateCommand(@"
INSERT INTO staffattendance (StaffID, AcademicYearID, AttendanceDate, Status, CreatedBy)
VALUES (@sid, @yr, @date, @status, @uid)
ON DUPLICATE KEY UPDATE Status=@status, CreatedBy=@uid;", tx);

                    cmd.Parameters.AddWithValue("@sid",    staffId);
                    cmd.Parameters.AddWithValue("@yr",     req.AcademicYearID);
                    cmd.Parameters.AddWithValue("@date",   date.Date);
                    cmd.Parameters.AddWithValue("@status", req.DefaultStatus);
                    cmd.Parameters.AddWithValue("@uid",    userId);
                    await cmd.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
            }
            catch
            {
                // The exception is rethrown after the rollback so the caller still sees the
                // original failure.
                await tx.RollbackAsync();
                throw;
            }
        }
    }
}
