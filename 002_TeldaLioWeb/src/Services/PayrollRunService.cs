/*
 * Manages monthly payroll runs, each stored as a payrollrun header with payrolllines rows, and
 * moves a run between an initial status and a posted status. GenerateRunAsync reads active staff,
 * their employeeaccruals rows and the month's attendance summary, works out each line, and writes
 * the header and lines in one transaction. UpdatePayrollLineAsync lets a line of a run still in
 * the initial status take a manual adjustment. PostRunAsync reloads the run through
 * GetRunDetailsAsync, resolves the expense, payable and cash accounts from the run and
 * academicsetting, builds balanced debit and credit lines, and hands them to
 * AccountingPostingService in a transaction that also changes the status. UnpostRunAsync reverses
 * that entry when no later payroll month is posted, and DeleteRunAsync removes runs that are still
 * in the initial status.
 */
using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Payroll;
using static TeldaLio.Web.Data.DbConnectionExtensions;

namespace TeldaLio.Web.Services;

/// <summary>
/// Monthly salary run.
///
/// A run is an auditable header/line snapshot. Building a draft
/// snapshots each staff member's base salary + recurring employee accruals +
/// the month's attendance. Posting the draft creates one balanced, reversible
/// journal entry and marks it as the single source of truth for payroll.
/// </summary>
public sealed class PayrollRunService
{
    /// <summary>
    /// Supplies a fresh connection for each call; no connection or transaction is kept between
    /// methods.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Source of the per-staff month attendance summary, which GenerateRunAsync reads before it
    /// opens its transaction.
    /// </summary>
    private readonly PayrollAttendanceService _attendanceService;
    /// <summary>
    /// Writes and reverses the journal entry; both calls receive this class's connection and
    /// transaction, so the entry and the run status commit or roll back together.
    /// </summary>
    private readonly AccountingPostingService _postingService;

    public PayrollRunService(MelroliaConnectionFactory db, PayrollAttendanceService attendanceService, AccountingPostingService postingService)
    {
        _db = db;
        _attendanceService = attendanceService;
        _postingService = postingService;
    }

    /// <summary>
    /// Lists run headers newest first, by year, then month, then id; a null yearId returns the runs
    /// of every academic year.
    /// </summary>
    public async Task<IReadOnlyList<PayrollRunItem>> GetRunsAsync(int? yearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Optional: filter by AcademicYearID
        string whereClause = yearId.HasValue ? " WHERE pr.AcademicYearID = @YearId" : "";
        // The appended WHERE text is one of two fixed strings, so the year value enters only
        // through the @YearId parameter. YearTitle is built in SQL as day/month/year -
        // day/month/year from the academic year's dates.
        await using var cmd = conn.CreateCommand(@"
SELECT pr.PayrollRunID, pr.AcademicYearID,
       CONCAT(DAY(y.FromDate), '/', MONTH(y.FromDate), '/', YEAR(y.FromDate), ' - ', DAY(y.ToDate), '/', MONTH(y.ToDate), '/', YEAR(y.ToDate)) AS YearTitle,
       pr.PayrollMonth, pr.PayrollYear, pr.RunTitle, pr.Status,
       pr.TotalGross, pr.TotalDeductions, pr.TotalNet, pr.Notes,
       pr.PostedByUserId, pr.PostedDate, pr.CreatedDate,
       pr.StaffCount, pr.WorkingDaysPerMonth
FROM payrollrun pr
LEFT JOIN academicyear y ON y.AcademicYearID = pr.AcademicYearID
" + whereClause + @"
ORDER BY pr.PayrollYear DESC, pr.PayrollMonth DESC, pr.PayrollRunID DESC;");
        // The parameter is added only when the clause refers to it.
        if (yearId.HasValue)
            cmd.Parameters.AddWithValue("@YearId", yearId.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<PayrollRunItem>();
        while (await r.ReadAsync())
        {
            // Notes, PostedByUserId and PostedDate are nullable columns, so each is tested with
            // IsDBNull before it is read; the other columns are read directly.
            list.Add(new PayrollRunItem(
                DbRows.Int(r, "PayrollRunID"),
                DbRows.Int(r, "AcademicYearID"),
                DbRows.Text(r, "YearTitle"),
                DbRows.Text(r, "RunTitle"),
                DbRows.Int(r, "PayrollMonth"),
                DbRows.Int(r, "PayrollYear"),
                DbRows.Int(r, "WorkingDaysPerMonth"),
                DbRows.Text(r, "Status"),
                DbRows.Decimal(r, "TotalGross"),
                DbRows.Decimal(r, "TotalDeductions"),
                DbRows.Decimal(r, "TotalNet"),
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
                r.IsDBNull(r.GetOrdinal("PostedByUserId")) ? null : DbRows.Int(r, "PostedByUserId"),
                r.IsDBNull(r.GetOrdinal("PostedDate")) ? null : DbRows.DateVal(r, "PostedDate"),
                DbRows.DateVal(r, "CreatedDate"),
                DbRows.Int(r, "StaffCount")));
        }
        return list;
    }

    /// <summary>
    /// Loads one run's header and its lines joined to staff, ordered by staff name. It throws when
    /// the run id has no header row, while a run with no lines returns an empty list.
    /// </summary>
    public async Task<PayrollRunDetail> GetRunDetailsAsync(int runId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        PayrollRunItem header;
        // The header command and its reader sit in their own using block, so they are disposed and
        // no reader is still open on the connection when the lines query runs.
        await using (var hCmd = conn.CreateCommand(@"
SELECT pr.PayrollRunID, pr.AcademicYearID,
       CONCAT(DAY(y.FromDate), '/', MONTH(y.FromDate), '/', YEAR(y.FromDate), ' - ', DAY(y.ToDate), '/', MONTH(y.ToDate), '/', YEAR(y.ToDate)) AS YearTitle,
       pr.PayrollMonth, pr.PayrollYear, pr.RunTitle, pr.Status,
       pr.TotalGross, pr.TotalDeductions, pr.TotalNet, pr.Notes,
       pr.PostedByUserId, pr.PostedDate, pr.CreatedDate,
       pr.StaffCount, pr.WorkingDaysPerMonth
FROM payrollrun pr
LEFT JOIN academicyear y ON y.AcademicYearID = pr.AcademicYearID
WHERE pr.PayrollRunID = @RunId;"))
        {
            hCmd.Parameters.AddWithValue("@RunId", runId);
            await using var hr = await hCmd.ExecuteReaderAsync();
            // A missing run throws here, which also stops PostRunAsync before it opens its own
            // connection.
            if (!await hr.ReadAsync()) throw new InvalidOperationException("فەرمانی مووچەی مانگانە نەدۆزرایەوە.");
            header = new PayrollRunItem(
                DbRows.Int(hr, "PayrollRunID"),
                DbRows.Int(hr, "AcademicYearID"),
                DbRows.Text(hr, "YearTitle"),
                DbRows.Text(hr, "RunTitle"),
                DbRows.Int(hr, "PayrollMonth"),
                DbRows.Int(hr, "PayrollYear"),
                DbRows.Int(hr, "WorkingDaysPerMonth"),
                DbRows.Text(hr, "Status"),
                DbRows.Decimal(hr, "TotalGross"),
                DbRows.Decimal(hr, "TotalDeductions"),
                DbRows.Decimal(hr, "TotalNet"),
                hr.IsDBNull(hr.GetOrdinal("Notes")) ? null : DbRows.Text(hr, "Notes"),
                hr.IsDBNull(hr.GetOrdinal("PostedByUserId")) ? null : DbRows.Int(hr, "PostedByUserId"),
                hr.IsDBNull(hr.GetOrdinal("PostedDate")) ? null : DbRows.DateVal(hr, "PostedDate"),
                DbRows.DateVal(hr, "CreatedDate"),
                DbRows.Int(hr, "StaffCount"));
        }

        // Staff name, code, type, job title and payment method come from the staff table at read
        // time, while salary figures and day counts come from the snapshot stored on the line.
        await using var lCmd = conn.CreateCommand(@"
SELECT l.PayrollLineID, l.PayrollRunID, l.StaffID, s.FullName, s.EmployeeCode, s.Phone, s.StaffType,
       l.DepartmentID, s.JobTitle, s.PaymentMethod, l.BaseSalary, l.AccrualsTotal, l.GrossSalary,
       l.WorkingDays, l.PresentDays, l.AbsentDays, l.HalfDays, l.Notes,
       l.AbsentDeductionTotal, l.DeductionsTotal, l.ManualAdjustment, l.NetSalary, l.AccountID
FROM payrolllines l JOIN staff s ON s.StaffID = l.StaffID
WHERE l.PayrollRunID = @RunId ORDER BY s.FullName;");
        lCmd.Parameters.AddWithValue("@RunId", runId);
        await using var lr = await lCmd.ExecuteReaderAsync();
        var lines = new List<PayrollLineItem>();
        while (await lr.ReadAsync())
        {
            lines.Add(new PayrollLineItem(
                DbRows.Int(lr, "PayrollLineID"),
                DbRows.Int(lr, "PayrollRunID"),
                DbRows.Int(lr, "StaffID"),
                DbRows.Text(lr, "EmployeeCode"),
                DbRows.Text(lr, "FullName"),
                DbRows.Text(lr, "StaffType"),
                lr.IsDBNull(lr.GetOrdinal("AccountID")) ? null : DbRows.Int(lr, "AccountID"),
                DbRows.Text(lr, "JobTitle"),
                DbRows.Text(lr, "PaymentMethod"),
                DbRows.Int(lr, "WorkingDays"),
                DbRows.Int(lr, "PresentDays"),
                DbRows.Int(lr, "AbsentDays"),
                DbRows.Int(lr, "HalfDays"),
                DbRows.Decimal(lr, "BaseSalary"),
                DbRows.Decimal(lr, "AccrualsTotal"),
                DbRows.Decimal(lr, "GrossSalary"),
                DbRows.Decimal(lr, "AbsentDeductionTotal"),
                DbRows.Decimal(lr, "DeductionsTotal"),
                DbRows.Decimal(lr, "ManualAdjustment"),
                DbRows.Decimal(lr, "NetSalary"),
                lr.IsDBNull(lr.GetOrdinal("Notes")) ? null : DbRows.Text(lr, "Notes")));
        }

        return new PayrollRunDetail(header, lines);
    }

    /// <summary>
    /// Twelve month names indexed by PayrollMonth - 1, so month 1 maps to the first entry; the
    /// chosen name plus the year becomes RunTitle and the title passed to the month rule.
    /// </summary>
    private static readonly string[] ArabicMonths = { "کانوونی دووەم", "شوبات", "ئازار", "نیسان", "ئایار", "حوزەیران", "تەمووز", "ئاب", "ئەیلوول", "تشرینی یەکەم", "تشرینی دووەم", "کانوونی یەکەم" };
    /// <summary>
    /// Upper bound on the absolute value of the manual adjustment that UpdatePayrollLineAsync
    /// accepts.
    /// </summary>
    private const decimal MaxPayrollAmount = 1_000_000_000m;

    /// <summary>Build a draft run for a month the month rule leaves free.</summary>
    public async Task<PayrollRunDetail> GenerateRunAsync(GenerateRunRequest req, int userId)
    {
        // Inputs are checked before any connection is opened: working days from 1 to 31, month
        // from 1 to 12, year from 2000 to next calendar year, and a positive exchange rate.
        if (req.WorkingDays <= 0) throw new InvalidOperationException("ڕۆژانی کارکردن پێویستە.");
        if (req.WorkingDays > 31) throw new InvalidOperationException("ڕۆژانی کارکردن نابێت لە 31 زیاتر بێت.");
        if (req.PayrollMonth is < 1 or > 12) throw new InvalidOperationException("مانگی مووچە هەڵەیە.");
        if (req.PayrollYear < 2000 || req.PayrollYear > DateTime.Today.Year + 1)
            throw new InvalidOperationException($"ساڵی مووچە هەڵەیە. دەبێت نێوان 2000 و {DateTime.Today.Year + 1} بێت.");

        if (req.ExchangeRate <= 0) throw new InvalidOperationException("نرخی دراو پێویستە.");

        var monthTitle = ArabicMonths[req.PayrollMonth - 1] + " " + req.PayrollYear;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Throws if the month rule does not leave this year and month free; the check runs before
        // any insert and with no transaction yet.
        await PayrollMonthRule.EnsureMonthFreeAsync(conn, null, req.PayrollYear, req.PayrollMonth, monthTitle, false);

        // Only active, non-resigned staff with RowNumber above zero get a line, and the ORDER BY
        // fixes the order in which lines are inserted.
        await using var cmd = conn.CreateCommand("SELECT StaffID, BaseSalary, DepartmentID, PaymentMethod, AccountID FROM staff WHERE IsActive=1 AND IsResigned=0 AND RowNumber > 0 ORDER BY FullName;");
        await using var r = await cmd.ExecuteReaderAsync();
        var staff = new List<(int StaffId, decimal BaseSalary, int? DepartmentId, int? PaymentMethod, int? AccountId)>();
        while (await r.ReadAsync())
            staff.Add((
                DbRows.Int(r, "StaffID"),
                DbRows.Decimal(r, "BaseSalary"),
                r.IsDBNull(r.GetOrdinal("DepartmentID")) ? null : DbRows.Int(r, "DepartmentID"),
                r.IsDBNull(r.GetOrdinal("PaymentMethod")) ? null : DbRows.Int(r, "PaymentMethod"),
                r.IsDBNull(r.GetOrdinal("AccountID")) ? null : DbRows.Int(r, "AccountID")));
        // Disposed here rather than at scope end, so the accruals command below can run on the
        // same connection.
        await r.DisposeAsync();
        // With no eligible staff nothing is written.
        if (!staff.Any()) throw new InvalidOperationException("هیچ فەرمانبەرێکی چالاک نەدۆزرایەوە.");

        var accrualsByStaff = new Dictionary<int, decimal>();
        var deductionsByStaff = new Dictionary<int, decimal>();
        // Each staff member holds one accrual total and one deduction total; several rows of the
        // same kind are added up. Any type other than the addition type counts as a deduction.
        await using (var ar = conn.CreateCommand(@"
SELECT s.StaffID, ea.AccrualType, ea.Amount
FROM employeeaccruals ea JOIN staff s ON s.StaffID = ea.StaffID
WHERE s.IsActive=1 AND s.IsResigned=0;"))
        {
            await using var rr = await ar.ExecuteReaderAsync();
            while (await rr.ReadAsync())
            {
                var sid = DbRows.Int(rr, "StaffID");
                var acType = DbRows.Text(rr, "AccrualType");
                var amount = DbRows.Decimal(rr, "Amount");
                // Example: two rows of 50,000 and 25,000 of the addition type and one 10,000 row
                // of another type give that staff member 75,000 in accruals and 10,000 in
                // deductions.
                if (acType == "تێچوو") accrualsByStaff[sid] = accrualsByStaff.GetValueOrDefault(sid) + amount;
                else deductionsByStaff[sid] = deductionsByStaff.GetValueOrDefault(sid) + amount;
            }
        }

        // Attendance is fetched through a separate service before the transaction starts;
        // ToDictionary throws ArgumentException if the summary holds two entries for one StaffID.
        var attendance = await _attendanceService.GetMonthSummaryAsync(req.AcademicYearID, req.PayrollMonth, req.PayrollYear);
        var attendanceByStaff = attendance.ToDictionary(a => a.StaffID);

        // Header, lines and totals are written in one transaction, so a failure on any staff
        // member, including a negative net, leaves no partial run.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The header goes in first with zero totals to get its id from LAST_INSERT_ID, which
            // each line stores in PayrollRunID; the real totals are written after the loop.
            await using var run = conn.CreateCommand(@"
INSERT INTO payrollrun (AcademicYearID, PayrollMonth, PayrollYear, RunTitle, Status, TotalGross, TotalDeductions, TotalNet, WorkingDays, CurrencyID, SalariesPayableAccountID, DeductionsPayableAccountID, ExchangeRate, StaffCount, Notes, CreatedByUserID, CreatedDate, LastModifiedByUserID, LastModifiedDate)
VALUES (@YearId, @Month, @Year, @Title, 'ڕەشنووس', 0, 0, 0, @Working, @CurrencyID, @SalariesPayAcc, @DeductionsPayAcc, @Rate, 0, @Notes, @UserId, CURRENT_TIMESTAMP, @UserId, CURRENT_TIMESTAMP);
SELECT LAST_INSERT_ID();");
            run.Transaction = tx;
            run.Parameters.AddWithValue("@YearId", req.AcademicYearID);
            run.Parameters.AddWithValue("@Month", req.PayrollMonth);
            run.Parameters.AddWithValue("@Year", req.PayrollYear);
            run.Parameters.AddWithValue("@Title", monthTitle);
            run.Parameters.AddWithValue("@Working", req.WorkingDays);
            // Optional request ids are sent as DBNull when absent, so those columns store NULL.
            run.Parameters.AddWithValue("@CurrencyID", req.CurrencyID.HasValue ? req.CurrencyID.Value : DBNull.Value);
            run.Parameters.AddWithValue("@Rate", req.ExchangeRate);
            run.Parameters.AddWithValue("@SalariesPayAcc", req.SalariesPayableAccountID.HasValue ? req.SalariesPayableAccountID.Value : DBNull.Value);
            run.Parameters.AddWithValue("@DeductionsPayAcc", req.DeductionsPayableAccountID.HasValue ? req.DeductionsPayableAccountID.Value : DBNull.Value);
            run.Parameters.AddWithValue("@Notes", (object?)req.Notes ?? DBNull.Value);
            run.Parameters.AddWithValue("@UserId", userId);
            var runId = Convert.ToInt32(await run.ExecuteScalarAsync());

            decimal totalGross = 0, totalDed = 0, totalNet = 0;
            foreach (var st in staff)
            {
                // Staff with no accrual or deduction entry get zero from TryGetValue, and att is
                // null when there is no attendance entry.
                accrualsByStaff.TryGetValue(st.StaffId, out var accruals);
                deductionsByStaff.TryGetValue(st.StaffId, out var deductions);
                attendanceByStaff.TryGetValue(st.StaffId, out var att);
                var absent = att?.AbsentDays ?? 0;
                var half = att?.HalfDays ?? 0;
                // Without an attendance summary, the staff member counts as present for every
                // requested working day with no absences; with one, present days are PresentDays
                // plus LeaveDays.
                var working = att is not null ? att.PresentDays + att.LeaveDays : req.WorkingDays;
                // A half day costs half a day's pay. Example: a base of 900,000 over 30 working
                // days is 30,000 a day, so 2 absences and 1 half day cost 30,000 x 2.5 = 75,000,
                // rounded to four decimals.
                var absentDeduction = st.BaseSalary > 0 && req.WorkingDays > 0
                    ? Math.Round(st.BaseSalary / req.WorkingDays * (absent + half * 0.5m), 4) : 0m;
                // Continuing the example with 50,000 in accruals and 25,000 in deductions: gross
                // is 900,000 + 50,000 - 75,000 = 875,000, and net is 850,000.
                var gross = st.BaseSalary + accruals - absentDeduction;
                var net = gross - deductions;
                // A negative net aborts the whole run; the message formats gross and deductions
                // with the base currency's decimal count, read on the open transaction.
                if (net < 0)
                {
                    var staffDecimals = await BaseCurrency.DecimalsAsync(conn, tx);
                    throw new InvalidOperationException($"خوێندا هەیە بۆ فەرمانبەری #{st.StaffId}: دئاخێردەکەمنەخۆشی {BaseCurrency.Format(gross, staffDecimals)} < کەمنەخۆشی {BaseCurrency.Format(deductions, staffDecimals)}");
                }

                // ManualAdjustment starts at zero, and UpdatePayrollLineAsync later changes it and
                // NetSalary. WorkingDays stores the requested month length, while PresentDays
                // stores the computed present count.
                await using var line = conn.CreateCommand(@"
INSERT INTO payrolllines (PayrollRunID, StaffID, DepartmentID, WorkingDays, PresentDays, AbsentDays, HalfDays,
                          BaseSalary, AccrualsTotal, GrossSalary, AbsentDeductionTotal, DeductionsTotal, ManualAdjustment, NetSalary, AccountID)
VALUES (@RunId, @StaffId, @DeptId, @Working, @Present, @Absent, @Half, @Base, @Acc, @Gross, @AbsDed, @Ded, 0, @Net, @AccountId);");
                line.Transaction = tx;
                line.Parameters.AddWithValue("@RunId", runId);
                line.Parameters.AddWithValue("@StaffId", st.StaffId);
                line.Parameters.AddWithValue("@DeptId", st.DepartmentId.HasValue ? st.DepartmentId.Value : DBNull.Value);
                line.Parameters.AddWithValue("@Working", req.WorkingDays);
                line.Parameters.AddWithValue("@Present", working);
                line.Parameters.AddWithValue("@Absent", absent);
                line.Parameters.AddWithValue("@Half", half);
                line.Parameters.AddWithValue("@Base", st.BaseSalary);
                line.Parameters.AddWithValue("@Acc", accruals);
                line.Parameters.AddWithValue("@Gross", gross);
                line.Parameters.AddWithValue("@AbsDed", absentDeduction);
                line.Parameters.AddWithValue("@Ded", deductions);
                line.Parameters.AddWithValue("@Net", net);
                line.Parameters.AddWithValue("@AccountId", st.AccountId.HasValue ? st.AccountId.Value : DBNull.Value);
                await line.ExecuteNonQueryAsync();

                // These running totals sum each line's gross, deductions and net for the header
                // update below.
                totalGross += gross;
                totalDed += deductions;
                totalNet += net;
            }

            await using var upd = conn.CreateCommand("UPDATE payrollrun SET TotalGross=@G, TotalDeductions=@D, TotalNet=@N WHERE PayrollRunID=@Id;");
            upd.Transaction = tx;
            upd.Parameters.AddWithValue("@G", totalGross); upd.Parameters.AddWithValue("@D", totalDed); upd.Parameters.AddWithValue("@N", totalNet);
            upd.Parameters.AddWithValue("@Id", runId);
            await upd.ExecuteNonQueryAsync();

            // GetRunDetailsAsync opens its own connection, so it runs after the commit to see the
            // committed rows.
            await tx.CommitAsync();
            return await GetRunDetailsAsync(runId);
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    public async Task UpdatePayrollLineAsync(int lineId, UpdatePayrollLineRequest req, int userId, int? runId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        await using (var chk = conn.CreateCommand(@"
SELECT pr.Status, l.GrossSalary, l.DeductionsTotal
FROM payrolllines l JOIN payrollrun pr ON pr.PayrollRunID = l.PayrollRunID
WHERE l.PayrollLineID = @LId AND (@RId IS NULL OR pr.PayrollRunID = @RId);"))
        {
            chk.Parameters.AddWithValue("@LId", lineId);
            chk.Parameters.AddWithValue("@RId", runId ?? (object)DBNull.Value);
            await using var cr = await chk.ExecuteReaderAsync();
            if (!await cr.ReadAsync()) throw new InvalidOperationException("دێڕی مووچە نەدۆزرایەوە.");
            // Lines of a run in any other status are rejected, so posted amounts cannot change
            // without unposting first.
            if (DbRows.Text(cr, "Status") != "ڕەشنووس")
                throw new InvalidOperationException("مووچەی پۆستکراو ناگۆڕدرێت — پێش گۆڕین بیگەڕێنەوە.");
            var gross = DbRows.Decimal(cr, "GrossSalary");
            var deduct = DbRows.Decimal(cr, "DeductionsTotal");
            // Closing the reader here frees the connection for the transaction and its updates.
            await cr.DisposeAsync();
            // The adjustment may be positive or negative, but its absolute value is capped at
            // MaxPayrollAmount.
            if (Math.Abs(req.ManualAdjustment) > MaxPayrollAmount)
                throw new InvalidOperationException($"هەڵاوسانەکە زیادە لە ئەندازە ({MaxPayrollAmount:N0} دراو).");
            // The adjustment replaces any earlier one rather than adding to it, since NetSalary is
            // rebuilt from gross and deductions each time. Example: gross 875,000, deductions
            // 25,000 and an adjustment of -50,000 give 800,000; an adjustment of -900,000 would
            // give -50,000 and throw.
            var newNet = gross - deduct + req.ManualAdjustment;
            if (newNet < 0)
                throw new InvalidOperationException("هەڵاوسانی دەستی نەرێنی وا دەکات موچەکە سفر بێت.");

            // The line update and the header's LastModified stamp commit together.
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                await using var upd = conn.CreateCommand("UPDATE payrolllines SET ManualAdjustment=@A, NetSalary=@N, Notes=@Notes WHERE PayrollLineID=@Id;");
                upd.Transaction = tx;
                upd.Parameters.AddWithValue("@A", req.ManualAdjustment);
                upd.Parameters.AddWithValue("@N", newNet);
                upd.Parameters.AddWithValue("@Notes", (object?)req.Notes ?? DBNull.Value);
                upd.Parameters.AddWithValue("@Id", lineId);
                await upd.ExecuteNonQueryAsync();
                // The run is found from the line id in a subquery, so the stamp lands on the
                // line's run even when runId was null.
                await using var updHead = conn.CreateCommand("UPDATE payrollrun SET LastModifiedByUserID=@Uid, LastModifiedDate=CURRENT_TIMESTAMP WHERE PayrollRunID=(SELECT PayrollRunID FROM payrolllines WHERE PayrollLineID=@Id);");
                updHead.Transaction = tx;
                updHead.Parameters.AddWithValue("@Uid", userId);
                updHead.Parameters.AddWithValue("@Id", lineId);
                await updHead.ExecuteNonQueryAsync();
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }
        }
    }

    /// <summary>Post a draft run: create one balanced, reversible journal entry and mark the run posted.</summary>
    public async Task<int> PostRunAsync(int runId, int userId)
    {
        // Reads the run on a separate connection before the checks; only the status check is
        // repeated, under a row lock, inside the transaction below.
        var detail = await GetRunDetailsAsync(runId);
        if (detail.Header.Status != "ڕەشنووس") throw new InvalidOperationException("ئەم مووچەیە پێشتر پۆستکراوە.");
        if (!detail.Lines.Any()) throw new InvalidOperationException("هیچ دێڕێک نەدۆزرایەوە.");

        // Every line needs a staff account, even when the posting ends up using one shared payable
        // account; the message names at most the first five staff.
        var unmapped = detail.Lines.Where(l => l.AccountID is null).ToList();
        if (unmapped.Any())
        {
            var names = string.Join(", ", unmapped.Take(5).Select(l => l.FullName));
            throw new InvalidOperationException($"هەندێک فەرمانبەر پێویستیان بە بەستەری حسابی مووچەدان هەیە: {names}. پێش پۆستکردن تکایە بچۆ بۆ لاپەڕەی بەکارهێنەران و پڕی بکەوەرەوە.");
        }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The run's own payable, deduction and cash accounts and its exchange rate feed the
        // choices below; NULL columns become null.
        await using var p = conn.CreateCommand("SELECT SalariesPayableAccountID, DeductionsPayableAccountID, CashAndBankAccountID, ExchangeRate FROM payrollrun WHERE PayrollRunID=@Id;");
        p.Parameters.AddWithValue("@Id", runId);
        await using var pr = await p.ExecuteReaderAsync();
        if (!await pr.ReadAsync()) throw new InvalidOperationException("فەرمانی مووچەی مانگانە نەدۆزرایەوە.");
        int? salPayAcc = pr.IsDBNull(pr.GetOrdinal("SalariesPayableAccountID")) ? null : DbRows.Int(pr, "SalariesPayableAccountID");
        int? useSeparateDedAcc = pr.IsDBNull(pr.GetOrdinal("DeductionsPayableAccountID")) ? null : DbRows.Int(pr, "DeductionsPayableAccountID");
        int? runCashAcc = pr.IsDBNull(pr.GetOrdinal("CashAndBankAccountID")) ? null : DbRows.Int(pr, "CashAndBankAccountID");
        var rate = DbRows.Decimal(pr, "ExchangeRate");
        await pr.DisposeAsync();

        // perStaff can become true only when the run lacks its own payable account and the
        // settings default is used instead.
        var perStaff = false;
        if (salPayAcc is null)
        {
            await using (var def = conn.CreateCommand("SELECT SalariesPayableAccountID FROM academicsetting LIMIT 1;"))
            {
                var defRaw = await def.ExecuteScalarAsync();
                if (defRaw is not null && defRaw is not DBNull)
                    salPayAcc = Convert.ToInt32(defRaw);
            }
            if (salPayAcc is not null)
            {
                // If the default payable account has any child account through ParentAccountID,
                // posting switches to one credit line per staff account.
                await using var sub = conn.CreateCommand("SELECT COUNT(*) FROM account WHERE ParentAccountID=@AccountID;");
                sub.Parameters.AddWithValue("@AccountID", salPayAcc.Value);
                perStaff = Convert.ToInt32(await sub.ExecuteScalarAsync() ?? 0) > 0;
            }
        }

        if (salPayAcc is null)
            throw new InvalidOperationException("لەڕێگەی ڕێکخستنەکانەوە هەژماری مووچەدان/خەرجی مووچە نەدۆزرایەوە. تکایە ڕێگە بدە لە ڕێکخستنەکان.");
        // In per-staff mode, every line with a positive net must have an account id above zero.
        if (perStaff && detail.Lines.Any(l => l.NetSalary > 0 && (l.AccountID is null || l.AccountID <= 0)))
            throw new InvalidOperationException("هەندێک فەرمانبەر پێویستیان بە بەستەری حساببێڕی مووچەیە. تکایە سەرەتا بچۆ لاپەڕەی بەکارهێنەران و پڕی بکەوەرەوە.");

        int? expenseAcc;
        await using (var ex = conn.CreateCommand("SELECT SalariesExpenseAccountID FROM academicsetting LIMIT 1;"))
        {
            var exRaw = await ex.ExecuteScalarAsync();
            expenseAcc = exRaw is null || exRaw is DBNull ? null : Convert.ToInt32(exRaw);
        }
        if (expenseAcc is null)
            throw new InvalidOperationException("هەژماری خەرجی مووچە لە ڕێکخستنەکان دیاری نەکراوە.");

        // The entry date is the last day of the payroll month: the first day plus one month, minus
        // one day. For month 2 this gives day 28 or 29, depending on the year.
        var entryDate = new DateTime(detail.Header.PayrollYear, detail.Header.PayrollMonth, 1).AddMonths(1).AddDays(-1);

        // If no fiscal year covers that date, posting stops.
        var fy = await VoucherValidationService.GetFiscalYearForDateAsync(conn, entryDate, null);
        if (fy is null)
            throw new InvalidOperationException($"ئەم پۆستکردنە بۆ ڕێکەوتی {entryDate:yyyy-MM-dd} جووتکراوی هیچ ساڵی دارایییەک نییە. تکایە یەکەم ساڵێکی دارایی ڕێکبخە.");

        await using var ay = conn.CreateCommand("SELECT CashAndBankAccountID FROM academicsetting LIMIT 1;");
        var cashRaw = await ay.ExecuteScalarAsync();
        if (cashRaw is null || cashRaw is DBNull)
            throw new InvalidOperationException("هەژماری پارەی نەختی و بانک لە ڕێکخستنەکانی خوێندن دیاری نەکراوە. تکایە یەکەم جار هەژمارەکە دیاری بکە پێش پۆستکردنی مووچە.");
        var cashAcc = Convert.ToInt32(cashRaw);
        // The run's cash account defaults to the settings one. A run that names a different cash
        // account is refused, so both cash values passed to the posting service are equal.
        var postCashAcc = runCashAcc.GetValueOrDefault(cashAcc);
        if (postCashAcc != cashAcc)
            throw new InvalidOperationException("هەژماری پارەی نەختی و بانکی ئەم مووچەیە لەگەڵ ڕێکخستنەکانی خوێندن ناگونجێت.");

        var lines = new List<JournalLinePosting>();
        // The single expense debit sums net plus deductions per line, skipping lines where that
        // sum is not positive. Example: lines of 850,000 + 25,000 and 400,000 + 0 give a debit of
        // 1,275,000.
        var total = detail.Lines.Select(l => l.NetSalary + l.DeductionsTotal).Where(a => a > 0).Sum();
        if (total <= 0) throw new InvalidOperationException("کۆی گشتی ئەم مانگە سفرە.");

        lines.Add(new JournalLinePosting { AccountID = expenseAcc.Value, DebitBC = total, CreditBC = 0, Notes = "موچەدان - " + detail.Header.RunTitle });

        // grossTotal here is the sum of net salaries, not of GrossSalary.
        var grossTotal = detail.Lines.Sum(l => l.NetSalary);
        var dedTotal = detail.Lines.Sum(l => l.DeductionsTotal);

        // With a separate deductions account and some deductions, the payables get net only and
        // the deductions get one credit; in the example, 1,250,000 plus 25,000 matches the
        // 1,275,000 debit. Otherwise the payable credit equals the whole debit, with deductions
        // folded into it.
        if (useSeparateDedAcc.HasValue && dedTotal > 0)
        {
            AddPayableLines(lines, detail, perStaff, salPayAcc.Value, grossTotal, false);
            lines.Add(new JournalLinePosting { AccountID = useSeparateDedAcc.Value, DebitBC = 0, CreditBC = dedTotal, Notes = "کەمنەخۆشی بەگشتی - " + detail.Header.RunTitle });
        }
        else
        {
            // At this point lines holds only the expense debit, so its DebitBC sum equals total.
            AddPayableLines(lines, detail, perStaff, salPayAcc.Value, lines.Sum(l => l.DebitBC), true);
        }

        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // FOR UPDATE locks the header row until commit, so two concurrent posts of the same
            // run are serialized; the second one sees the posted status and throws.
            await using (var status = conn.CreateCommand("SELECT Status FROM payrollrun WHERE PayrollRunID=@RunId FOR UPDATE;"))
            {
                status.Transaction = tx;
                status.Parameters.AddWithValue("@RunId", runId);
                if ((await status.ExecuteScalarAsync())?.ToString() == "میزەتکراو")
                    throw new InvalidOperationException("ئەم مووچەیە پێشتر میزەتکراوە.");
            }

            // The source type "PayrollRun" with the run id is what UnpostRunAsync and
            // EnsureNoLaterPostedRunAsync later look up; a stored rate of zero or less is passed
            // as 1.
            var entryId = await _postingService.CreateJournalEntryAsync(
                conn, tx, runId, "PayrollRun", "mووچەی مانگانە", entryDate, postCashAcc, cashAcc,
                rate <= 0 ? 1m : rate, null, detail.Header.RunTitle,
                userId, fy.FiscalYearID, lines, "میزەتکراو");

            // The new entry id is stored on the run together with the posting user and time, and
            // the method returns that id.
            await using var updRun = conn.CreateCommand("UPDATE payrollrun SET Status='میزەتکراو', JournalEntryID=@EntryId, PostedByUserId=@Uid, PostedDate=CURRENT_TIMESTAMP WHERE PayrollRunID=@Id;");
            updRun.Transaction = tx;
            updRun.Parameters.AddWithValue("@EntryId", entryId);
            updRun.Parameters.AddWithValue("@Uid", userId); updRun.Parameters.AddWithValue("@Id", runId);
            await updRun.ExecuteNonQueryAsync();
            await tx.CommitAsync();
            return entryId;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Appends the payable credits for PostRunAsync. A single line on payableAccountId carries
    /// total unless per-staff mode is on and at least one line qualifies; staff lines with a zero
    /// or negative amount, or with no positive AccountID, are left out.
    /// </summary>
    private static void AddPayableLines(List<JournalLinePosting> lines, PayrollRunDetail detail, bool perStaff, int payableAccountId, decimal total, bool includeDeductions)
    {
        // Per-staff: credit each employee's own payable account (value = their net, plus
        // deductions when folded into the payroll payable). Otherwise keep the single
        // shared-account line.
        var perStaffList = detail.Lines
            .Select(l => (Line: l, Amount: l.NetSalary + (includeDeductions ? l.DeductionsTotal : 0)))
            .Where(x => x.Amount > 0 && x.Line.AccountID > 0).ToList();

        if (!perStaff || perStaffList.Count == 0)
        {
            lines.Add(new JournalLinePosting { AccountID = payableAccountId, DebitBC = 0, CreditBC = total, Notes = "موچەدان - " + detail.Header.RunTitle });
        }
        else
        {
            // Index of the first staff credit, so the search for the largest credit below looks
            // only at lines added here.
            var lineIndexStart = lines.Count;
            foreach (var x in perStaffList)
                lines.Add(new JournalLinePosting { AccountID = x.Line.AccountID!.Value, DebitBC = 0, CreditBC = x.Amount, Notes = $"موچەدانی فەرمانبەر {x.Line.FullName} - {detail.Header.RunTitle}" });

            var perStaffSum = perStaffList.Sum(x => x.Amount);
            // Any gap between total and the staff credits is added to the largest staff credit,
            // the first one on a tie, so the entry stays balanced. Example: a total of 3,000
            // against credits of 1,000 and 1,999.99 puts 0.01 on the second credit, making it
            // 2,000.
            var rounding = total - perStaffSum;
            if (rounding != 0)
            {
                int biggestIdx = lineIndexStart;
                for (int i = lineIndexStart + 1; i < lines.Count; i++)
                {
                    if (lines[i].CreditBC > lines[biggestIdx].CreditBC)
                        biggestIdx = i;
                }
                lines[biggestIdx].CreditBC += rounding;
            }
        }
    }

    /// <summary>Unpost a posted run: reverse its source journal entry, then return the run to draft.</summary>
    public async Task UnpostRunAsync(int runId, int userId, string reason)
    {
        // The status read, the later-run check, the reversal and the status reset all share one
        // transaction, so a failed reversal leaves the run posted.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            await using var chk = conn.CreateCommand("SELECT Status, PayrollMonth, PayrollYear FROM payrollrun WHERE PayrollRunID=@Id;");
            chk.Transaction = tx; chk.Parameters.AddWithValue("@Id", runId);
            await using var r = await chk.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException("فەرمانی مووچەی مانگانە نەدۆزرایەوە.");
            // Only a run in the posted status can be unposted.
            if (DbRows.Text(r, "Status") != "میزەتکراو") throw new InvalidOperationException("این فەرمانە هەر نەکرت نەکراوە.");
            int month = DbRows.Int(r, "PayrollMonth"), year = DbRows.Int(r, "PayrollYear");
            await r.DisposeAsync();

            // A run is the only source of truth. You can only unpost the most recent posted
            // payroll month, so postings stay contiguous. Reverse the run's own balanced entry.
            await EnsureNoLaterPostedRunAsync(conn, tx, runId, month, year);

            // The reversal is dated on the last day of the run's month, the same date rule
            // PostRunAsync uses; a null reason is replaced in the note by a fixed fallback text.
            await _postingService.ReverseJournalEntryAsync(conn, tx, "PayrollRun", runId,
                new DateTime(year, month, 1).AddMonths(1).AddDays(-1), userId, "میزەتکردنەکە " + (reason ?? "هەڵوەشاندرایەوە"));
            // PostedDate is cleared and PostedByUserId is overwritten with the unposting user. The
            // run returns to the initial status, so its lines become editable again.
            await using var updRun = conn.CreateCommand("UPDATE payrollrun SET Status='ڕەشنووس', PostedByUserId=@Uid, PostedDate=NULL WHERE PayrollRunID=@Id;");
            updRun.Transaction = tx; updRun.Parameters.AddWithValue("@Uid", userId); updRun.Parameters.AddWithValue("@Id", runId);
            await updRun.ExecuteNonQueryAsync();
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Counts posted PayrollRun journal entries of other runs whose FiscalYear is later than year,
    /// or equal to it with a later PeriodLabel than month, and throws if any exist. Example:
    /// unposting month 11 while another run's entry for month 12 of the same year is posted throws.
    /// </summary>
    internal static async Task EnsureNoLaterPostedRunAsync(DbConnection conn, DbTransaction tx, int runId, int month, int year)
    {
        await using var later = conn.CreateCommand(@"
SELECT COUNT(*) FROM journalentry je
WHERE je.SourceType = 'PayrollRun' AND je.SourceID <> @RunId AND je.Status = 'میزەتکراو'
  AND (je.FiscalYear > @Y OR (je.FiscalYear = @Y AND je.PeriodLabel > @M));");
        later.Transaction = tx;
        later.Parameters.AddWithValue("@RunId", runId);
        later.Parameters.AddWithValue("@Y", year);
        later.Parameters.AddWithValue("@M", month);
        // A null scalar is treated as zero.
        if (Convert.ToInt32(await later.ExecuteScalarAsync() ?? 0) > 0)
            throw new InvalidOperationException("تەنها دواهەمین مانگی میزەتکراو دەتوانرێت بگێڕدرێتەوە ڕەشنووس.");
    }

    /// <summary>Throws if the run was produced by the retired per-events AccrualService (one-time migration).</summary>
    public async Task EnsureLegacyRunAsync(int runId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT COUNT(*) FROM postinglog pl WHERE pl.SourceType='PayrollRun' AND pl.SourceID=@RunId " +
            "AND pl.ActionType IN ('accrual','payment','cancel-accrual')");
        cmd.Parameters.AddWithValue("@RunId", runId);
        // Throws only when exactly one postinglog row with one of the three listed action types
        // exists for this run; zero such rows, or several, pass.
        if (Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0) == 1)
            throw new InvalidOperationException("ئەم فەرمانی مووچەیە لەڕێگەی سیستەمی کۆنەوە دەرچووە و تەنها بەم شێوەیە قابیلی گێڕانەوەیە. بۆ گۆڕینەوە بچۆ سەر فەرمانێکی نوێ.");
    }

    /// <summary>Delete a draft (non-posted) run + its lines. Throws if posted.</summary>
    public async Task DeleteRunAsync(int runId)
    {
        // The status check and the DELETE run without a transaction; a DELETE that affects no
        // rows, as when the run was removed in between, throws.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var chk = conn.CreateCommand("SELECT Status FROM payrollrun WHERE PayrollRunID=@Id;");
        chk.Parameters.AddWithValue("@Id", runId);
        var st = (await chk.ExecuteScalarAsync())?.ToString();
        if (st is null) throw new InvalidOperationException("فەرمانی مووچەی مانگانە نەدۆزرایەوە.");
        if (st != "ڕەشنووس") throw new InvalidOperationException("پۆستکراو ناسڕدرێتەوە.");
        await using var cmd = conn.CreateCommand("DELETE FROM payrollrun WHERE PayrollRunID=@Id;");
        cmd.Parameters.AddWithValue("@Id", runId);
        if (await cmd.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("سڕینەوە سەرکەوتوو نەبوو.");
    }

}
