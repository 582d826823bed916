/*
 * Runs the cash-drawer side of point-of-sale shifts: opening a shift for a user on a cash box
 * account, building and posting the end-of-shift count, and reading shifts back for forms, reports
 * and lists. Opening and closing each run in one database transaction. Each first locks the
 * relevant pos_shifts rows. It then compares the counted amount with the ledger balance from
 * PosLedger. When the gap exceeds Epsilon, it posts a journal entry whose other side is the
 * account resolved from the POS_CASH_OVER_SHORT rule. The close path also takes expected amounts
 * for non-cash payment methods from the shift's totaled bills, stores one pos_shift_counts row per
 * line and marks the shift closed. Static helpers share SQL through SqlText and ShiftSelect and
 * map rows through MapShift, so every read returns the same PosShiftDto shape.
 */
using System.Data.Common;
using System.Globalization;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models.Pos;

namespace TeldaLio.Web.Services;

/// <summary>
/// این سرویس حسابداری صندوق هر کاربر را می‌سازد: باز کردن شیفت (شمارش موجودی اول)،
/// شمارش مجزای پایان شیفت با محاسبۀ مبلغ منتظره از دفتر، و ثبت سند اصلاحیه برای اختلاف.
/// </summary>
public sealed class PosShiftService
{
    /// <summary>
    /// Document type for a difference found when a shift is opened; OpenAsync passes it to
    /// PostCashDifferenceAsync.
    /// </summary>
    private const string DocTypeOpenDiff = "POS_SHIFT_OPEN_DIFF";
    /// <summary>
    /// Document type for the single entry that CloseAsync posts for all end-of-shift differences
    /// together.
    /// </summary>
    private const string DocTypeCloseDiff = "POS_SHIFT_CLOSE_DIFF";
    /// <summary>
    /// Rule key looked up in pos_account_rules for the over/short account on the other side of
    /// every difference line; if the rule has no row, ResolveRuleAccountAsync throws and the whole
    /// open or close rolls back.
    /// </summary>
    private const string CashOverShortRule = "POS_CASH_OVER_SHORT";
    /// <summary>آستانه برای اختلاف ثبت‌نکردن به‌خاطر گرد شدن ریال/تومان.</summary>
    private const decimal Epsilon = 0.0000001m;

    /// <summary>
    /// Connection factory; each public instance method opens its own connection and disposes it on
    /// return, so calls share no connection.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public PosShiftService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    // ---------------------------------------------------------------
    // وضعیت فرم
    public async Task<PosShiftContextDto> GetContextAsync(int userId, string machineName)
    {
        // Builds the open-shift form without a transaction: the user's display name, the user's
        // open shift and its totals, every cash box with its busy flag, a suggested box and the
        // reason opening is blocked, if any.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The display name falls back from a trimmed, non-empty FullName to UserName, and to an
        // empty string when the user row is missing.
        var userName = await ScalarTextAsync(conn, null,
            @"SELECT COALESCE(NULLIF(TRIM(FullName),''), UserName, '') FROM users WHERE UserID=@u",
            ("@u", userId));

        var current = await ReadOpenShiftForUserAsync(conn, null, userId);
        // Totals are read only when an open shift exists; otherwise the DTO carries null for them.
        var totals = current is null ? null : await ReadTotalsAsync(conn, null, current.ShiftID);
        var boxes = await ReadCashBoxesAsync(conn, null);

        // The suggestion is tried in order: the user's DefaultCashBoxID, then the box bound to the
        // terminal named by machineName, then the first free box. For example, a default of box 12
        // that has an open shift, with busy box 7 and free box 9 in the list, ends as 9.
        int? suggested = await ScalarIntAsync(conn, null,
            @"SELECT DefaultCashBoxID FROM users WHERE UserID=@u", ("@u", userId));
        if (suggested is null && !string.IsNullOrWhiteSpace(machineName))
        {
            suggested = await ScalarIntAsync(conn, null,
                @"SELECT CashBoxAccountID FROM pos_terminals WHERE MachineName=@m",
                ("@m", machineName.Trim()));
        }
        // A candidate that is busy or not in the list is dropped; when no box is free the
        // suggestion ends up null.
        if (suggested is null || !boxes.Any(b => b.AccountID == suggested && !b.IsBusy))
        {
            suggested = boxes.FirstOrDefault(b => !b.IsBusy)?.AccountID;
        }

        // Opening is possible only when this user has no open shift and at least one box is free.
        var canOpen = current is null && boxes.Any(b => !b.IsBusy);
        string? block = null;
        // Reasons are checked in priority order, so a user with an open shift sees that reason
        // even when no boxes exist; block is null exactly when canOpen is true.
        if (current is not null) block = VocabUi.PosBlockShiftOpen;
        else if (boxes.Count == 0) block = VocabUi.PosBlockNoCashAccount;
        else if (!boxes.Any(b => !b.IsBusy)) block = VocabUi.PosBlockAllCashBoxesBusy;

        return new PosShiftContextDto(current, totals, boxes, suggested, machineName, userName, canOpen, block, null);
    }

    // ---------------------------------------------------------------
    // باز کردن شیفت: شمارش اول موجودی و در صورت اختلاف، سند اختلاف
    public async Task<PosShiftDto> OpenAsync(PosOpenShiftRequest req, int userId, UserAccountingContext? ctx = null)
    {
        // Checks that need no database run first, so bad requests fail before a connection is
        // opened.
        if (req.CashBoxAccountID <= 0) throw new InvalidOperationException(VocabUi.PosErrCashBoxRequired);

        // کاربری که اجازهٔ تغییر صندوق ندارد فقط با صندوق تعیین‌شده‌اش شیفت باز می‌کند.
        if (ctx is { CanChangeCashAccount: false } && ctx.CashSource == VocabUi.AccSourcePos &&
            ctx.CashAccountID != req.CashBoxAccountID)
        {
            // This applies only when a context is passed, it forbids changing the cash account,
            // and its cash source equals AccSourcePos. A null ctx skips the binding check
            // entirely.
            throw new UnauthorizedAccessException(
                VocabUi.PosErrCashBoundToAccountPrefix + ctx.CashAccountName + VocabUi.PosErrCashBoundToAccountSuffix);
        }
        // Zero opening cash is accepted; only negative amounts are refused.
        if (req.OpeningCash < 0) throw new InvalidOperationException(VocabUi.PosErrNegativeOpeningCash);

        // One timestamp serves as the shift's OpenedAt, the ledger balance cut-off and the
        // difference entry date, so all three agree.
        var now = DateTime.Now;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The busy check, terminal upsert, shift insert and difference entry share this
        // transaction; an exception in the try undoes all of them, including the new shift row.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Throws with its own message unless the account exists, is an asset, accepts entries
            // and is an active POS cash source.
            await EnsureCashBoxUsableAsync(conn, tx, req.CashBoxAccountID);

            // یک کاربر فقط یک شیفت باز؛ صندوق فقط برای یک شیفت باز
            var lockCmd = conn.CreateCommand(
                "SELECT ShiftID, UserID FROM pos_shifts WHERE Status = " + VocabUi.ShiftOpen +
                " AND (MainCashBoxID=@c OR UserID=@u) FOR UPDATE", tx);
            // FOR UPDATE keeps the matching open shift rows locked until this transaction commits
            // or rolls back.
            await using (lockCmd)
            {
                lockCmd.Parameters.AddWithValue("@c", req.CashBoxAccountID);
                lockCmd.Parameters.AddWithValue("@u", userId);
                await using (var r = await lockCmd.ExecuteReaderAsync())
                {
                    // Any matching row stops the opening. Only the first row is inspected, and the
                    // message says whether it is this user's own open shift or another user's
                    // shift on the same box.
                    if (await r.ReadAsync())
                    {
                        var ownerUser = DbRows.Int(r, "UserID");
                        throw new InvalidOperationException(ownerUser == userId
                            ? VocabUi.PosBlockShiftOpen
                            : VocabUi.PosCashBoxBusyOtherShift);
                    }
                }
            }

            // Registers or refreshes the terminal for the request's machine name; a blank machine
            // name touches no terminal and leaves the shift's PosID NULL.
            var terminalId = await EnsureTerminalAsync(conn, tx, req.MachineName, req.TerminalDisplayName, req.CashBoxAccountID, userId);

            long shiftId;
            // ExpectedCash starts equal to OpeningCash because both take @open; CloseAsync later
            // overwrites it with the ledger balance at close. LAST_INSERT_ID in the same batch
            // returns the new ShiftID.
            lockCmd = conn.CreateCommand(
                @"INSERT INTO pos_shifts (UserID, MainCashBoxID, PosID, OpenedAt, OpeningCash, ExpectedCash, Notes, CreatedBy)
VALUES (@u, @c, @p, @when, @open, @open, @n, @u); SELECT LAST_INSERT_ID();", tx);
            await using (lockCmd)
            {
                lockCmd.Parameters.AddWithValue("@u", userId);
                lockCmd.Parameters.AddWithValue("@c", req.CashBoxAccountID);
                // A missing terminal id is sent as DBNull so the column is written as NULL.
                lockCmd.Parameters.AddWithValue("@p", terminalId ?? (object)DBNull.Value);
                lockCmd.Parameters.AddWithValue("@when", now);
                lockCmd.Parameters.AddWithValue("@open", req.OpeningCash);
                // A blank note is stored as NULL; other notes are trimmed.
                lockCmd.Parameters.AddWithValue("@n", string.IsNullOrWhiteSpace(req.Notes) ? DBNull.Value : req.Notes.Trim());
                shiftId = Convert.ToInt64(await lockCmd.ExecuteScalarAsync());
            }

            // مانده صندوق در دفتر = آنچه در سیستم تصور می‌شود موجود است؛ هر تفاوت با شمارش واقعی اختلاف است
            var bookBalance = await PosLedger.BookBalanceAsync(conn, tx, req.CashBoxAccountID, now);
            // The gap is counted minus ledger balance, rounded to 7 places. Counting 1,050,000
            // against a balance of 1,000,000 gives +50,000, an excess; counting 980,000 gives
            // -20,000, a shortage.
            var gap = decimal.Round(req.OpeningCash - bookBalance, 7);
            // A gap beyond Epsilon without ConfirmOpeningDifference aborts the opening with an
            // exception carrying the ledger balance, the counted amount and the gap; the shift row
            // inserted above is rolled back with it.
            if (Math.Abs(gap) > Epsilon && !req.ConfirmOpeningDifference)
            {
                throw new PosOpeningDifferenceException(bookBalance, req.OpeningCash, gap,
                    $"موجودی دفتری صندوق {Fmt(bookBalance)} و شمارش شده {Fmt(req.OpeningCash)} است؛ " +
                    $"اختلاف {Fmt(Math.Abs(gap))} باید تایید شود تا سند اختلاف صندوق ثبت گردد.");
            }

            // ثبت سند کسری/اضافه صندوق
            if (Math.Abs(gap) > Epsilon)
            {
                // Reached only with confirmation; the entry is posted in the same transaction as
                // the shift and references shiftId.
                await PostCashDifferenceAsync(conn, tx, shiftId, req.CashBoxAccountID, gap, now, userId,
                    DocTypeOpenDiff, $"اختلاف شمارش هنگام باز کردن شیفت ف.پ.{shiftId} (شمارش شده {Fmt(req.OpeningCash)}، دفتری {Fmt(bookBalance)})");
            }

            // The shift is read back after commit to return the joined fields: user name, box code
            // and name, and terminal name.
            await tx.CommitAsync();
            return await ReadShiftAsync(conn, null, shiftId)
                   ?? throw new InvalidOperationException(VocabUi.PosErrOpenShiftReadFailed);
        }
        catch
        {
            // Rollback also runs for validation failures, such as the confirmation request above,
            // and the original exception is rethrown unchanged.
            await tx.RollbackAsync();
            throw;
        }
    }

    // ---------------------------------------------------------------
    // فرم بستن شیفت: ردیف شمارش برای صندوق و هر روش پرداخت
    public async Task<PosCloseFormDto> GetCloseFormAsync(long shiftId, int userId)
    {
        // Reads the close form without a transaction. Only the owner of a shift that is still open
        // gets it.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var shift = await ReadShiftAsync(conn, null, shiftId)
                    ?? throw new InvalidOperationException(VocabUi.PosErrShiftNotFound);
        // Checks run in order: the shift must exist, then be open, then belong to userId.
        if (shift.Status != VocabUi.ShiftOpen) throw new InvalidOperationException(VocabUi.PosErrShiftAlreadyClosed);
        if (shift.UserID != userId) throw new InvalidOperationException(VocabUi.PosErrShiftNotYours);

        // ردیف نقد و ردیف‌های غیرنقدی این شیفت
        var lines = new List<PosCountLineDto>
        {
            new(null, VocabUi.PosLineCash, shift.CashBoxAccountID, shift.CashBoxCode, shift.CashBoxName,
                IsCashDrawer: true, Expected: 0m, Counted: 0m, Difference: 0m, Notes: null)
        };

        // Non-cash rows come from methods recorded in pos_shift_cards for this shift, ordered by
        // SortOrder and then MethodID, with cash methods left out. All amounts in the form start
        // at zero; expected amounts are only computed at close.
        await using (var cmd = conn.CreateCommand(
                         @"SELECT pm.MethodID, pm.MethodName, pm.SettlementAccountID, pm.RuleKey, a.AccountCode, a.AccountName
FROM pos_shift_cards pc
JOIN pos_payment_methods pm ON pm.MethodID = pc.MethodID
JOIN accounts a ON a.AccountID = pm.SettlementAccountID
WHERE pc.ShiftID=@s AND COALESCE(pm.IsCash,0)=0
ORDER BY pm.SortOrder, pm.MethodID"))
        {
            cmd.Parameters.AddWithValue("@s", shiftId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                lines.Add(new PosCountLineDto(
                    r.IsDBNull(r.GetOrdinal("MethodID")) ? null : DbRows.Int(r, "MethodID"),
                    DbRows.Text(r, "MethodName"),
                    DbRows.Int(r, "SettlementAccountID"),
                    DbRows.Text(r, "AccountCode"),
                    DbRows.Text(r, "AccountName"),
                    IsCashDrawer: false, Expected: 0m, Counted: 0m, Difference: 0m, Notes: null));
            }
        }

        // Only bills flagged IsTotaling are counted; a null scalar becomes 0.
        var billsCount = await ScalarIntAsync(conn, null,
            @"SELECT COUNT(*) FROM pos_bills WHERE ShiftID=@s AND IsTotaling=1", ("@s", shiftId)) ?? 0;

        // The note depends only on whether such a bill exists; when one does, the count appears in
        // the text.
        var note = billsCount <= 0
            ? VocabUi.PosCloseFormNoBillNote
            : $"سند قطع شیفت هنگام تصفیه روی {billsCount} سند معامله‌شدهٔ این شیفت ثبت می‌شود.";

        return new PosCloseFormDto(shift, lines, billsCount, note);
    }

    // ---------------------------------------------------------------
    // بستن شیفت: شمارش پایان و ثبت اختلاف صندوق/حساب‌ها
    public async Task<PosShiftReportDto> CloseAsync(long shiftId, PosCloseShiftRequest req, int userId)
    {
        // Negative counted cash is refused before any database work. Zero is accepted and yields a
        // shortage equal to the whole ledger balance when that balance is positive.
        if (req.CountedCash < 0) throw new InvalidOperationException(VocabUi.PosErrNegativeCountedCash);

        // One timestamp serves as the balance cut-off, the entry date and ClosedAt.
        var now = DateTime.Now;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            // FOR UPDATE locks the shift row for the whole close, so a concurrent close of the
            // same shift waits on this lock.
            var shift = await ReadShiftAsync(conn, tx, shiftId, forUpdate: true)
                        ?? throw new InvalidOperationException(VocabUi.PosErrShiftNotFound);
            if (shift.Status != VocabUi.ShiftOpen) throw new InvalidOperationException(VocabUi.PosErrShiftAlreadyClosed);
            if (shift.UserID != userId) throw new InvalidOperationException(VocabUi.PosErrShiftNotYours);

            // Removes any count rows already stored for this shift, so the rows inserted below are
            // its only counts.
            var del = conn.CreateCommand(SqlText(11), tx);
            await using (del)
            {
                del.Parameters.AddWithValue("@s", shiftId);
                await del.ExecuteNonQueryAsync();
            }

            // مانده دفتری صندوق در لحظهٔ بستن
            var expectedCash = await PosLedger.BookBalanceAsync(conn, tx, shift.CashBoxAccountID, now);
            // The drawer difference is counted minus ledger balance, rounded to 7 places: a
            // balance of 2,000,000 and a count of 1,990,000 give -10,000, a shortage.
            var cashDiff = decimal.Round(req.CountedCash - expectedCash, 7);

            // The cash line goes first, so the drawer precedes non-cash lines in both the stored
            // rows and the reply.
            var counts = new List<PosCountLineDto>
            {
                new(null, VocabUi.PosLineCash, shift.CashBoxAccountID, shift.CashBoxCode, shift.CashBoxName,
                    IsCashDrawer: true, Expected: expectedCash, Counted: req.CountedCash, Difference: cashDiff, Notes: null)
            };

            // مانده دفتری حساب‌های بانکی/کارت/چک همین شیفت
            var nonCash = await ReadNonCashExpectationsAsync(conn, tx, shiftId);
            // Indexes the user's non-cash counts by settlement account. A null list means none.
            // Two inputs for the same account make ToDictionary throw, which rolls back the close.
            var byAccount = (req.OtherCounts ?? new List<PosCloseCountInput>()).ToDictionary(c => c.SettlementAccountID);
            // Only accounts with a non-zero expected amount for this shift get a line; counts sent
            // for other accounts are ignored.
            foreach (var line in nonCash)
            {
                byAccount.TryGetValue(line.SettlementAccountID, out var user);
                // An account the user did not count is taken as counted at its expected amount, so
                // it has no difference. An expected 300,000 with no input gives 0; an input of
                // 280,000 gives -20,000.
                var counted = user?.CountedAmount ?? line.Expected;
                counts.Add(line with
                {
                    Counted = counted,
                    Difference = decimal.Round(counted - line.Expected, 7),
                    Notes = user?.Notes
                });
            }

            // سند اختلاف شیفت (هر تفاوت مجزا)
            var diffLines = counts.Where(c => Math.Abs(c.Difference) > Epsilon).ToList();
            // Lines within Epsilon are left out of the entry. When none remain, no entry is posted
            // and entryId and entryCode stay null.
            int? entryId = null;
            string? entryCode = null;
            if (diffLines.Count > 0)
            {
                // The over/short account is resolved once for all lines; a missing rule throws and
                // rolls back the close.
                var overShortId = await ResolveRuleAccountAsync(conn, tx, CashOverShortRule);
                var lines = new List<PosLedger.Line>();
                foreach (var d in diffLines)
                {
                    // account holds the excess or shortage label used in the memo, not an account
                    // id.
                    var account = d.Difference > 0 ? VocabUi.PosDiffExcess : VocabUi.PosDiffShortage;
                    var amt = Math.Abs(d.Difference);
                    var memo = $"{account} در شمارش {d.MethodName} در ف.پ.{shiftId}";
                    if (d.Difference > 0)
                    {
                        // اضافه صندوق/حساب: حساب تسویه بدهکار، حساب کسری و اضافه بستانکار
                        lines.Add(new PosLedger.Line(d.SettlementAccountID, amt, 0, memo));
                        lines.Add(new PosLedger.Line(overShortId, 0, amt, memo));
                    }
                    else
                    {
                        // A shortage swaps the sides. A drawer short by 10,000 debits over/short
                        // 10,000 and credits the cash box 10,000, so every pair balances on its
                        // own.
                        lines.Add(new PosLedger.Line(overShortId, amt, 0, memo));
                        lines.Add(new PosLedger.Line(d.SettlementAccountID, 0, amt, memo));
                    }
                }

                // All differences go into one entry dated now, in the fiscal year for that date
                // and in the base currency, with the shift id as reference. Its id and code are
                // kept for the count rows and the reply.
                var currencyId = await PosLedger.BaseCurrencyIdAsync(conn, tx);
                var fiscalId = await PosLedger.FiscalYearIdAsync(conn, tx, now);
                (entryId, entryCode) = await PosLedger.PostEntryAsync(conn, tx, PosLedger.CashDifferenceRegHeadType, VocabUi.PosDocTypeFromBack,
                    DocTypeCloseDiff, shiftId, now,
                    $"تفاوت شمارش قطع شیفت فروش ف.پ.{shiftId} {shift.UserName}",
                    lines, userId, fiscalId, currencyId, null);
            }

            // ذخیرهٔ شمارش پایان شیفت
            foreach (var c in counts)
            {
                // One row is written for each count line, including the cash line and lines
                // without a difference.
                del = conn.CreateCommand(
                    @"INSERT INTO pos_shift_counts (ShiftID, MethodID, SettlementAccountID, ExpectedAmount, CountedAmount, Difference, Notes, DifferenceEntryID)
VALUES (@s, @m, @a, @e, @co, @d, @n, @de)", tx);
                await using (del)
                {
                    del.Parameters.AddWithValue("@s", shiftId);
                    // The cash line has no payment method, so its MethodID is stored as NULL.
                    del.Parameters.AddWithValue("@m", (object?)c.PaymentMethodID ?? DBNull.Value);
                    del.Parameters.AddWithValue("@a", c.SettlementAccountID);
                    del.Parameters.AddWithValue("@e", c.Expected);
                    del.Parameters.AddWithValue("@co", c.Counted);
                    del.Parameters.AddWithValue("@d", c.Difference);
                    // Only rows with a real difference point to the entry. Other rows store NULL
                    // even when an entry was posted for other lines.
                    del.Parameters.AddWithValue("@de", Math.Abs(c.Difference) > Epsilon && entryId.HasValue ? entryId.Value : DBNull.Value);
                    del.Parameters.AddWithValue("@n", string.IsNullOrWhiteSpace(c.Notes) ? DBNull.Value : c.Notes.Trim());
                    await del.ExecuteNonQueryAsync();
                }
            }

            // بستن شیفت
            del = conn.CreateCommand(
                @"UPDATE pos_shifts SET ClosedAt=@when, ExpectedCash=@e, CountedCash=@co, CashDifference=@d,
    Status=2, ClosedBy=@u, Notes=COALESCE(@n, Notes)
WHERE ShiftID=@s", tx);
            // The shift row keeps only the drawer figures; non-cash figures live in
            // pos_shift_counts. A blank request note keeps the shift's existing note through
            // COALESCE.
            await using (del)
            {
                del.Parameters.AddWithValue("@when", now);
                del.Parameters.AddWithValue("@e", expectedCash);
                del.Parameters.AddWithValue("@co", req.CountedCash);
                del.Parameters.AddWithValue("@d", cashDiff);
                del.Parameters.AddWithValue("@u", userId);
                del.Parameters.AddWithValue("@n", string.IsNullOrWhiteSpace(req.Notes) ? DBNull.Value : req.Notes.Trim());
                del.Parameters.AddWithValue("@s", shiftId);
                await del.ExecuteNonQueryAsync();
            }

            // Totals are read inside the transaction, before commit.
            var totals = await ReadTotalsAsync(conn, tx, shiftId);
            await tx.CommitAsync();

            // The shift is read back after commit for its joined display fields; the reply uses it
            // with the null-forgiving operator.
            var shiftAfterClose = await ReadShiftAsync(conn, null, shiftId);
            // The message reflects only the drawer difference, not the non-cash lines. Within
            // Epsilon means no difference, a positive value an excess and a negative one a
            // shortage, each shown as an absolute formatted amount.
            var differenceMessage = Math.Abs(cashDiff) <= Epsilon
                ? VocabUi.PosCashNoDifference
                : cashDiff > 0
                    ? VocabUi.PosCashExcessRecorded + Fmt(Math.Abs(cashDiff)) + VocabUi.PosCashExcessSuffix
                    : VocabUi.PosCashShortageRecorded + Fmt(Math.Abs(cashDiff)) + VocabUi.PosCashShortageSuffix;

            return new PosShiftReportDto(shiftAfterClose!, totals, counts, entryId, entryCode, differenceMessage);
        }
        catch
        {
            // Any failure undoes the deleted counts, the entry, the new counts and the status
            // change together, then rethrows.
            await tx.RollbackAsync();
            throw;
        }
    }

    // ---------------------------------------------------------------
    // گزارش یک شیفت
    public async Task<PosShiftReportDto> GetReportAsync(long shiftId)
    {
        // Works for open and closed shifts. Counts come only from pos_shift_counts, which
        // CloseAsync writes, so the report holds only the rows found there.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var shift = await ReadShiftAsync(conn, null, shiftId)
                    ?? throw new InvalidOperationException(VocabUi.PosErrShiftNotFound);
        var totals = await ReadTotalsAsync(conn, null, shiftId);

        var counts = new List<PosCountLineDto>();
        // LEFT JOINs keep count rows whose MethodID is NULL, such as the drawer line. Rows are
        // sorted by pm.IsCash descending, then by settlement account.
        await using (var cmd = conn.CreateCommand(
                         @"SELECT sc.SettlementAccountID, sc.MethodID, pm.MethodName, pm.IsCash, a.AccountCode, a.AccountName,
       sc.ExpectedAmount, sc.CountedAmount, sc.Difference, sc.Notes
FROM pos_shift_counts sc
LEFT JOIN pos_payment_methods pm ON pm.MethodID = sc.MethodID
LEFT JOIN accounts a ON a.AccountID = sc.SettlementAccountID
WHERE sc.ShiftID=@s ORDER BY pm.IsCash DESC, sc.SettlementAccountID"))
        {
            cmd.Parameters.AddWithValue("@s", shiftId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                counts.Add(new PosCountLineDto(
                    r.IsDBNull(r.GetOrdinal("MethodID")) ? null : DbRows.Int(r, "MethodID"),
                    DbRows.Text(r, "MethodName"),
                    DbRows.Int(r, "SettlementAccountID"),
                    DbRows.Text(r, "AccountCode"),
                    DbRows.Text(r, "AccountName"),
                    DbRows.Int(r, "IsCash") == 1,
                    DbRows.Decimal(r, "ExpectedAmount"),
                    DbRows.Decimal(r, "CountedAmount"),
                    DbRows.Decimal(r, "Difference"),
                    DbRows.Text(r, "Notes")));
            }
        }

        // The entry id and code come from the first count row that references an entry; CloseAsync
        // points every such row of one close to the same entry.
        var (entryId, entryCode) = await ReadDifferenceEntryAsync(conn, shiftId);
        // The message depends only on whether the shift is still open.
        var message = shift.Status == VocabUi.ShiftOpen
            ? VocabUi.PosReportStillOpen
            : VocabUi.PosReportClosedOk;
        return new PosShiftReportDto(shift, totals, counts, entryId, entryCode, message);
    }

    // ---------------------------------------------------------------
    // فهرست شیفت‌ها با فیلتر
    public async Task<IReadOnlyList<PosShiftDto>> ListAsync(DateTime? from, DateTime? to, int? userId, int limit = 50)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // A filter is added only for a supplied value; a userId of zero or less lists all users.
        var where = new List<string>();
        if (from.HasValue) where.Add("s.OpenedAt >= @from");
        if (to.HasValue) where.Add("s.OpenedAt < @to");
        if (userId.HasValue && userId.Value > 0) where.Add("s.UserID = @u");
        var w = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";

        // SqlText(0) is the shared shift select; SqlText(1) orders newest first and applies the
        // limit.
        await using var cmd = conn.CreateCommand(
            SqlText(0) + w + SqlText(1));
        // from is cut to midnight and is inclusive. to becomes the next midnight and is exclusive,
        // so a to value at any time of day covers that whole day; from and to on the same day list
        // that day's shifts.
        if (from.HasValue) cmd.Parameters.AddWithValue("@from", from.Value.Date);
        if (to.HasValue) cmd.Parameters.AddWithValue("@to", to.Value.Date.AddDays(1));
        if (userId.HasValue && userId.Value > 0) cmd.Parameters.AddWithValue("@u", userId.Value);
        // The limit is clamped to 1..500: 0 becomes 1 and 1000 becomes 500.
        cmd.Parameters.AddWithValue("@limit", Math.Clamp(limit, 1, 500));

        var list = new List<PosShiftDto>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(MapShift(r));
        return list;
    }

    /// <summary>شیفت باز کاربر را برمی‌گرداند؛ اگر شیفت باز نداشته باشد خطا می‌دهد.</summary>
    public static async Task<PosShiftDto> RequireOpenShiftAsync(DbConnection conn, DbTransaction? tx, int userId)
    {
        // Uses the caller's connection and optional transaction, so the check can run inside
        // another operation's transaction.
        return await ReadOpenShiftForUserAsync(conn, tx, userId)
               ?? throw new InvalidOperationException(VocabUi.PosErrNeedOpenShiftBeforeBilling);
    }

    // ---------------------------------------------------------------
    // Helpers

    private static PosShiftDto MapShift(DbDataReader r)
    {
        // Expects the column set of ShiftSelect. Nullable columns are tested with IsDBNull before
        // reading, and Status is read as text.
        return new PosShiftDto(
            DbRows.Long(r, "ShiftID"),
            DbRows.Int(r, "UserID"),
            DbRows.Text(r, "UserName"),
            DbRows.Int(r, "MainCashBoxID"),
            DbRows.Text(r, "CashBoxCode"),
            DbRows.Text(r, "CashBoxName"),
            r.IsDBNull(r.GetOrdinal("PosID")) ? null : DbRows.Int(r, "PosID"),
            r.IsDBNull(r.GetOrdinal("PosName")) ? null : DbRows.Text(r, "PosName"),
            DbRows.DateVal(r, "OpenedAt"),
            DbRows.Date(r, "ClosedAt"),
            DbRows.Decimal(r, "OpeningCash"),
            DbRows.Decimal(r, "ExpectedCash"),
            r.IsDBNull(r.GetOrdinal("CountedCash")) ? null : DbRows.Decimal(r, "CountedCash"),
            r.IsDBNull(r.GetOrdinal("CashDifference")) ? null : DbRows.Decimal(r, "CashDifference"),
            DbRows.Text(r, "Status"),
            r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"));
    }

    /// <summary>
    /// Reads one shift by id with the same joins as ShiftSelect, or returns null when the id does
    /// not exist. forUpdate appends FOR UPDATE, which holds the row lock only while the given
    /// transaction lasts.
    /// </summary>
    private static async Task<PosShiftDto?> ReadShiftAsync(DbConnection conn, DbTransaction? tx, long shiftId,
        bool forUpdate = false)
    {
        const string reader =
            @"SELECT s.ShiftID, s.UserID, s.MainCashBoxID, s.PosID, s.OpenedAt, s.ClosedAt,
       s.OpeningCash, s.ExpectedCash, s.CountedCash, s.CashDifference, s.Status, s.Notes,
       COALESCE(NULLIF(TRIM(u.FullName),''), u.UserName, '') UserName,
       COALESCE(a.AccountCode,'') CashBoxCode,
       COALESCE(a.AccountName,'') CashBoxName,
       t.DisplayName PosName
FROM pos_shifts s
LEFT JOIN users u        ON u.UserID = s.UserID
LEFT JOIN accounts a     ON a.AccountID = s.MainCashBoxID
LEFT JOIN pos_terminals t ON t.PosID = s.PosID
WHERE s.ShiftID=@id";
        var sql = reader + (forUpdate ? " FOR UPDATE" : "");
        // Without a transaction the command is created on the connection alone.
        await using var cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue("@id", shiftId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapShift(r) : null;
    }

    /// <summary>
    /// Returns the user's open shift through SqlText(2), which limits the result to one row; null
    /// when there is none.
    /// </summary>
    private static async Task<PosShiftDto?> ReadOpenShiftForUserAsync(DbConnection conn, DbTransaction? tx, int userId)
    {
        var sql = SqlText(2);
        await using var cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue("@u", userId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapShift(r) : null;
    }

    /// <summary>
    /// Each listed box is marked busy when an open shift uses it and carries that shift owner's
    /// name. Its balance is read from the ledger as of now, with one query per box.
    /// </summary>
    private static async Task<IReadOnlyList<PosCashBoxDto>> ReadCashBoxesAsync(DbConnection conn, DbTransaction? tx)
    {
        // حساب پایهٔ صندوق‌ها از قاعدهٔ حساب خوانده می‌شود؛ بدون آن فهرست خالی است.
        var cashRoot = await TryResolveRuleAccountAsync(conn, tx, "POS_SALES_CASH");
        var list = new List<PosCashBoxDto>();
        if (!cashRoot.HasValue) return list;

        var sql = SqlText(3);
        await using var cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue("@root", cashRoot.Value);
        // Rows are buffered and the reader is closed before the balance lookups, because a
        // connection cannot run another command while one of its readers is still open.
        var rows = new List<(int Id, string Code, string Name, bool Busy, string? Owner)>();
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                rows.Add((DbRows.Int(r, "AccountID"),
                    DbRows.Text(r, "AccountCode"),
                    DbRows.Text(r, "AccountName"),
                    !r.IsDBNull(r.GetOrdinal("ShiftID")),
                    r.IsDBNull(r.GetOrdinal("OwnerName")) ? null : DbRows.Text(r, "OwnerName")));
            }
        }
        foreach (var row in rows)
        {
            var bal = await PosLedger.BookBalanceAsync(conn, tx, row.Id, DateTime.Now);
            list.Add(new PosCashBoxDto(row.Id, row.Code, row.Name, bal, row.Busy, row.Owner));
        }
        return list;
    }

    private static async Task EnsureCashBoxUsableAsync(DbConnection conn, DbTransaction? tx, int accountId)
    {
        // Checks run in order, so the first failure decides the message. CashBoxCount counts the
        // active pos_cash_sources rows for the account.
        var sql = SqlText(4);
        await using var cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue("@a", accountId);
        await using var r = await cmd.ExecuteReaderAsync();
        // A missing account, a non-asset account, a non-detail account or one that is not an active
        // POS cash box (the boxes the list offers) are each rejected with their own message.
        if (!await r.ReadAsync()) throw new InvalidOperationException(VocabUi.PosErrCashBoxNotFound);
        if (DbRows.Text(r, "AccountTypeKey") != VocabUi.AccKindAsset)
            throw new InvalidOperationException(VocabUi.PosErrAccountPrefix + DbRows.Text(r, "AccountName") + VocabUi.PosErrNotAssetSuffix);
        if (DbRows.Int(r, "AcceptsEntry") != 1)
            throw new InvalidOperationException(VocabUi.PosErrAccountPrefix + DbRows.Text(r, "AccountName") + VocabUi.PosErrNotDetailSuffix);
        if (DbRows.Int(r, "CashBoxCount") == 0)
            throw new InvalidOperationException(VocabUi.PosErrAccountPrefix + DbRows.Text(r, "AccountName") + VocabUi.PosErrIsCashIncomeSuffix);
    }

    /// <summary>
    /// ترمینال را برای نام دستگاه می‌سازد یا به‌روز می‌کند و صندوق و کاربر آن را ثبت می‌کند.
    /// </summary>
    private static async Task<int?> EnsureTerminalAsync(DbConnection conn, DbTransaction? tx,
        string? machineName, string? displayName, int cashBoxId, int userId)
    {
        // A null or blank machine name returns null and writes no terminal row.
        var machine = (machineName ?? "").Trim();
        if (machine.Length == 0) return null;
        // Names longer than 150 characters are cut to their first 150, and the insert and the
        // lookup below use this same value.
        if (machine.Length > 150) machine = machine[..150];

        // On a duplicate key the existing terminal row takes the new display name, box and user,
        // and its LastSeenAt is refreshed.
        await using (var ins = conn.CreateCommand(SqlText(5), tx!))
        {
            ins.Parameters.AddWithValue("@m", machine);
            // The display name falls back to the machine name when none is given.
            ins.Parameters.AddWithValue("@dn", string.IsNullOrWhiteSpace(displayName) ? machine : displayName.Trim());
            ins.Parameters.AddWithValue("@c", cashBoxId);
            ins.Parameters.AddWithValue("@u", userId);
            await ins.ExecuteNonQueryAsync();
        }

        // The id is read back by machine name, which covers both the insert and the update path;
        // null when no row matches.
        await using var sel = conn.CreateCommand(SqlText(6), tx!);
        sel.Parameters.AddWithValue("@m", machine);
        var id = await sel.ExecuteScalarAsync();
        return id is null or DBNull ? null : Convert.ToInt32(id);
    }

    private static async Task<PosShiftTotalsDto> ReadTotalsAsync(DbConnection conn, DbTransaction? tx, long shiftId)
    {
        // Aggregates only the shift's bills flagged IsTotaling; COALESCE turns empty sums into
        // zero.
        await using var cmd = tx is null
            ? conn.CreateCommand(SqlText(7))
            : conn.CreateCommand(SqlText(7), tx);
        cmd.Parameters.AddWithValue("@s", shiftId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
        {
            // The all-zero totals apply only when the reader returns no row.
            return new PosShiftTotalsDto(0, 0m, 0, 0m, 0m, 0m, 0m, 0);
        }

        // Net is pay minus change, rounded to 7 places: 1,200,000 paid with 200,000 change gives
        // 1,000,000.
        var pay = DbRows.Decimal(r, "PaySum");
        var change = DbRows.Decimal(r, "ChangeSum");
        return new PosShiftTotalsDto(
            DbRows.Int(r, "BillCount"),
            pay,
            DbRows.Int(r, "PayCount"),
            change,
            decimal.Round(pay - change, 7),
            DbRows.Decimal(r, "PaidDirect"),
            DbRows.Decimal(r, "PaidCard"),
            DbRows.Int(r, "PaidCheque"));
    }

    private static async Task<List<PosCountLineDto>> ReadNonCashExpectationsAsync(DbConnection conn, DbTransaction? tx, long shiftId)
    {
        var list = new List<PosCountLineDto>();
        // The expected amount per non-cash, non-credit method is computed from payments on the
        // shift's totaled bills. HAVING drops methods whose expected amount is zero, and lines
        // come in SortOrder.
        var sql = SqlText(8);
        await using var cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue("@s", shiftId);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Counted and Difference start at zero; CloseAsync fills them in a with-copy.
            list.Add(new PosCountLineDto(
                r.IsDBNull(r.GetOrdinal("MethodID")) ? null : DbRows.Int(r, "MethodID"),
                DbRows.Text(r, "MethodName"),
                DbRows.Int(r, "SettlementAccountID"),
                DbRows.Text(r, "AccountCode"),
                DbRows.Text(r, "AccountName"),
                IsCashDrawer: false,
                Expected: DbRows.Decimal(r, "Expected"),
                Counted: 0m, Difference: 0m, Notes: null));
        }
        return list;
    }

    /// <summary>
    /// سند اختلاف اضافه/کسری صندوق:
    /// کسری: بدهکار حساب کسری و اضافه + بستانکار صندوق؛ اضافه: عکس آن.
    /// </summary>
    private async Task PostCashDifferenceAsync(DbConnection conn, DbTransaction? tx, long shiftId, int cashBoxId,
        decimal gap, DateTime date, int userId, string docType, string headNotes)
    {
        // Builds one two-line entry for the drawer. A gap of +50,000 debits the cash box 50,000
        // and credits over/short 50,000; a gap of -20,000 debits over/short 20,000 and credits the
        // box.
        var overShortId = await ResolveRuleAccountAsync(conn, tx, CashOverShortRule);
        var abs = Math.Abs(gap);
        var memo = gap > 0 ? $"اضافه صندوق شیفت ف.پ.{shiftId}" : $"کسری صندوق شیفت ف.پ.{shiftId}";

        var lines = new List<PosLedger.Line>();
        if (gap > 0)
        {
            lines.Add(new PosLedger.Line(cashBoxId, abs, 0, memo));
            lines.Add(new PosLedger.Line(overShortId, 0, abs, memo));
        }
        else
        {
            lines.Add(new PosLedger.Line(overShortId, abs, 0, memo));
            lines.Add(new PosLedger.Line(cashBoxId, 0, abs, memo));
        }

        // Currency and fiscal year are resolved for the entry date. The posted entry's id and code
        // are not returned to the caller.
        var currencyId = await PosLedger.BaseCurrencyIdAsync(conn, tx);
        var fiscalId = await PosLedger.FiscalYearIdAsync(conn, tx, date);
        await PosLedger.PostEntryAsync(conn, tx, PosLedger.CashDifferenceRegHeadType, VocabUi.PosDocTypeFromBack, docType, shiftId, date,
            headNotes, lines, userId, fiscalId, currencyId, null);
    }

    private static async Task<(int? Id, string? Code)> ReadDifferenceEntryAsync(DbConnection conn, long shiftId)
    {
        const string s =
            @"SELECT e.EntryID, e.EntryCode FROM pos_shift_counts sc
JOIN journal_entries e ON e.EntryID = sc.DifferenceEntryID
WHERE sc.ShiftID = @s AND sc.DifferenceEntryID IS NOT NULL LIMIT 1";
        // Runs without a transaction; LIMIT 1 takes the first count row that has an entry.
        await using var cmd = conn.CreateCommand(s);
        cmd.Parameters.AddWithValue("@s", shiftId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync()
            ? (DbRows.Int(r, "EntryID"), DbRows.Text(r, "EntryCode"))
            : (null, null);
    }

    private static async Task<int> ResolveRuleAccountAsync(DbConnection conn, DbTransaction? tx, string ruleKey)
    {
        // A missing rule becomes an exception whose message contains the rule key.
        var id = await TryResolveRuleAccountAsync(conn, tx, ruleKey);
        if (!id.HasValue) throw new InvalidOperationException(VocabUi.PosRuleMissingPrefix + ruleKey + VocabUi.PosRuleMissingSuffix);
        return id.Value;
    }

    private static async Task<int?> TryResolveRuleAccountAsync(DbConnection conn, DbTransaction? tx, string ruleKey)
    {
        // Null when the rule row is missing or its AccountID is NULL.
        const string s = "SELECT AccountID FROM pos_account_rules WHERE RuleKey=@k";
        await using var cmd = tx is null ? conn.CreateCommand(s) : conn.CreateCommand(s, tx);
        cmd.Parameters.AddWithValue("@k", ruleKey);
        var raw = await cmd.ExecuteScalarAsync();
        return raw is null or DBNull ? null : Convert.ToInt32(raw);
    }

    private static async Task<int?> ScalarIntAsync(DbConnection conn, DbTransaction? tx, string sql,
        params (string Name, object Value)[] ps)
    {
        // Returns null for no row or a NULL value. Other values go through Convert.ToInt32, which
        // throws when the value does not fit in an int.
        await using var cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        var raw = await cmd.ExecuteScalarAsync();
        return raw is null or DBNull ? null : Convert.ToInt32(raw);
    }

    private static async Task<string> ScalarTextAsync(DbConnection conn, DbTransaction? tx, string sql,
        params (string Name, object Value)[] ps)
    {
        // Returns an empty string for no row or a NULL value.
        await using var cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        var raw = await cmd.ExecuteScalarAsync();
        return raw is null or DBNull ? "" : Convert.ToString(raw) ?? "";
    }

    /// <summary>
    /// Whole-number format with invariant comma grouping: 1234567.4 becomes 1,234,567.
    /// </summary>
    private static string Fmt(decimal v) => v.ToString("N0", CultureInfo.InvariantCulture);

    private static string SqlText(int index)
    {
        // Any index without a case throws ArgumentOutOfRangeException. The open status is spliced
        // into the text from VocabUi.ShiftOpen rather than passed as a parameter.
        return index switch
        {
            0 => ShiftSelect + "\n",
            1 => "\nORDER BY s.OpenedAt DESC, s.ShiftID DESC LIMIT @limit",
            2 => ShiftSelect + "\nWHERE s.UserID = @u AND s.Status = " + VocabUi.ShiftOpen + " LIMIT 1",
            3 => @"SELECT a.AccountID, a.AccountCode, a.AccountName, q.ShiftID,
       COALESCE(NULLIF(TRIM(ou.FullName),''), ou.UserName) OwnerName
FROM accounts a
LEFT JOIN pos_shifts q ON q.MainCashBoxID = a.AccountID AND q.Status = " + VocabUi.ShiftOpen + @"
LEFT JOIN users ou ON ou.UserID = q.UserID
WHERE a.AcceptsEntry = 1 AND a.AccountID IN (SELECT CashBoxAccountID FROM pos_cash_sources WHERE IsActive = 1)
ORDER BY a.AccountCode",
            4 => @"SELECT AccountID, AccountTypeKey, AccountName, AcceptsEntry,
       (SELECT COUNT(*) FROM pos_cash_sources s WHERE s.CashBoxAccountID = accounts.AccountID AND s.IsActive = 1) CashBoxCount
FROM accounts WHERE AccountID = @a",
            5 => @"INSERT INTO pos_terminals (MachineName, DisplayName, CashBoxAccountID, UserID)
VALUES (@m, @dn, @c, @u)
ON DUPLICATE KEY UPDATE DisplayName=VALUES(DisplayName), CashBoxAccountID=VALUES(CashBoxAccountID),
       UserID=VALUES(UserID), LastSeenAt=CURRENT_TIMESTAMP",
            6 => "SELECT PosID FROM pos_terminals WHERE MachineName=@m",
            11 => "DELETE FROM pos_shift_counts WHERE ShiftID=@s",
            7 => @"SELECT COUNT(*) BillCount, COALESCE(SUM(b.NetPrice),0) BillSum, COALESCE(SUM(b.PaySum),0) PaySum,
       COALESCE(SUM(b.PayCount),0) PayCount, COALESCE(SUM(b.ChangeSum),0) ChangeSum, COALESCE(SUM(b.PaidDirect),0) PaidDirect,
       COALESCE(SUM(b.PaidCard),0) PaidCard, COALESCE(SUM(b.PaidCheque),0) PaidCheque
FROM pos_bills b WHERE b.ShiftID=@s AND b.IsTotaling=1",
            8 => @"SELECT m.MethodID, m.MethodName, m.RuleKey, m.SettlementAccountID, s.AccountCode, s.AccountName,
       COALESCE(SUM(p.Amount),0) - COALESCE(SUM(IF(p.Side='PAY', -p.Amount, 0)),0) Expected
FROM pos_payment_methods m
LEFT JOIN accounts s ON s.AccountID = m.SettlementAccountID
JOIN pos_bill_payments p ON p.MethodID = m.MethodID
JOIN pos_bills b ON b.BillID = p.BillID
WHERE b.ShiftID=@s AND b.IsTotaling=1 AND COALESCE(m.IsCash,0)=0 AND COALESCE(m.MethodKey,'') <> 'credit'
GROUP BY m.MethodID, m.MethodName, m.RuleKey, m.SettlementAccountID, s.AccountCode, s.AccountName
HAVING Expected <> 0
ORDER BY m.SortOrder",
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
    }

    /// <summary>
    /// LEFT JOINs let a shift map even when its user, account or terminal row is missing: names and
    /// codes fall back to empty strings and PosName to NULL.
    /// </summary>
    private const string ShiftSelect =
        @"SELECT s.ShiftID, s.UserID, s.MainCashBoxID, s.PosID, s.OpenedAt, s.ClosedAt,
       s.OpeningCash, s.ExpectedCash, s.CountedCash, s.CashDifference, s.Status, s.Notes,
       COALESCE(NULLIF(TRIM(u.FullName),''), u.UserName, '') UserName,
       COALESCE(a.AccountCode,'') CashBoxCode,
       COALESCE(a.AccountName,'') CashBoxName,
       t.DisplayName PosName
FROM pos_shifts s
LEFT JOIN users u        ON u.UserID = s.UserID
LEFT JOIN accounts a     ON a.AccountID = s.MainCashBoxID
LEFT JOIN pos_terminals t ON t.PosID = s.PosID";
}
