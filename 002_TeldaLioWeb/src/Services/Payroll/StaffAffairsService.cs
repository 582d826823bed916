using System.Data.Common;
using System.Globalization;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Devices;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// Staff affairs: the daily attendance sheet entered by hand (staff_attendance), leaves
/// (staff_leaves, with staff_leave_types) and salary advances (StaffAdvance, posted to the ledger
/// and taken back in instalments by the payroll run).
/// </summary>
public sealed class StaffAffairsService
{
    public const string AdvanceDocType = "StaffAdvance";
    private const string AdvancePrefix = "ADV";
    private static readonly string[] SheetStatuses =
    [
        AttendanceCalendar.StatusPresent, "absent", "half", AttendanceCalendar.StatusLeave,
        AttendanceCalendar.StatusMission, AttendanceCalendar.StatusExcusedAbsence,
    ];

    private readonly MelroliaConnectionFactory _db;
    private readonly AccountingPostingService _posting;

    public StaffAffairsService(MelroliaConnectionFactory db, AccountingPostingService posting)
    {
        _db = db;
        _posting = posting;
    }

    // ───────────────────────── day sheet

    public async Task<DaySheet> GetDaySheetAsync(DateTime date, int? academicYearId)
    {
        date = date.Date;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var yearId = await YearAsync(conn, academicYearId);
        var holiday = await AttendanceCalendar.HolidayAsync(conn, date);

        var rows = new List<DaySheetRow>();
        await using (var cmd = conn.CreateCommand("""
            SELECT s.StaffID, s.StaffCode, s.FullName, s.JobTitle, s.StaffType,
                   COALESCE(a.att_status, d.status) AS Status, a.att_status IS NOT NULL AS IsRecorded,
                   (SELECT l.LeaveType FROM staff_leaves l WHERE l.StaffID = s.StaffID AND @d BETWEEN l.DateFrom AND l.DateTo LIMIT 1) AS LeaveName,
                   a.notes AS Notes,
                   EXISTS (SELECT 1 FROM device_staff ds WHERE ds.SD_Staff = s.StaffID) AS IsDeviceLinked
            FROM staff s
            LEFT JOIN staff_attendance a ON a.StaffID = s.StaffID AND a.att_date = @d
            LEFT JOIN staff_attendance_day d ON d.staff_id = s.StaffID AND d.att_date = @d
            WHERE s.Status = 'ACTIVE' AND (s.HireDate IS NULL OR s.HireDate <= @d)
            ORDER BY s.FullName
            """))
        {
            cmd.Parameters.AddWithValue("@d", date);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                rows.Add(new DaySheetRow(r.Int("StaffID"), r.Text("StaffCode"), r.Text("FullName"), r.Text("JobTitle"),
                    r.Text("StaffType"), r.Text("Status"), r.Int("IsRecorded") != 0, r.TextOrNull("LeaveName")!,
                    r.TextOrNull("Notes")!, r.Int("IsDeviceLinked") != 0));
        }

        // A day off on the staff member's own shift is shown as such; a holiday covers everyone.
        for (var i = 0; i < rows.Count; i++)
        {
            var shift = await AttendanceCalendar.ResolveShiftAsync(conn, rows[i].StaffID, date);
            var off = holiday ?? (shift is not null && !shift.WorksOn(date) ? shift.ShiftName : null);
            if (off is not null) rows[i] = rows[i] with { OffReason = off };
        }
        return new DaySheet(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), yearId, holiday is not null, holiday!, rows);
    }

    /// <summary>
    /// Stores the entered statuses of one day (an empty status clears the entry) and settles the
    /// absence proposals of those staff for that day; returns how many proposals were settled.
    /// </summary>
    public async Task<int> SaveDaySheetAsync(SaveDaySheetRequest req, int userId)
    {
        var date = ParseDate(req.Date, "date");
        if (date > DateTime.Today) throw new InvalidOperationException("A future day cannot be recorded.");
        if (req.Entries is null || req.Entries.Count == 0) throw new InvalidOperationException("The sheet has no entries.");
        foreach (var e in req.Entries)
            if (!string.IsNullOrWhiteSpace(e.Status) && !SheetStatuses.Contains(e.Status.Trim()))
                throw new InvalidOperationException($"Unknown attendance status «{e.Status}».");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var yearId = await YearAsync(conn, req.AcademicYearID);
        if (await StaffAttendanceDeriver.ManualEditLockAsync(conn, date, date) is { } locked)
            throw new InvalidOperationException(locked);
        if (await StaffAttendanceDeriver.IsPayrollPostedAsync(conn, date))
            throw new InvalidOperationException($"Payroll for {date:yyyy-MM} is posted; the day cannot be changed.");

        var settled = 0;
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            foreach (var e in req.Entries)
            {
                var status = string.IsNullOrWhiteSpace(e.Status) ? null : e.Status.Trim();
                await using (var cmd = conn.CreateCommand("""
                    INSERT INTO staff_attendance (StaffID, AcademicYearID, att_date, att_status, notes, close_source, updated_by)
                    SELECT StaffID, @y, @d, @st, @n, 'sheet', @u FROM staff WHERE StaffID = @s
                    ON DUPLICATE KEY UPDATE AcademicYearID=@y, att_status=@st, notes=@n, close_source='sheet', updated_by=@u
                    """, tx))
                {
                    cmd.Parameters.AddWithValue("@s", e.StaffID);
                    cmd.Parameters.AddWithValue("@y", yearId);
                    cmd.Parameters.AddWithValue("@d", date);
                    cmd.Parameters.AddWithValue("@st", status);
                    cmd.Parameters.AddWithValue("@n", string.IsNullOrWhiteSpace(e.Notes) ? null : e.Notes.Trim());
                    cmd.Parameters.AddWithValue("@u", userId);
                    if (await cmd.ExecuteNonQueryAsync() == 0)
                        throw new InvalidOperationException($"Staff member {e.StaffID} not found.");
                }
                if (status is null) continue;
                await using var settle = conn.CreateCommand("""
                    UPDATE attendance_absence_review SET Status='settled', DecidedBy=@u, DecidedAt=NOW()
                    WHERE StaffID=@s AND AbsenceDate=@d AND Status IN ('pending', 'conflict')
                    """, tx);
                settle.Parameters.AddWithValue("@u", userId);
                settle.Parameters.AddWithValue("@s", e.StaffID);
                settle.Parameters.AddWithValue("@d", date);
                settled += await settle.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
        return settled;
    }

    // ───────────────────────── leaves

    public async Task<List<LeaveTypeItem>> GetLeaveTypesAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT LeaveTypeID, LeaveCode, LeaveName, IsPaid, AnnualBalance FROM staff_leave_types ORDER BY LeaveTypeID");
        var list = new List<LeaveTypeItem>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new LeaveTypeItem(r.Int("LeaveTypeID"), r.Text("LeaveCode"), r.Text("LeaveName"),
                r.Int("IsPaid") != 0, r.Int("AnnualBalance")));
        return list;
    }

    public async Task<List<StaffLeaveItem>> GetLeavesAsync(int? staffId, int? year)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("""
            SELECT l.LeaveID, l.StaffID, s.StaffCode, s.FullName, l.LeaveTypeID, t.LeaveName, t.IsPaid,
                   l.DateFrom, l.DateTo, l.DaysCount, l.Status, l.Reason, t.AnnualBalance,
                   (SELECT COALESCE(SUM(u.DaysCount), 0) FROM staff_leaves u
                     WHERE u.StaffID = l.StaffID AND u.LeaveTypeID = l.LeaveTypeID AND YEAR(u.DateFrom) = YEAR(l.DateFrom)) AS UsedThisYear
            FROM staff_leaves l
            JOIN staff s ON s.StaffID = l.StaffID
            JOIN staff_leave_types t ON t.LeaveTypeID = l.LeaveTypeID
            WHERE (@s IS NULL OR l.StaffID = @s) AND (@y IS NULL OR YEAR(l.DateFrom) = @y)
            ORDER BY l.DateFrom DESC, l.LeaveID DESC
            """);
        cmd.Parameters.AddWithValue("@s", staffId);
        cmd.Parameters.AddWithValue("@y", year);
        var list = new List<StaffLeaveItem>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new StaffLeaveItem(r.Int("LeaveID"), r.Int("StaffID"), r.Text("StaffCode"), r.Text("FullName"),
                r.Int("LeaveTypeID"), r.Text("LeaveName"), r.Int("IsPaid") != 0,
                r.DateVal("DateFrom").ToString("yyyy-MM-dd"), r.DateVal("DateTo").ToString("yyyy-MM-dd"), r.Int("DaysCount"),
                r.Text("Status"), r.Text("Reason"), r.Int("UsedThisYear"), r.Int("AnnualBalance")));
        return list;
    }

    /// <summary>
    /// Records an approved leave: the range may not overlap another leave of the same person, and a
    /// leave type with an annual balance may not be used beyond it within the calendar year.
    /// </summary>
    public async Task<int> CreateLeaveAsync(CreateLeaveRequest req, int userId)
    {
        var from = ParseDate(req.FromDate, "from date");
        var to = ParseDate(req.ToDate, "to date");
        if (to < from) throw new InvalidOperationException("The leave ends before it starts.");
        if (from.Year != to.Year) throw new InvalidOperationException("A leave must lie within one calendar year.");
        var days = (int)(to - from).TotalDays + 1;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            if (await ScalarAsync(conn, tx, "SELECT Status FROM staff WHERE StaffID=@s", ("@s", req.StaffID)) is not string status)
                throw new InvalidOperationException("Staff member not found.");
            if (status.Equals(AttendanceWorkflowService.Left, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The staff member has left.");

            string typeName;
            int balance;
            await using (var t = conn.CreateCommand("SELECT LeaveName, AnnualBalance FROM staff_leave_types WHERE LeaveTypeID=@t", tx))
            {
                t.Parameters.AddWithValue("@t", req.LeaveTypeID);
                await using var r = await t.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("Leave type not found.");
                typeName = r.Text("LeaveName");
                balance = r.Int("AnnualBalance");
            }

            if (Convert.ToInt32(await ScalarAsync(conn, tx,
                    "SELECT COUNT(*) FROM staff_leaves WHERE StaffID=@s AND DateFrom <= @to AND DateTo >= @from",
                    ("@s", req.StaffID), ("@from", from), ("@to", to))) > 0)
                throw new InvalidOperationException("The staff member already has a leave in this period.");

            if (balance > 0)
            {
                var used = Convert.ToInt32(await ScalarAsync(conn, tx,
                    "SELECT COALESCE(SUM(DaysCount), 0) FROM staff_leaves WHERE StaffID=@s AND LeaveTypeID=@t AND YEAR(DateFrom)=@y",
                    ("@s", req.StaffID), ("@t", req.LeaveTypeID), ("@y", from.Year)));
                if (used + days > balance)
                    throw new InvalidOperationException($"Only {balance - used} day(s) of «{typeName}» remain this year; {days} requested.");
            }

            var id = Convert.ToInt32(await ScalarAsync(conn, tx, """
                INSERT INTO staff_leaves (StaffID, LeaveTypeID, LeaveType, DateFrom, DateTo, DaysCount, Status, Reason, CreatedBy, CreatedAt)
                VALUES (@s, @t, @name, @from, @to, @days, 'Approved', @reason, @u, NOW());
                SELECT LAST_INSERT_ID();
                """, ("@s", req.StaffID), ("@t", req.LeaveTypeID), ("@name", typeName), ("@from", from), ("@to", to),
                ("@days", days), ("@reason", req.Reason?.Trim() ?? ""), ("@u", userId)));
            await tx.CommitAsync();
            return id;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>Deletes a leave and returns its staff member and range.</summary>
    public async Task<(int StaffId, DateTime From, DateTime To)> DeleteLeaveAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        (int, DateTime, DateTime) row;
        await using (var q = conn.CreateCommand("SELECT StaffID, DateFrom, DateTo FROM staff_leaves WHERE LeaveID=@id"))
        {
            q.Parameters.AddWithValue("@id", id);
            await using var r = await q.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException("Leave not found.");
            row = (r.GetInt32(0), r.GetDateTime(1).Date, r.GetDateTime(2).Date);
        }
        if (await StaffAttendanceDeriver.IsPayrollPostedAsync(conn, row.Item2))
            throw new InvalidOperationException($"Payroll for {row.Item2:yyyy-MM} is posted; the leave cannot be deleted.");
        await ScalarAsync(conn, null, "DELETE FROM staff_leaves WHERE LeaveID=@id", ("@id", id));
        return row;
    }

    // ───────────────────────── advances

    public async Task<List<StaffAdvanceItem>> GetAdvancesAsync(int? staffId, string? status)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("""
            SELECT a.AdvanceID, a.StaffID, s.StaffCode, s.FullName, a.GivenDate, a.Amount, a.InstallmentAmount,
                   a.RemainingAmount, a.Status, a.Reason, a.RegHeadID, h.RegHeadCode
            FROM StaffAdvance a
            JOIN staff s ON s.StaffID = a.StaffID
            LEFT JOIN RegHead h ON h.RegHeadID = a.RegHeadID
            WHERE (@s IS NULL OR a.StaffID = @s) AND (@st IS NULL OR a.Status = @st)
            ORDER BY a.GivenDate DESC, a.AdvanceID DESC
            """);
        cmd.Parameters.AddWithValue("@s", staffId);
        cmd.Parameters.AddWithValue("@st", string.IsNullOrWhiteSpace(status) ? null : status.Trim());
        var list = new List<StaffAdvanceItem>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var amount = r.Decimal("Amount");
            var remaining = r.Decimal("RemainingAmount");
            var state = r.Text("Status");
            list.Add(new StaffAdvanceItem(r.Int("AdvanceID"), r.Int("StaffID"), r.Text("StaffCode"), r.Text("FullName"),
                r.DateVal("GivenDate").ToString("yyyy-MM-dd"), amount, r.Decimal("InstallmentAmount"),
                state == "Cancelled" ? 0 : amount - remaining, remaining, state, r.Text("Reason"),
                r.IsDBNull(r.GetOrdinal("RegHeadID")) ? null : r.Int("RegHeadID"), r.TextOrNull("RegHeadCode")));
        }
        return list;
    }

    /// <summary>
    /// Gives an advance: the staff member's own account is debited and the cash account (the one
    /// requested, else the user's default) credited in one posted entry; the payroll run then takes
    /// the instalment back each month.
    /// </summary>
    public async Task<int> CreateAdvanceAsync(CreateAdvanceRequest req, int userId, UserAccountingContext account)
    {
        var date = ParseDate(req.AdvanceDate, "advance date");
        if (req.Amount <= 0) throw new InvalidOperationException("The advance amount must be positive.");
        if (req.InstallmentAmount <= 0 || req.InstallmentAmount > req.Amount)
            throw new InvalidOperationException("The instalment must be positive and not above the amount.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            int? staffAccount;
            string name;
            await using (var q = conn.CreateCommand("SELECT FullName, Status, AccountID FROM staff WHERE StaffID=@s", tx))
            {
                q.Parameters.AddWithValue("@s", req.StaffID);
                await using var r = await q.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("Staff member not found.");
                if (r.Text("Status").Equals(AttendanceWorkflowService.Left, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The staff member has left.");
                name = r.Text("FullName");
                staffAccount = r.IsDBNull(2) ? null : r.Int("AccountID");
            }
            if (staffAccount is null) throw new InvalidOperationException($"{name} has no ledger account.");
            var cash = (await AccountingDefaultsService.ApplyCashAsync(conn, tx, account, req.PaymentAccountID))!.Value;

            var id = Convert.ToInt32(await ScalarAsync(conn, tx, """
                INSERT INTO StaffAdvance (StaffID, GivenDate, Amount, InstallmentAmount, RemainingAmount, Status, Reason,
                                          PaymentAccountID, CreatedBy, CreatedDate)
                VALUES (@s, @d, @a, @i, @a, 'Given', @r, @cash, @u, UTC_TIMESTAMP());
                SELECT LAST_INSERT_ID();
                """, ("@s", req.StaffID), ("@d", date), ("@a", req.Amount), ("@i", req.InstallmentAmount),
                ("@r", req.Reason?.Trim() ?? ""), ("@cash", cash), ("@u", userId)));

            var (fiscalYearId, baseCurrency) = await LedgerContextAsync(conn, tx, date);
            var note = $"Advance to {name}";
            var head = await _posting.CreateJournalEntryAsync(conn, tx, id, AdvanceDocType, AdvancePrefix, date,
                baseCurrency, baseCurrency, 1m, account.CostCenterID, note, userId, fiscalYearId,
            [
                new JournalLinePosting { AccountID = staffAccount.Value, DebitBC = req.Amount, Notes = note },
                new JournalLinePosting { AccountID = cash, CreditBC = req.Amount, Notes = note },
            ]);
            await ScalarAsync(conn, tx, "UPDATE StaffAdvance SET RegHeadID=@h WHERE AdvanceID=@id", ("@h", head), ("@id", id));
            await tx.CommitAsync();
            return id;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Cancels an advance nothing was repaid on: its entry is reversed today. Returns the reversing
    /// entry, the amount, the reversal date and the staff member.
    /// </summary>
    public async Task<(int ReversalId, decimal Amount, DateTime Date, int StaffId)> CancelAdvanceAsync(int id, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            var (staffId, amount, remaining, status, head) = await ReadAdvanceAsync(conn, tx, id);
            if (status == "Cancelled") throw new InvalidOperationException("The advance is already cancelled.");
            if (remaining != amount) throw new InvalidOperationException("Part of the advance was already repaid through payroll.");
            var today = DateTime.Today;
            var reversal = head is { } h ? await _posting.ReverseByHeadIdAsync(conn, tx, h, today, userId, $"Advance {id} cancelled") : 0;
            await ScalarAsync(conn, tx,
                "UPDATE StaffAdvance SET Status='Cancelled', RemainingAmount=0, UpdatedBy=@u, UpdatedDate=UTC_TIMESTAMP() WHERE AdvanceID=@id",
                ("@u", userId), ("@id", id));
            await tx.CommitAsync();
            return (reversal, amount, today, staffId);
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>Deletes an advance that is cancelled or was never posted.</summary>
    public async Task DeleteAdvanceAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var (_, _, _, status, head) = await ReadAdvanceAsync(conn, null, id);
        if (status != "Cancelled" && head is not null)
            throw new InvalidOperationException("A posted advance must be cancelled before it is deleted.");
        await ScalarAsync(conn, null, "DELETE FROM StaffAdvance WHERE AdvanceID=@id", ("@id", id));
    }

    // ───────────────────────── helpers

    private static async Task<(int StaffId, decimal Amount, decimal Remaining, string Status, int? Head)> ReadAdvanceAsync(
        DbConnection conn, DbTransaction? tx, int id)
    {
        await using var q = conn.CreateCommand(
            "SELECT StaffID, Amount, RemainingAmount, Status, RegHeadID FROM StaffAdvance WHERE AdvanceID=@id" + (tx is null ? "" : " FOR UPDATE"), tx);
        q.Parameters.AddWithValue("@id", id);
        await using var r = await q.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException("Advance not found.");
        return (r.Int("StaffID"), r.Decimal("Amount"), r.Decimal("RemainingAmount"), r.Text("Status"),
            r.IsDBNull(4) ? null : r.Int("RegHeadID"));
    }

    private static async Task<(int FiscalYearId, int BaseCurrency)> LedgerContextAsync(DbConnection conn, DbTransaction tx, DateTime date)
    {
        var fiscal = await VoucherValidationService.GetFiscalYearForDateAsync(conn, date, tx)
            ?? throw new InvalidOperationException($"{date:yyyy-MM-dd} is outside the open fiscal year.");
        var baseCur = await ScalarAsync(conn, tx, "SELECT setting_value FROM general_prefs WHERE setting_key='base_currency_id' LIMIT 1");
        if (baseCur is null or DBNull) throw new InvalidOperationException("The base currency is not set.");
        return (fiscal.FiscalYearID, Convert.ToInt32(baseCur));
    }

    private static async Task<int> YearAsync(DbConnection conn, int? requested)
        => requested is > 0 ? requested.Value
           : await School.AcademicYearResolver.CurrentAsync(conn) ?? throw new InvalidOperationException("No current academic year is set.");

    private static DateTime ParseDate(string? text, string what)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.Date : throw new InvalidOperationException($"Invalid {what}.");

    private static async Task<object?> ScalarAsync(DbConnection conn, DbTransaction? tx, string sql, params (string Name, object? Value)[] args)
    {
        await using var cmd = conn.CreateCommand(sql, tx);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        return await cmd.ExecuteScalarAsync();
    }
}
