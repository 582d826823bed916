/*
 * Turns one calendar month of payslips into a stored payroll run, then posts it as a single
 * journal entry and can undo that posting. GenerateRunAsync gets settings and payslips from
 * IraqiPayrollService and writes a Draft PayrollRun header with one PayrollRunLine per staff
 * member and one PayrollRunItem per payslip item. PostRunAsync then uses BuildJournalAsync to turn
 * the run into journal lines, hands them to AccountingPostingService, settles staff advances and
 * marks the run Posted. UnpostRunAsync reverses the entry and the advance settlement and returns
 * the run to Draft, and DeleteRunAsync refuses Posted runs. Each public method opens its own
 * connection from the factory; the create, post and unpost paths do all their writes in one
 * transaction and roll back on any exception.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// تشغيل رواتب شهر كامل: توليد قسائم لجميع الموظفين الفعّالين، ثم ترحيل القيد المجمع
/// إلى الحسابات الأستاذية (قيد واحد متوازن لكل تشغيل).
/// كل عملية تغيير تجري داخل معاملة واحدة.
/// </summary>
public sealed class IraqiPayrollRunService
{
    /// <summary>
    /// Each public method opens a fresh connection from this factory, so no connection or
    /// transaction is kept between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Supplies the payroll settings and the computed payslips that GenerateRunAsync stores.
    /// </summary>
    private readonly IraqiPayrollService _payroll;
    /// <summary>
    /// Creates the journal entry on posting and reverses it on unposting, both keyed by
    /// PayrollVoucherType and the run id.
    /// </summary>
    private readonly AccountingPostingService _postingService;

    /// <summary>
    /// Index 0 holds month 1, so MonthName subtracts one after clamping.
    /// </summary>
    private static readonly string[] ArabicMonths =
    {
        "كانون الثاني","شباط","آذار","نيسان","أيار","حزيران",
        "تموز","آب","أيلول","تشرين الأول","تشرين الثاني","كانون الأول"
    };

    public IraqiPayrollRunService(
        MelroliaConnectionFactory db,
        IraqiPayrollService payroll,
        AccountingPostingService postingService)
    {
        _db = db;
        _payroll = payroll;
        _postingService = postingService;
    }

    /// <summary>
    /// Clamps instead of throwing, so 0 gives the first name and 13 gives the last.
    /// GenerateRunAsync validates the month before it calls this.
    /// </summary>
    public static string MonthName(int m) => ArabicMonths[Math.Clamp(m, 1, 12) - 1];

    // ------------------------------------------------ الاستعلام

    public async Task<IReadOnlyList<PayrollRunSummary>> ListRunsAsync(int? year)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // With no year the filter is empty and every run is listed, newest year and month first.
        string where = year.HasValue ? "WHERE pr.RunYear = @y" : "";
        await using var cmd = conn.CreateCommand(@"
            SELECT pr.PayrollRunID, pr.PayrollRunTitle, pr.RunYear, pr.RunMonth, pr.Status,
                   pr.TotalLines, pr.TotalEarnings, pr.TotalDeductions, pr.NetToPay,
                   pr.WorkingDaysPerMonth, pr.EntryID, e.EntryNo, pr.PostedDate, pr.CreatedDate,
                   pr.Remarks
            FROM PayrollRun pr
            LEFT JOIN JournalEntryHead e ON e.EntryID = pr.EntryID
            " + where + " ORDER BY pr.RunYear DESC, pr.RunMonth DESC", null);
        // The parameter is bound only when the WHERE clause refers to it.
        if (year.HasValue) cmd.Parameters.AddWithValue("@y", year.Value);
        var list = new List<PayrollRunSummary>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // The PayrollRunSummary constructor takes month before year, which is the reverse of
            // the SELECT column order. Nullable entry columns are checked with IsDBNull first
            // because runs that were never posted have no EntryID, EntryNo or PostedDate.
            list.Add(new PayrollRunSummary(
                r.Int("PayrollRunID"), r.Text("PayrollRunTitle"),
                r.Int("RunMonth"), r.Int("RunYear"), r.Int("TotalLines"), r.Text("Status"),
                r.Decimal("TotalEarnings"), r.Decimal("TotalDeductions"), r.Decimal("NetToPay"),
                r.Int("WorkingDaysPerMonth"),
                r.IsDBNull(r.GetOrdinal("EntryID")) ? null : r.Int("EntryID"),
                r.IsDBNull(r.GetOrdinal("EntryNo")) ? null : r.Text("EntryNo"),
                r.IsDBNull(r.GetOrdinal("PostedDate")) ? null : r.DateVal("PostedDate"),
                r.DateVal("CreatedDate")));
        }
        return list;
    }

    /// <summary>
    /// Public entry point for reading a run outside any transaction; it delegates to the private
    /// overload with a null transaction.
    /// </summary>
    public async Task<PayrollRunFull> GetRunAsync(int runId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return await GetRunAsync(conn, null, runId);
    }

    /// <summary>
    /// Builds the full run in three reads on one connection: the header, then every item grouped by
    /// line id, then the staff lines that get those items attached. The transaction is passed so
    /// GenerateRunAsync can read back rows it has not yet committed. An unknown id throws.
    /// </summary>
    private static async Task<PayrollRunFull> GetRunAsync(DbConnection conn, DbTransaction? tx, int runId)
    {
        await using var headCmd = conn.CreateCommand(@"
            SELECT pr.PayrollRunID, pr.PayrollRunTitle, pr.RunYear, pr.RunMonth, pr.Status,
                   pr.TotalLines, pr.TotalEarnings, pr.TotalDeductions, pr.NetToPay,
                   pr.WorkingDaysPerMonth, pr.EntryID, e.EntryNo, pr.PostedDate, pr.CreatedDate,
                   pr.Remarks
            FROM PayrollRun pr
            LEFT JOIN JournalEntryHead e ON e.EntryID = pr.EntryID
            WHERE pr.PayrollRunID = @id", tx);
        headCmd.Parameters.AddWithValue("@id", runId);
        var warnings = new List<string>();
        PayrollRunSummary head;
        await using (var r = await headCmd.ExecuteReaderAsync())
        {
            // A missing run throws here, before the item and line queries run.
            if (!await r.ReadAsync()) throw new InvalidOperationException("التشغيل غير موجود.");
            head = new PayrollRunSummary(
                r.Int("PayrollRunID"), r.Text("PayrollRunTitle"),
                r.Int("RunMonth"), r.Int("RunYear"), r.Int("TotalLines"), r.Text("Status"),
                r.Decimal("TotalEarnings"), r.Decimal("TotalDeductions"), r.Decimal("NetToPay"),
                r.Int("WorkingDaysPerMonth"),
                r.IsDBNull(r.GetOrdinal("EntryID")) ? null : r.Int("EntryID"),
                r.IsDBNull(r.GetOrdinal("EntryNo")) ? null : r.Text("EntryNo"),
                r.IsDBNull(r.GetOrdinal("PostedDate")) ? null : r.DateVal("PostedDate"),
                r.DateVal("CreatedDate"));
            // Remarks holds newline-joined warnings written by GenerateRunAsync. Splitting on '\n'
            // with trimming and empty-entry removal turns them back into a list, so "a\n\nb" gives
            // two warnings.
            if (!r.IsDBNull(r.GetOrdinal("Remarks")))
            {
                string remarks = r.Text("Remarks");
                if (!string.IsNullOrWhiteSpace(remarks))
                    warnings.AddRange(remarks.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
        }

        // Items come back ordered by line, then SortOrder, then insertion id, so each line's list
        // keeps the payslip's display order.
        await using var cmd = conn.CreateCommand(@"
            SELECT ri.PayrollRunLineID, ri.Kind, ri.RuleKey, ri.ItemName, ri.Amount,
                   ri.AccountID, a.AccountName, a.AccountCode
            FROM PayrollRunItem ri
            JOIN PayrollRunLine l ON l.PayrollRunLineID = ri.PayrollRunLineID
            LEFT JOIN AccountHead a ON a.AccountID = ri.AccountID
            WHERE l.PayrollRunID = @id
            ORDER BY ri.PayrollRunLineID, ri.SortOrder, ri.PayrollRunItemID", tx);
        cmd.Parameters.AddWithValue("@id", runId);
        // Items are collected before the lines because a reader must be closed before the next
        // command runs on the same connection.
        var byLine = new Dictionary<int, List<SavedPayslipItem>>();
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                int lineId = r.Int("PayrollRunLineID");
                // The first item seen for a line creates that line's list; later items append to
                // it.
                if (!byLine.TryGetValue(lineId, out var items))
                    byLine[lineId] = items = new List<SavedPayslipItem>();
                items.Add(new SavedPayslipItem(
                    r.Text("Kind"), r.Text("RuleKey"), r.Text("ItemName"),
                    r.Decimal("Amount"),
                    r.IsDBNull(r.GetOrdinal("AccountID")) ? null : r.Int("AccountID"),
                    r.IsDBNull(r.GetOrdinal("AccountName")) ? null : r.Text("AccountName"),
                    r.IsDBNull(r.GetOrdinal("AccountCode")) ? null : r.Text("AccountCode")));
            }

        var lines = new List<SavedPayslip>();
        // CONCAT_WS skips NULL name parts in MySQL, so a missing grandfather name leaves no double
        // space. Lines are sorted by that joined name.
        await using var linesCmd = conn.CreateCommand(@"
            SELECT l.PayrollRunLineID, l.StaffID, s.StaffCode,
                   CONCAT_WS(' ', s.ArabicFirstName, s.ArabicFatherName,
                             s.ArabicGrandfatherName, s.ArabicSurname) AS StaffName,
                   s.JobTitle, s.SalaryDegree, s.SalaryStage, s.Qualification,
                   l.WorkingDays, l.AttendedDays, l.AbsentDays, l.HalfDays,
                   l.NominalSalary, l.TotalEarnings, l.TotalDeductions, l.NetSalary
            FROM PayrollRunLine l
            JOIN Staff s ON s.StaffID = l.StaffID
            WHERE l.PayrollRunID = @id ORDER BY StaffName", tx);
        linesCmd.Parameters.AddWithValue("@id", runId);
        await using (var r = await linesCmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                int lineId = r.Int("PayrollRunLineID");
                // A line with no saved items gets an empty list rather than null.
                lines.Add(new SavedPayslip(
                    lineId, r.Int("StaffID"), r.Text("StaffCode"), r.Text("StaffName"),
                    r.IsDBNull(r.GetOrdinal("JobTitle")) ? null : r.Text("JobTitle"),
                    r.IsDBNull(r.GetOrdinal("SalaryDegree")) ? null : r.Int("SalaryDegree"),
                    r.IsDBNull(r.GetOrdinal("SalaryStage")) ? null : r.Int("SalaryStage"),
                    r.IsDBNull(r.GetOrdinal("Qualification")) ? null : r.Text("Qualification"),
                    r.Int("WorkingDays"), r.Int("AttendedDays"), r.Int("AbsentDays"), r.Int("HalfDays"),
                    r.Decimal("NominalSalary"), r.Decimal("TotalEarnings"),
                    r.Decimal("TotalDeductions"), r.Decimal("NetSalary"),
                    byLine.GetValueOrDefault(lineId, new List<SavedPayslipItem>())));
            }

        return new PayrollRunFull(head, lines, warnings);
    }

    // ------------------------------------------------ توليد تشغيل الشهر

    public async Task<PayrollRunFull> GenerateRunAsync(int year, int month,
        int? academicYearId, int userId, bool replaceExisting = false)
    {
        // Rejects a month outside 1–12 and a year outside 2000–2100 before any database work. The
        // method then builds, stores and re-reads a Draft run; replaceExisting is passed on to
        // PayrollMonthRule.EnsureMonthFreeAsync.
        if (month is < 1 or > 12) throw new InvalidOperationException("شهر غير صالح.");
        if (year is < 2000 or > 2100) throw new InvalidOperationException("سنة غير صالحة.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // An explicit academic year wins; otherwise the current one comes from general_prefs,
        // which throws if it is not set.
        int ayId = academicYearId ?? await ResolveAcademicYearAsync(conn, null);
        // Settings are read before the transaction starts, on the same connection.
        var settings = await _payroll.GetSettingsAsync(conn, null);
        // The Arabic month name and year form the run title, which later also becomes the journal
        // narrative.
        string title = $"رواتب شهر {MonthName(month)} {year}";

        // Everything from the month check to the final re-read shares this transaction, so a
        // failure on any staff line leaves no partial run.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Runs inside the transaction, so its checks and the inserts below commit or roll back
            // together.
            await PayrollMonthRule.EnsureMonthFreeAsync(conn, tx, year, month, title, replaceExisting);
            var warnings = new List<string>();
            // The same warnings list is passed to the payslip builder and is later extended with
            // missing-account messages; all of it ends up in Remarks.
            var slips = await _payroll.BuildPayslipsAsync(conn, tx, year, month, settings, warnings);
            // An empty payslip set throws, and the catch block rolls back so no empty header is
            // left.
            if (slips.Count == 0)
                throw new InvalidOperationException("لا يوجد موظفون فعّالون لتشغيل الرواتب.");
            // Maps rule keys to account ids case-insensitively; keys without an account are absent
            // from the map.
            var ruleAcc = await LoadRuleAccountsAsync(conn, tx);

            int runId;
            // Running totals for the header, added up per payslip while the lines are inserted.
            decimal sumE = 0, sumD = 0, sumN = 0;
            // The header starts as Draft with zero totals. LAST_INSERT_ID in the same batch
            // returns its new id for the child rows.
            await using (var cmd = conn.CreateCommand(@"
                INSERT INTO PayrollRun (AcademicYearID, PayrollRunTitle, RunYear, RunMonth, Status,
                    WorkingDaysPerMonth, ExpenseAccountID, Remarks, CreatedBy, CreatedDate)
                VALUES (@ay, @p, @y, @m, 'Draft', @wd, @exp, @n, @u, UTC_TIMESTAMP());
                SELECT LAST_INSERT_ID();", tx))
            {
                cmd.Parameters.AddWithValue("@ay", ayId);
                cmd.Parameters.AddWithValue("@p", title);
                cmd.Parameters.AddWithValue("@m", month);
                cmd.Parameters.AddWithValue("@y", year);
                cmd.Parameters.AddWithValue("@wd", settings.WorkingDaysPerMonth);
                // The SALARY_EXPENSE account is stored on the header if one is configured;
                // otherwise the column is NULL.
                cmd.Parameters.AddWithValue("@exp", ruleAcc.TryGetValue(SalaryExpenseRuleKey, out int expAcc) ? expAcc : DBNull.Value);
                // This first Remarks value holds only the payslip-building warnings; the UPDATE
                // below replaces it with the full, de-duplicated list.
                cmd.Parameters.AddWithValue("@n", warnings.Count > 0 ? string.Join('\n', warnings) : DBNull.Value);
                cmd.Parameters.AddWithValue("@u", userId);
                // runId links every line inserted below to this header.
                runId = Convert.ToInt32(await cmd.ExecuteScalarAsync());

                foreach (var slip in slips)
                {
                    // Adds up only Deduction items with the ABSENCE key, so items of 10,000 and
                    // 5,000 give an AbsenceDeduction of 15,000. LATE is handled the same way
                    // below.
                    decimal absenceDeduction = slip.Slip.Items
                        .Where(i => i.Kind == DeductionKind && i.RuleKey == AbsenceRuleKey).Sum(i => i.Amount);
                    decimal lateDeduction = slip.Slip.Items
                        .Where(i => i.Kind == DeductionKind && i.RuleKey == LateRuleKey).Sum(i => i.Amount);

                    await using var lineCmd = conn.CreateCommand(@"
                        INSERT INTO PayrollRunLine (PayrollRunID, StaffID, AccountID,
                            WorkingDays, AttendedDays, AbsentDays, HalfDays,
                            NominalSalary, AllowancesTotal, TotalEarnings,
                            AbsenceDeduction, LateMinutes, LateDeduction,
                            TotalDeductions, NetSalary)
                        VALUES (@rid, @sid, @acc,
                                @wd, @att, @abs, @half,
                                @nom, @allow, @te,
                                @absDed, @late, @lateDed,
                                @td, @net);
                        SELECT LAST_INSERT_ID();", tx);
                    lineCmd.Parameters.AddWithValue("@rid", runId);
                    lineCmd.Parameters.AddWithValue("@sid", slip.Slip.StaffId);
                    lineCmd.Parameters.AddWithValue("@acc", (object?)slip.AccountId ?? DBNull.Value);
                    lineCmd.Parameters.AddWithValue("@wd", slip.WorkingDays);
                    lineCmd.Parameters.AddWithValue("@att", slip.AttendedDays);
                    // Unpaid leave is stored as absence, so 2 absent days plus 1 unpaid leave day
                    // saves AbsentDays = 3.
                    lineCmd.Parameters.AddWithValue("@abs", slip.AbsentDays + slip.UnpaidLeaveDays);
                    lineCmd.Parameters.AddWithValue("@half", slip.HalfDays);
                    lineCmd.Parameters.AddWithValue("@nom", slip.Slip.NominalSalary);
                    // Allowances are whatever earnings exceed the nominal salary: 750,000 earned
                    // on a 600,000 nominal gives 150,000.
                    lineCmd.Parameters.AddWithValue("@allow", slip.Slip.TotalEarnings - slip.Slip.NominalSalary);
                    lineCmd.Parameters.AddWithValue("@te", slip.Slip.TotalEarnings);
                    lineCmd.Parameters.AddWithValue("@absDed", absenceDeduction);
                    lineCmd.Parameters.AddWithValue("@late", slip.LateMinutes);
                    lineCmd.Parameters.AddWithValue("@lateDed", lateDeduction);
                    lineCmd.Parameters.AddWithValue("@td", slip.Slip.TotalDeductions);
                    lineCmd.Parameters.AddWithValue("@net", slip.Slip.NetSalary);
                    // The new line id becomes the parent of this payslip's items.
                    int lineId = Convert.ToInt32(await lineCmd.ExecuteScalarAsync());

                    // بنود الراتب التفصيلية
                    foreach (var item in slip.Slip.Items)
                    {
                        // Each payslip item is stored with its kind, rule key, amount and sort
                        // order so it can later be grouped by account for the journal.
                        await using var itemCmd = conn.CreateCommand(@"
                            INSERT INTO PayrollRunItem (PayrollRunLineID, Kind, RuleKey, ItemName,
                                Amount, AccountID, SortOrder)
                            VALUES (@lid, @k, @key, @n, @amt, @acc, @sid)", tx);
                        itemCmd.Parameters.AddWithValue("@lid", lineId);
                        itemCmd.Parameters.AddWithValue("@k", item.Kind);
                        itemCmd.Parameters.AddWithValue("@key", item.RuleKey);
                        itemCmd.Parameters.AddWithValue("@n", item.Name);
                        itemCmd.Parameters.AddWithValue("@amt", item.Amount);
                        // An item whose rule key has no configured account is stored with a NULL
                        // AccountID. BuildJournalAsync refuses to post while any such item has a
                        // non-zero amount.
                        itemCmd.Parameters.AddWithValue("@acc", ruleAcc.TryGetValue(item.RuleKey, out int iacc) ? iacc : DBNull.Value);
                        itemCmd.Parameters.AddWithValue("@sid", item.SortOrder);
                        await itemCmd.ExecuteNonQueryAsync();
                        // One warning is added per unmapped item for every staff member; the
                        // Distinct below collapses the repeats.
                        if (!ruleAcc.ContainsKey(item.RuleKey))
                            warnings.Add($"لم يُضبط حساب للبند «{item.Name}» ({item.RuleKey}).");
                    }

                    // Header totals are the sums of the payslip totals, not of the stored items.
                    sumE += slip.Slip.TotalEarnings;
                    sumD += slip.Slip.TotalDeductions;
                    sumN += slip.Slip.NetSalary;
                }
            }
            // TotalLines is counted from the rows just inserted. The other totals come from the
            // in-memory sums, and Remarks is rewritten with every warning.
            await using (var cmd = conn.CreateCommand(@"
                UPDATE PayrollRun SET TotalLines = (SELECT COUNT(*) FROM PayrollRunLine WHERE PayrollRunID = @id),
                    TotalEarnings = @e, TotalDeductions = @d, NetToPay = @n,
                    Remarks = @remarks WHERE PayrollRunID = @id", tx))
            {
                cmd.Parameters.AddWithValue("@e", sumE);
                cmd.Parameters.AddWithValue("@d", sumD);
                cmd.Parameters.AddWithValue("@n", sumN);
                // Distinct keeps a missing-account warning repeated for 50 staff as a single line.
                cmd.Parameters.AddWithValue("@remarks", warnings.Count > 0 ? string.Join('\n', warnings.Distinct()) : DBNull.Value);
                cmd.Parameters.AddWithValue("@id", runId);
                await cmd.ExecuteNonQueryAsync();
            }

            // Re-reading inside the transaction returns exactly what is about to be committed,
            // including the rewritten warnings.
            var run = (await GetRunAsync(conn, tx, runId))!;
            await tx.CommitAsync();
            return run;
        }
        catch
        {
            // Any failure, including the validation throws above, undoes the header, lines and
            // items before the exception is rethrown.
            await tx.RollbackAsync();
            throw;
        }
    }

    // ------------------------------------------------ دليل الترحيل

    /// <summary>المعاينة تقرأ القيد المرحّل المحفوظ إن وُجد، وإلا تبنيه للعرض دون حفظ.</summary>
    public async Task<IReadOnlyList<PayrollJournalPreviewLine>> PreviewJournalAsync(int runId)
    {
        // Shows posted lines when the run has an EntryID; otherwise it builds the journal without
        // saving it, which can raise the same errors posting would.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // A NULL EntryID leaves postedHead empty and sends the method down the build path.
        int? postedHead = null;
        await using (var cmd = conn.CreateCommand("SELECT EntryID FROM PayrollRun WHERE PayrollRunID = @id", null))
        {
            cmd.Parameters.AddWithValue("@id", runId);
            var o = await cmd.ExecuteScalarAsync();
            if (o != null && o is not DBNull) postedHead = Convert.ToInt32(o);
        }

        if (postedHead.HasValue)
        {
            int head = postedHead.Value;
            // Lines are read from the saved entry in insertion order, so the preview matches what
            // was actually posted.
            var posted = new List<(int Acc, decimal Debit, decimal Credit, string? Notes)>();
            await using (var cmd = conn.CreateCommand(@"
                SELECT AccountID, DebitBC, CreditBC, Notes FROM JournalEntryLine
                WHERE EntryID = @id ORDER BY JournalEntryLineID", null))
            {
                cmd.Parameters.AddWithValue("@id", head);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    posted.Add((r.Int("AccountID"), Convert.ToDecimal(r["DebitBC"]),
                                Convert.ToDecimal(r["CreditBC"]), r.Text("Notes")));
            }
            // Account names are fetched in one query. An id not found in AccountHead yields the
            // default tuple, whose null name and code become empty strings.
            var pNames = await LoadAccountNamesAsync(conn, null, posted.Select(x => x.Acc).Distinct().ToList());
            return posted.Select(x => new PayrollJournalPreviewLine(x.Acc,
                pNames.GetValueOrDefault(x.Acc).Name ?? "",
                pNames.GetValueOrDefault(x.Acc).Code ?? "",
                x.Debit, x.Credit, x.Notes)).ToList();
        }

        // Passing no transaction means this read-only build takes no row locks.
        var (lines, _) = await BuildJournalAsync(conn, null, runId);
        var accIds = lines.Select(l => l.AccountID).Distinct().ToList();
        var names = await LoadAccountNamesAsync(conn, null, accIds);
        return lines.Select(l => new PayrollJournalPreviewLine(l.AccountID,
            names.GetValueOrDefault(l.AccountID).Name ?? "",
            names.GetValueOrDefault(l.AccountID).Code ?? "",
            l.DebitBC, l.CreditBC, l.Notes ?? "")).ToList();
    }

    /// <summary>
    /// Checks, then builds, the run's journal lines in four steps: no non-zero item may lack an
    /// account, a run with lines must have items, items are netted per account, and each staff net
    /// salary is credited to that employee's own account. It returns the lines together with the
    /// run title.
    /// </summary>
    private static async Task<(List<JournalLinePosting> Lines, string Title)> BuildJournalAsync(
        DbConnection conn, DbTransaction? tx, int runId)
    {
        // The stored NetToPay is read here so it can be compared with the sum of staff net
        // salaries at the end.
        await using var headCmd = conn.CreateCommand(
            "SELECT PayrollRunTitle, NetToPay FROM PayrollRun WHERE PayrollRunID = @id", tx);
        headCmd.Parameters.AddWithValue("@id", runId);
        string title;
        decimal netToPay;
        await using (var r = await headCmd.ExecuteReaderAsync())
        {
            if (!await r.ReadAsync()) throw new InvalidOperationException("التشغيل غير موجود.");
            title = r.Text("PayrollRunTitle");
            netToPay = r.Decimal("NetToPay");
        }

        // 1) بنود بلا حساب مضبوط تمنع الترحيل
        await using var missingCmd = conn.CreateCommand(@"
            SELECT DISTINCT ri.ItemName, ri.RuleKey
            FROM PayrollRunItem ri
            JOIN PayrollRunLine l ON l.PayrollRunLineID = ri.PayrollRunLineID
            WHERE l.PayrollRunID = @id AND ri.AccountID IS NULL AND ri.Amount <> 0", tx);
        // Only items with a non-zero amount and no account block posting; zero-amount unmapped
        // items are ignored.
        missingCmd.Parameters.AddWithValue("@id", runId);
        var missingItems = new List<string>();
        await using (var r = await missingCmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                missingItems.Add(r.Text("ItemName") + " (" + r.Text("RuleKey") + ")");
        // The error lists every distinct item name and rule key still needing an account.
        if (missingItems.Count > 0)
            throw new InvalidOperationException(
                "لم يُضبط حساب لبنود الرواتب: " + string.Join("، ", missingItems) + ". اضبط حسابات البنود ثم أعد المحاولة.");

        // 2) مسير فيه موظفون بلا أي بنود محفوظة
        await using var countCmd = conn.CreateCommand(@"
            SELECT (SELECT COUNT(*) FROM PayrollRunLine WHERE PayrollRunID = @id),
                   (SELECT COUNT(*) FROM PayrollRunItem ri
                      JOIN PayrollRunLine l ON l.PayrollRunLineID = ri.PayrollRunLineID
                     WHERE l.PayrollRunID = @id)", tx);
        // Throws only when lines exist but no items do. A run with no lines passes this check and
        // ends with no journal lines, which PostRunAsync rejects.
        countCmd.Parameters.AddWithValue("@id", runId);
        await using (var r = await countCmd.ExecuteReaderAsync())
            if (await r.ReadAsync() && Convert.ToInt32(r.GetValue(0)) > 0 && Convert.ToInt32(r.GetValue(1)) == 0)
                throw new InvalidOperationException("المسير بلا بنود رواتب محفوظة — أعد توليده.");

        // 3) الاستحقاقات (مدين) والاستقطاعات (دائن) مجمّعة حسب الحساب
        await using var itemsCmd = conn.CreateCommand(@"
            SELECT ri.AccountID,
                   SUM(CASE WHEN ri.Kind = 'Deduction' THEN 0 ELSE ri.Amount END) AS DebitAmount,
                   SUM(CASE WHEN ri.Kind = 'Deduction' THEN ri.Amount ELSE 0 END) AS CreditAmount
            FROM PayrollRunItem ri
            JOIN PayrollRunLine l ON l.PayrollRunLineID = ri.PayrollRunLineID
            WHERE l.PayrollRunID = @id AND ri.AccountID IS NOT NULL
            GROUP BY ri.AccountID
            ORDER BY ri.AccountID", tx);
        // Any Kind other than 'Deduction' counts as a debit. Items are summed per account, and
        // items without an account are left out, which is safe after step 1.
        itemsCmd.Parameters.AddWithValue("@id", runId);
        var lines = new List<JournalLinePosting>();
        await using (var r = await itemsCmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                int accId = r.Int("AccountID");
                // Debits and credits on the same account are netted and rounded to 4 places:
                // 1,000,000 earnings against 200,000 deductions gives a debit of 800,000, and a
                // deduction-only account of 50,000 gives a credit of 50,000.
                decimal amt = Math.Round(r.Decimal("DebitAmount") - r.Decimal("CreditAmount"), 4);
                // An account whose debits and credits cancel out produces no line.
                if (amt == 0) continue;
                lines.Add(new JournalLinePosting { AccountID = accId, DebitBC = amt > 0 ? amt : 0, CreditBC = amt < 0 ? -amt : 0, Notes = title });
            }

        // 4) صافي راتب كل موظف دائن على حسابه
        await using var netCmd = conn.CreateCommand(@"
            SELECT l.AccountID, l.NetSalary, s.StaffCode,
                   CONCAT_WS(' ', s.ArabicFirstName, s.ArabicFatherName,
                             s.ArabicGrandfatherName, s.ArabicSurname) AS StaffName
            FROM PayrollRunLine l
            JOIN Staff s ON s.StaffID = l.StaffID
            WHERE l.PayrollRunID = @id
            ORDER BY StaffName", tx);
        // Each staff line supplies the account that receives that person's net salary; the query
        // is ordered by name so the net lines appear alphabetically.
        netCmd.Parameters.AddWithValue("@id", runId);
        var staffWithoutAccount = new List<string>();
        var netLines = new List<JournalLinePosting>();
        decimal netTotal = 0;
        await using (var r = await netCmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                // A zero net is skipped before the account check, so a staff member with nothing
                // to pay does not block posting even without an account.
                decimal net = Math.Round(r.Decimal("NetSalary"), 4);
                if (net == 0) continue;
                // Staff without an account are collected so that all of them can be reported in
                // one error rather than failing on the first.
                if (r.IsDBNull(r.GetOrdinal("AccountID")))
                {
                    staffWithoutAccount.Add(r.Text("StaffName") + " (" + r.Text("StaffCode") + ")");
                }
                else
                {
                    netTotal += net;
                    // A positive net is credited to the staff account; a negative net becomes a
                    // debit of the same size.
                    netLines.Add(new JournalLinePosting { AccountID = r.Int("AccountID"), DebitBC = net < 0 ? -net : 0, CreditBC = net > 0 ? net : 0, Notes = "صافي راتب: " + r.Text("StaffName") + " — " + title });
                }
            }

        // The message names at most the first 8 staff without an account.
        if (staffWithoutAccount.Count > 0)
            throw new InvalidOperationException(
                "موظفون بلا حساب ذمم للرواتب: " + string.Join("، ", staffWithoutAccount.Take(8)) + ".");

        // Allows a difference of up to 0.01 between the stored NetToPay and the sum of net lines.
        // A larger gap means lines changed after totals were written, and posting stops.
        if (Math.Abs(netTotal - Math.Round(netToPay, 4)) > 0.01m)
            throw new InvalidOperationException(
                $"صافي المسير المحفوظ {netToPay:N2} لا يطابق مجموع صافي الموظفين {netTotal:N2}." + " أعد توليد المسير قبل الترحيل.");

        // Net lines come after the per-account lines, so the entry lists accounts by id first and
        // then staff by name.
        lines.AddRange(netLines);
        return (lines, title);
    }

    /// <summary>
    /// تسوية سلف الموظفين — كل قسط مجدول لتشغيل الشهر يُخصم من الرصيد المتبقي في الترحيل.
    /// يُستدعى داخل معاملة الترحيل قبل تغيير الحالة إلى Posted.
    /// </summary>
    private static async Task ApplyAdvanceInstallmentsAsync(DbConnection conn, DbTransaction tx, int runId, int userId)
    {
        // Selects every ADVANCE-keyed item in the run, whatever its Kind, one row per item, with
        // the staff member it belongs to.
        await using var cmd = conn.CreateCommand(@"
            SELECT l.StaffID, ri.Amount
            FROM PayrollRunItem ri
            JOIN PayrollRunLine l ON l.PayrollRunLineID = ri.PayrollRunLineID
            WHERE l.PayrollRunID = @id AND ri.RuleKey = @rk", tx);
        cmd.Parameters.AddWithValue("@id", runId);
        cmd.Parameters.AddWithValue("@rk", AdvanceRuleKey);
        // نقرأ كل الصفوف أولاً ثم ننفّذ التسوية — تجنّب خطأ 'There is already an open DataReader'.
        var perStaff = new List<(int StaffID, decimal Amount)>();
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                perStaff.Add((r.Int("StaffID"), r.Decimal("Amount")));

        // Each installment is handled separately, so two ADVANCE items for one person settle twice
        // in a row.
        foreach (var (staffId, amount) in perStaff)
        {
            decimal remaining = amount;
            await using var advCmd = conn.CreateCommand(@"
                SELECT AdvanceID, RemainingAmount
                FROM StaffAdvance
                WHERE StaffID = @sid AND RemainingAmount > 0
                ORDER BY GivenDate", tx);
            advCmd.Parameters.AddWithValue("@sid", staffId);
            var advances = new List<(int AdvId, decimal Remaining)>();
            await using (var r = await advCmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                    advances.Add((r.Int("AdvanceID"), r.Decimal("RemainingAmount")));

            foreach (var (advId, advRemaining) in advances)
            {
                // Stops once the installment is used up. Any amount left after all balances reach
                // zero is dropped without error.
                if (remaining <= 0) break;
                // An installment of 150,000 against balances of 100,000 (older) and 80,000 settles
                // the first in full and leaves 30,000 on the second.
                decimal toApply = Math.Min(advRemaining, remaining);
                remaining -= toApply;
                // Status is assigned before RemainingAmount so its CASE still sees the old
                // balance. MySQL evaluates single-table SET assignments left to right, so swapping
                // them would test the already reduced value.
                await using var upd = conn.CreateCommand(@"
                    UPDATE StaffAdvance
                    SET Status = CASE WHEN RemainingAmount - @p = 0 THEN 'Settled' ELSE 'Partial' END,
                        RemainingAmount = RemainingAmount - @p,
                        UpdatedBy = @u, UpdatedDate = UTC_TIMESTAMP()
                    WHERE AdvanceID = @id", tx);
                upd.Parameters.AddWithValue("@p", toApply);
                upd.Parameters.AddWithValue("@u", userId);
                upd.Parameters.AddWithValue("@id", advId);
                await upd.ExecuteNonQueryAsync();
            }
        }
    }

    // ------------------------------------------------ الترحيل والإلغاء والحذف

    public async Task<int> PostRunAsync(int runId, int userId)
    {
        // Posts a Draft run inside one transaction: it locks the row, builds and checks the
        // journal, creates the entry dated at the month end, settles advances and marks the run
        // Posted. It returns the new entry id.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            string status;
            int month, year;
            // FOR UPDATE holds the run row until commit, so a second concurrent post waits and
            // then sees Posted.
            await using (var lockCmd = conn.CreateCommand(
                "SELECT Status, RunMonth, RunYear FROM PayrollRun WHERE PayrollRunID = @id FOR UPDATE", tx))
            {
                lockCmd.Parameters.AddWithValue("@id", runId);
                await using var lr = await lockCmd.ExecuteReaderAsync();
                if (!await lr.ReadAsync()) throw new InvalidOperationException("التشغيل غير موجود.");
                status = lr.Text("Status"); month = lr.Int("RunMonth"); year = lr.Int("RunYear");
            }
            // Only Draft runs can be posted; a run already Posted gets its own message.
            if (status == PayrollRunStatus.Posted) throw new InvalidOperationException("مسير الرواتب مرحّل بالفعل.");
            if (status != PayrollRunStatus.Draft)
                throw new InvalidOperationException($"لا يمكن ترحيل مسير بحالة «{status}».");

            // Built inside the transaction, so the checks see the same locked data that gets
            // posted.
            var (journalLines, title) = await BuildJournalAsync(conn, tx, runId);
            // An empty journal, for example a run with no lines, is refused instead of creating an
            // empty entry.
            if (journalLines.Count == 0)
                throw new InvalidOperationException("لا سطور قيد ترحيل.");

            // التاريخ: اليوم الأخير من شهر التشغيل لا تاريخ اليوم
            var entryDate = new DateTime(year, month, 1).AddMonths(1).AddDays(-1);
            // The entry is dated on the last day of the run month (month 2 of a leap year gives
            // day 29), and that date must fall inside a fiscal year or posting stops.
            var fiscal = await VoucherValidationService.GetFiscalYearForDateAsync(conn, entryDate, tx)
                ?? throw new InvalidOperationException(
                    $"تاريخ الشهر {entryDate:yyyy-MM-dd} خارج حدود السنة المالية النشطة.");

            // عملة الأساس
            await using (var baseCurr = conn.CreateCommand(
                "SELECT setting_value FROM general_prefs WHERE setting_key='base_currency_id' LIMIT 1", tx))
            {
                // The base-currency setting must exist; without it nothing is posted.
                var bv = await baseCurr.ExecuteScalarAsync();
                if (bv == null || bv is DBNull)
                    throw new InvalidOperationException("عملة الأساس غير مضبوطة.");
                // The base currency is passed as both currency arguments, with an exchange rate of
                // 1m.
                int baseCur = Convert.ToInt32(bv);

                // التاريخ يُشتق من الشهر المُشغَّل سابقاً (entryDate أعلاه)
                int regHeadId = await _postingService.CreateJournalEntryAsync(
                    conn, tx,
                    runId,
                    PayrollVoucherType,
                    PayrollVoucherPrefix,
                    entryDate,
                    baseCur,
                    baseCur,
                    1m,
                    null,
                    title,
                    userId,
                    fiscal.FiscalYearID,
                    journalLines,
                    PayrollRunStatus.Posted);

                // تسوية سلف الموظفين المستحقة لهذا الشهر قبل الترحيل
                await ApplyAdvanceInstallmentsAsync(conn, tx, runId, userId);

                // تحديث حالة التشغيل
                await using var upd = conn.CreateCommand(@"
                    UPDATE PayrollRun SET Status = 'Posted', EntryID = @eid,
                        PostedDate = UTC_TIMESTAMP(), PostedBy = @u
                    WHERE PayrollRunID = @id", tx);
                // The entry id is stored on the run so previews and later reversal can find the
                // posted entry.
                upd.Parameters.AddWithValue("@eid", regHeadId);
                upd.Parameters.AddWithValue("@u", userId);
                upd.Parameters.AddWithValue("@id", runId);
                // Exactly one row must change; anything else throws and the catch rolls back the
                // entry and the advance settlement.
                if (await upd.ExecuteNonQueryAsync() != 1)
                    throw new InvalidOperationException("تعذّر تحديث حالة التشغيل.");

                // The entry, the advance settlement and the status change become visible together
                // only here.
                await tx.CommitAsync();
                return regHeadId;
            }
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    public async Task UnpostRunAsync(int runId, int userId, string? reason)
    {
        // Reverses a Posted run in one transaction: it locks the row, runs the later-run check,
        // reverses the journal entry, restores advance balances and sets the status back to Draft.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            int m, y;
            // FOR UPDATE stops a concurrent post or unpost from changing the run while it is being
            // reversed.
            await using (var chk = conn.CreateCommand(
                "SELECT Status, RunMonth, RunYear FROM PayrollRun WHERE PayrollRunID = @id FOR UPDATE", tx))
            {
                chk.Parameters.AddWithValue("@id", runId);
                await using var r = await chk.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("التشغيل غير موجود.");
                // Only Posted runs can be unposted.
                if (r.Text("Status") != PayrollRunStatus.Posted)
                    throw new InvalidOperationException("مسير الرواتب غير مرحّل.");
                m = r.Int("RunMonth");
                y = r.Int("RunYear");
            }
            // Runs before any reversal, so if it throws nothing has been changed yet.
            await PayrollRunService.EnsureNoLaterPostedRunAsync(conn, tx, runId, m, y);
            // The reversal uses the same month-end date as posting; a null reason is replaced with
            // a fixed Arabic note.
            await _postingService.ReverseJournalEntryAsync(conn, tx,
                sourceDocType: PayrollVoucherType,
                sourceDocId: runId,
                reversalDate: new DateTime(y, m, 1).AddMonths(1).AddDays(-1),
                userId: userId,
                notes: "عكس ترحيل مسير رواتب — " + (reason ?? "بدون سبب مذكور"));
            // عكس تسوية سلف الموظفين عند إلغاء الترحيل
            await RevertAdvanceInstallmentsAsync(conn, tx, runId, userId);
            // Clears PostedBy and PostedDate and returns the run to Draft, after which it can be
            // posted again or deleted.
            await using (var chk = conn.CreateCommand(
                "UPDATE PayrollRun SET Status = 'Draft', PostedBy = NULL, PostedDate = NULL, UpdatedBy = @u WHERE PayrollRunID = @id", tx))
            {
                chk.Parameters.AddWithValue("@u", userId);
                chk.Parameters.AddWithValue("@id", runId);
                await chk.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>عكس دقيق لتسوية سلف الموظفين — نعيد RemainingAmount للسلف بمقدار أقساط التشغيل.</summary>
    private static async Task RevertAdvanceInstallmentsAsync(DbConnection conn, DbTransaction tx, int runId, int userId)
    {
        // جمع (StaffID, Amount) → إعادة الرصيد لكل سلفة ضمن Amount
        await using var cmd = conn.CreateCommand(@"
            SELECT l.StaffID, ri.Amount
            FROM PayrollRunItem ri
            JOIN PayrollRunLine l ON l.PayrollRunLineID = ri.PayrollRunLineID
            WHERE l.PayrollRunID = @id AND ri.RuleKey = @rk", tx);
        // Uses the same ADVANCE-key query as the settlement, so the amounts restored match the
        // installments the run contains.
        cmd.Parameters.AddWithValue("@id", runId);
        cmd.Parameters.AddWithValue("@rk", AdvanceRuleKey);
        // نقرأ كل الصفوف أولاً ثم ننفّذ الإعادة — تجنّب خطأ 'There is already an open DataReader'.
        var perStaff = new List<(int StaffID, decimal Amount)>();
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                perStaff.Add((r.Int("StaffID"), r.Decimal("Amount")));

        foreach (var (staffId, amount) in perStaff)
        {
            // Each installment amount is given back across that staff member's advances until it
            // is used up.
            decimal remaining = amount;
            await using var advCmd = conn.CreateCommand(@"
                SELECT AdvanceID, RemainingAmount, AmountGranted - RemainingAmount AS Paid
                FROM StaffAdvance
                WHERE StaffID = @sid AND AmountGranted > RemainingAmount
                ORDER BY GivenDate DESC", tx);
            advCmd.Parameters.AddWithValue("@sid", staffId);
            var advances = new List<(int AdvId, decimal Paid)>();
            await using (var r = await advCmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                    advances.Add((r.Int("AdvanceID"), r.Decimal("Paid")));

            foreach (var (advId, paid) in advances)
            {
                if (remaining <= 0) break;
                // No advance gets back more than it has repaid: reverting 150,000 against a newest
                // advance with 30,000 paid restores 30,000 there and continues with 120,000.
                decimal toRevert = Math.Min(paid, remaining);
                remaining -= toRevert;
                // Status is computed before RemainingAmount changes, for the same left-to-right
                // reason as in settlement, and becomes 'Given' once the balance is back to the
                // full grant.
                await using var upd = conn.CreateCommand(@"
                    UPDATE StaffAdvance
                    SET Status = CASE WHEN RemainingAmount + @p = AmountGranted THEN 'Given' ELSE 'Partial' END,
                        RemainingAmount = RemainingAmount + @p,
                        UpdatedBy = @u, UpdatedDate = UTC_TIMESTAMP()
                    WHERE AdvanceID = @id", tx);
                upd.Parameters.AddWithValue("@p", toRevert);
                upd.Parameters.AddWithValue("@u", userId);
                upd.Parameters.AddWithValue("@id", advId);
                await upd.ExecuteNonQueryAsync();
            }
        }
    }

    public async Task DeleteRunAsync(int runId)
    {
        // Deletion runs without a transaction; it checks the status and then deletes the header.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var chk = conn.CreateCommand("SELECT Status FROM PayrollRun WHERE PayrollRunID = @id", null);
        chk.Parameters.AddWithValue("@id", runId);
        // No row makes ExecuteScalar return null, which is reported as a missing run.
        string? status = (await chk.ExecuteScalarAsync())?.ToString();
        if (status == null) throw new InvalidOperationException("التشغيل غير موجود.");
        // Only Posted runs are blocked; Draft and any other status can be deleted.
        if (status == PayrollRunStatus.Posted)
            throw new InvalidOperationException("ألغِ ترحيل التشغيل أولاً ثم يمكن حذفه.");

        await using var del = conn.CreateCommand("DELETE FROM PayrollRun WHERE PayrollRunID = @id", null);
        del.Parameters.AddWithValue("@id", runId);
        // Zero affected rows, for example when another request deleted the run in between, is
        // reported as a failure.
        if (await del.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException("لم يُحذف التشغيل.");
    }

    // ------------------------------------------------ مساعدات

    private const string SalaryExpenseRuleKey = "SALARY_EXPENSE";
    /// <summary>
    /// Items with this key are the installments that settlement and its reversal apply to staff
    /// advances.
    /// </summary>
    private const string AdvanceRuleKey = "ADVANCE";
    /// <summary>
    /// Keys used to split absence and lateness amounts into their own PayrollRunLine columns.
    /// </summary>
    private const string AbsenceRuleKey = "ABSENCE";
    private const string LateRuleKey = "LATE";
    /// <summary>
    /// Must match the 'Deduction' literal in BuildJournalAsync's SQL, which decides debit versus
    /// credit.
    /// </summary>
    private const string DeductionKind = "Deduction";
    /// <summary>
    /// Posting and reversal both use this type with the run id to identify the payroll entry.
    /// </summary>
    private const string PayrollVoucherType = "PAYROLL";
    private const string PayrollVoucherPrefix = "PR";

    /// <summary>
    /// Builds the rule-key-to-account map used when saving items. Rows with a NULL account are left
    /// out, the lookup ignores case, and a duplicate key keeps the last row read.
    /// </summary>
    private static async Task<Dictionary<string, int>> LoadRuleAccountsAsync(DbConnection conn, DbTransaction? tx)
    {
        await using var cmd = tx == null ? conn.CreateCommand(
            "SELECT RuleKey, AccountID FROM PayrollAccountRule WHERE AccountID IS NOT NULL", null)
            : conn.CreateCommand("SELECT RuleKey, AccountID FROM PayrollAccountRule WHERE AccountID IS NOT NULL", tx);
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) map[r.Text("RuleKey")] = r.Int("AccountID");
        return map;
    }

    /// <summary>
    /// Returns null both when the rule key has no row and when its account is NULL.
    /// </summary>
    private static async Task<int?> GetRuleAccountAsync(DbConnection conn, DbTransaction? tx, string ruleKey)
    {
        await using var cmd = tx == null ? conn.CreateCommand(
            "SELECT AccountID FROM PayrollAccountRule WHERE RuleKey = @k", null)
            : conn.CreateCommand("SELECT AccountID FROM PayrollAccountRule WHERE RuleKey = @k", tx);
        cmd.Parameters.AddWithValue("@k", ruleKey);
        object? o = await cmd.ExecuteScalarAsync();
        return o is null or DBNull ? null : Convert.ToInt32(o);
    }

    /// <summary>
    /// Returns an empty map at once for an empty id list, so no empty IN () clause is sent. The
    /// integer ids are written directly into the SQL.
    /// </summary>
    private static async Task<Dictionary<int, (string Name, string Code)>> LoadAccountNamesAsync(
        DbConnection conn, DbTransaction? tx, IReadOnlyCollection<int> ids)
    {
        var map = new Dictionary<int, (string, string)>();
        if (ids.Count == 0) return map;
        string sql = "SELECT AccountID, AccountName, AccountCode FROM AccountHead WHERE AccountID IN ("
                     + string.Join(',', ids.Select(i => i.ToString())) + ")";
        await using var cmd = tx == null ? conn.CreateCommand(sql, null) : conn.CreateCommand(sql, tx);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) map[r.Int("AccountID")] = (r.Text("AccountName"), r.Text("AccountCode"));
        return map;
    }

    /// <summary>
    /// Reads the current academic year id from general_prefs and throws if the setting is missing
    /// or NULL.
    /// </summary>
    private static async Task<int> ResolveAcademicYearAsync(DbConnection conn, DbTransaction? tx)
    {
        await using var cmd = tx == null ? conn.CreateCommand(
            "SELECT setting_value FROM general_prefs WHERE setting_key='current_academic_year_id' LIMIT 1", null)
            : conn.CreateCommand(
            "SELECT setting_value FROM general_prefs WHERE setting_key='current_academic_year_id' LIMIT 1", tx);
        object? o = await cmd.ExecuteScalarAsync();
        if (o == null || o is DBNull)
            throw new InvalidOperationException("لم تُحدَّد السنة الدراسية الحالية.");
        return Convert.ToInt32(o);
    }
}
