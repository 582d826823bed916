/*
 * Manages manual receipt and payment vouchers in MySQL: a filtered, paged list; one voucher with
 * its lines; and create, edit, cancel and delete. Every write follows the same path. Request
 * defaults are filled in and the request is validated. Then, inside one transaction, the header
 * and line rows are written and a balanced ledger entry is handed to the posting service: one line
 * per request row plus one cash-box line. Edit, cancel and delete first reverse the existing
 * ledger entry through the same posting service on the same transaction. Only rows whose
 * EntrySource is one of the two manual sources are listed, edited, cancelled or deleted.
 */
using System.Text;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using Microsoft.AspNetCore.Http;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>CRUD روزنـامه حسابداری (نوع 1=دریافت / 2=پرداخت).</summary>
public sealed class AccountingVoucherService
{
    /// <summary>
    /// Fallback labels for ShType 1 and 2. ReadVoucherListItem uses them only when the joined type
    /// name is empty; a number not in this map gets a generated label instead.
    /// </summary>
    private static readonly Dictionary<int, string> TypeLabels = new()
    {
        [1] = "دریافت",
        [2] = "پرداخت",
    };

    /// <summary>
    /// Display labels keyed by Status; a status not in this map is shown as its raw value. A null
    /// database Status reads as posted everywhere, because each query wraps it in COALESCE.
    /// </summary>
    private static readonly Dictionary<string, string> StatusLabels = new()
    {
        ["draft"]    = "پیش‌نویس",
        ["posted"]   = "تأیید",
        ["cancel"]   = "ابطال",
        ["reversed"] = "ابطال‌شده",
    };

    /// <summary>
    /// These two values mark a voucher as manual and are stored in both EntrySource and DocType.
    /// The list queries and the edit, cancel and delete checks all test against these two, so
    /// another manual source would have to be added in each place.
    /// </summary>
    private const string SourceManualReceipt = "MANUAL_RECEIPT";
    private const string SourceManualPayment = "MANUAL_PAYMENT";

    /// <summary>
    /// Each public method opens its own connection from this factory; the re-read after a commit
    /// also uses a fresh one.
    /// </summary>
    private readonly MelroliaConnectionFactory db;
    private readonly VoucherValidationService validator;
    /// <summary>
    /// The posting service works on the caller's connection and transaction, so ledger writes and
    /// reversals commit or roll back together with the voucher rows.
    /// </summary>
    private readonly AccountingPostingService posting;

    public AccountingVoucherService(
        MelroliaConnectionFactory db,
        VoucherValidationService validator,
        AccountingPostingService postingService)
    {
        this.db = db;
        this.validator = validator;
        this.posting = postingService;
    }

    /// <summary>لیست اسناد (صفحه‌بندی + فیلتر).</summary>
    public async Task<(IReadOnlyList<VoucherListItem> Items, int Total)> SearchAsync(
        DateTime? from, DateTime? to, int? type, string? status, string? q,
        int page = 1, int pageSize = 30, int? userId = null)
    {
        // A page below 1 becomes 1, and the page size is clamped to 5..100. For example, size 200
        // becomes 100, and page 3 with size 30 gives offset 60.
        page     = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 5, 100);

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        // BuildWhere and AddParams test the same conditions, so each placeholder in the clause
        // gets a value; changing one without the other leaves a placeholder unbound.
        var where = BuildWhere(from, to, type, status, q, userId);

        // The count uses the same join and filters as the data query, so Total matches the rows
        // being paged. The join is needed here too, because the text search also matches k.ShName.
        await using var countCmd = new MySqlCommand($@"
SELECT COUNT(*)
FROM shomarehhesabdari AS sh
LEFT JOIN shomarehkol_1 AS k ON k.ShCode = sh.ShType
WHERE COALESCE(sh.EntrySource,'') IN ('{SourceManualPayment}', '{SourceManualReceipt}')
{where.Clause}", conn);
        AddParams(countCmd, from, to, type, status, q, userId);
        // A null scalar counts as 0.
        var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

        // Line count and debit/credit totals come from correlated subqueries, so a voucher with no
        // lines still appears with zeros. The LEFT JOIN keeps vouchers whose type has no name row.
        await using var dataCmd = new MySqlCommand($@"
SELECT
  sh.ShCode, sh.MonCode, sh.MDate, sh.ShType,
  COALESCE(k.ShName,'') AS TypeName,
  sh.DocType, COALESCE(sh.Status,'posted') AS Status,
  (SELECT COUNT(*) FROM shomarehhesabdarilist AS l WHERE l.Shomareh = sh.ShCode)          AS LineCount,
  (SELECT COALESCE(SUM(l.Bed),0) FROM shomarehhesabdarilist AS l WHERE l.Shomareh = sh.ShCode) AS TotalBed,
  (SELECT COALESCE(SUM(l.Bes),0) FROM shomarehhesabdarilist AS l WHERE l.Shomareh = sh.ShCode) AS TotalBes,
  COALESCE(sh.NoPaper,'') AS NoPaper, COALESCE(sh.Narr,'') AS Narr,
  COALESCE((SELECT sk.AccountName FROM accounts AS sk WHERE sk.AccountID = sh.ShNoCash LIMIT 1),'') AS CashBoxName,
  sh.EnterrorCode,
  COALESCE(sh.EntrySource,'') AS EntrySource,
  COALESCE(sh.EXCHANGE,1) AS Exchange,
  COALESCE(sh.EntryError,'') AS EntryError,
  COALESCE(sh.CancelReason,'') AS CancelReason,
  COALESCE(sh.IsQuickVoucher,0) AS IsQuickVoucher,
  COALESCE(sh.QuickTypeID, 0) AS QuickTypeID
FROM shomarehhesabdari AS sh
LEFT JOIN shomarehkol_1 AS k ON k.ShCode = sh.ShType
WHERE COALESCE(sh.EntrySource,'') IN ('{SourceManualPayment}', '{SourceManualReceipt}')
{where.Clause}
ORDER BY sh.MDate DESC, sh.MonCode DESC
LIMIT @limit OFFSET @offset", conn);
        AddParams(dataCmd, from, to, type, status, q, userId);
        // LIMIT and OFFSET are bound only on the data command; the count must see the whole
        // filtered set.
        dataCmd.Parameters.AddWithValue("@limit",  pageSize);
        dataCmd.Parameters.AddWithValue("@offset", (page - 1) * pageSize);

        await using var r = await dataCmd.ExecuteReaderAsync();
        var items = new List<VoucherListItem>();
        while (await r.ReadAsync())
            items.Add(ReadVoucherListItem(r));

        return (items, total);
    }

    /// <summary>سند کامل + ردیف‌ها برای فرم ویرایش.</summary>
    public async Task<VoucherFull?> GetByIdAsync(int shId)
    {
        // Runs four queries on one connection: header, lines, the latest linked registration row
        // and one cost center. It returns null only when the header row is missing.
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        await using var hCmd = new MySqlCommand(@"
SELECT
  sh.ShCode, sh.MonCode, sh.MDate, sh.ShType,
  COALESCE(k.ShName,'') AS TypeName,
  sh.DocType, COALESCE(sh.Status,'posted') AS Status,
  (SELECT COUNT(*) FROM shomarehhesabdarilist AS l WHERE l.Shomareh = sh.ShCode) AS LineCount,
  (SELECT COALESCE(SUM(l.Bed),0) FROM shomarehhesabdarilist AS l WHERE l.Shomareh = sh.ShCode) AS TotalBed,
  (SELECT COALESCE(SUM(l.Bes),0) FROM shomarehhesabdarilist AS l WHERE l.Shomareh = sh.ShCode) AS TotalBes,
  COALESCE(sh.NoPaper,'') AS NoPaper, COALESCE(sh.Narr,'') AS Narr,
  COALESCE((SELECT sk.AccountName FROM accounts AS sk WHERE sk.AccountID = sh.ShNoCash LIMIT 1),'') AS CashBoxName,
  sh.EnterrorCode,
  COALESCE(sh.EntrySource,'') AS EntrySource,
  COALESCE(sh.EXCHANGE,1) AS Exchange,
  COALESCE(sh.EntryError,'') AS EntryError,
  COALESCE(sh.CancelReason,'') AS CancelReason,
  sh.FISCALYEARID, sh.YEARID, sh.InputDate,
  COALESCE(sh.IsQuickVoucher,0) AS IsQuickVoucher,
  COALESCE(sh.QuickTypeID, 0) AS QuickTypeID
FROM shomarehhesabdari AS sh
LEFT JOIN shomarehkol_1 AS k ON k.ShCode = sh.ShType
WHERE sh.ShCode = @shRef
LIMIT 1", conn);
        hCmd.Parameters.AddWithValue("@shRef", shId);

        await using var hr = await hCmd.ExecuteReaderAsync();
        if (!await hr.ReadAsync()) return null;
        var header = ReadVoucherListItem(hr);
        // Each reader is closed before the next command, since a MySqlConnector connection allows
        // only one open reader at a time.
        await hr.CloseAsync();

        // Account code and title come from a LEFT JOIN, so a line whose account row is missing
        // still appears with empty code and title. Rows come back in NoLine order.
        await using var lCmd = new MySqlCommand(@"
SELECT
  l.NoLine, l.CodeTafzil,
  COALESCE(CONVERT(a.CodeTafsil, CHAR),'') AS CodeTafsil,
  COALESCE(a.DocTitle,'') AS DocTitle,
  l.Bed, l.Bes, l.CentercostID,
  c.ShName AS CenterName,
  COALESCE(l.Narr,'') AS Narr
FROM shomarehhesabdarilist AS l
LEFT JOIN tafsilfi AS a ON a.CodeTafsil = l.CodeTafzil
LEFT JOIN centercost AS c ON c.ShCode = l.CentercostID
WHERE l.Shomareh = @shRef
ORDER BY l.NoLine", conn);
        lCmd.Parameters.AddWithValue("@shRef", shId);
        await using var lr = await lCmd.ExecuteReaderAsync();
        var lines = new List<VoucherDetailLine>();
        while (await lr.ReadAsync())
        {
            // Cost center id and name may be null and are read through IsDBNull checks; the other
            // text columns are already coalesced in SQL.
            lines.Add(new VoucherDetailLine(
                lr.GetInt32("NoLine"), lr.GetInt32("CodeTafzil"), lr.GetString("CodeTafsil"), lr.GetString("DocTitle"),
                lr.GetDecimal("Bed"), lr.GetDecimal("Bes"),
                lr.IsDBNull(lr.GetOrdinal("CentercostID")) ? null : lr.GetInt32("CentercostID"),
                lr.IsDBNull(lr.GetOrdinal("CenterName")) ? null : lr.GetString("CenterName"),
                lr.GetString("Narr")));
        }
        await lr.CloseAsync();

        // Takes the newest row by takedate that links this voucher under its own EntrySource. When
        // none exists, both reg-head values stay null.
        await using var rCmd = new MySqlCommand(@"
SELECT er.SmahHesabdariTableID, er.RegHeadCode
FROM smahhesabdari_recive AS er
LEFT JOIN shomarehhesabdari AS sh ON sh.ShCode = er.ReciveID
WHERE er.ReciveName=@stype AND er.ReciveID=@shRef
ORDER BY er.takedate DESC LIMIT 1", conn);
        rCmd.Parameters.AddWithValue("@stype", header.EntrySource);
        rCmd.Parameters.AddWithValue("@shRef", shId);
        await using var rr = await rCmd.ExecuteReaderAsync();
        int? regHeadId = null;
        string? regHeadCode = null;
        if (await rr.ReadAsync())
        {
            regHeadId   = rr.GetInt32(0);
            regHeadCode = rr.GetString(1);
        }
        await rr.CloseAsync();

        int? centerId = null;
        string? centerName = null;
        // Returns the cost center of one line that has one. LIMIT 1 has no ORDER BY, so which
        // line's center is returned when lines differ is not fixed by the query.
        await using var cCmd = new MySqlCommand(@"
SELECT l.CentercostID, c.ShName FROM shomarehhesabdarilist AS l
LEFT JOIN centercost AS c ON c.ShCode = l.CentercostID
WHERE l.Shomareh=@shRef AND l.CentercostID IS NOT NULL LIMIT 1", conn);
        cCmd.Parameters.AddWithValue("@shRef", shId);
        await using var cr = await cCmd.ExecuteReaderAsync();
        if (await cr.ReadAsync())
        {
            centerId   = cr.IsDBNull(0) ? null : Convert.ToInt32(cr.GetValue(0));
            centerName = cr.IsDBNull(1) ? null : cr.GetString(1);
        }

        return new VoucherFull(header, lines, regHeadId, regHeadCode, centerId, centerName);
    }

    /// <summary>ثبت سند جدید + ردیف‌ها — یک تراکنش.</summary>
    public async Task<VoucherFull> CreateAsync(SaveAccountingVoucherRequest request, int userId, UserAccountingContext? ctx = null)
    {
        // Defaults write the cash box and cost centers into the request before validation, so the
        // validator sees the resolved values. Both steps run before the transaction opens.
        await ApplyAccountingDefaultsAsync(request, userId, ctx, null);

        var val = await validator.ValidateGeneralVoucherAsync(request, userId, null);
        // All validation messages are joined into one exception message.
        if (!val.IsValid) throw new InvalidOperationException(string.Join("؛ ", val.Errors.Select(e => e.Message)));

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            // The fiscal year is found from the voucher date inside the transaction; when there is
            // none, the exception rolls everything back.
            var fy = await VoucherValidationService.GetFiscalYearForDateAsync(conn, request.VoucherDate, tx)
                     ?? throw new InvalidOperationException("سال مالی برای تاریخ سند یافت نشد.");

            var baseCurrId = await GetBaseCurrencyIdAsync(conn, tx);
            // A base-currency voucher uses rate 1 whatever the request holds; otherwise the
            // request's rate is used as given.
            var isBase     = request.CurrencyID == baseCurrId;
            decimal rate   = isBase ? 1m : request.ExchangeRate;

            // ShType 2 is a payment; any other value is stored with the receipt source and the OR
            // prefix.
            string docType = request.ShType == 2 ? SourceManualPayment : SourceManualReceipt;
            string prefix  = request.ShType == 2 ? "OP" : "OR";

            // شماره عددی داخلی (PK جدید)
            long shRef = await AppSequence.NextLongAsync(conn, tx, "shomarehhesabdari");
            // MonCode comes from a per-prefix monthly sequence for the voucher date, drawn in the
            // same transaction as the key.
            var monCode = await AppSequence.NextMonthlyCodeAsync(conn, tx, prefix, request.VoucherDate);
            // A blank paper number is built from the prefix, the voucher year and the key padded
            // to five digits; key 42 on a receipt gives OR-<year>-00042. A given paper number is
            // trimmed.
            var noPaper = string.IsNullOrWhiteSpace(request.NoPaper)
                ? $"{prefix}-{request.VoucherDate.Year}-{shRef:D5}"
                : request.NoPaper.Trim();

            // IsQuickVoucher is derived from whether QuickTypeID is set. EntrySource and DocType
            // both take docType, and a new voucher starts as posted with Enterror 0.
            const string insSql = @"
INSERT INTO shomarehhesabdari
  (ShCode, MonCode, MDate, ShType, ISBASECURRENCY, EXCHANGE, BaseCurrencyID,
   DocType, ShNoCash, CentercostID, Narr,
   EnterrorCode, EntrySource, InputDate,
   Status, NoPaper, FISCALYEARID, Enterror, IsQuickVoucher, QuickTypeID)
VALUES
  (@monRef, @monCode, @mDate, @shType, @isBase, @exch, @baseCurrId,
   @docType, @cash, @center, @narr,
   @creator, @docType, CURDATE(),
   'posted', @noPaper, @fy, 0, @quickTypeId IS NOT NULL, @quickTypeId);
SELECT LAST_INSERT_ID();";

            await using var insH = new MySqlCommand(insSql, conn, tx);
            insH.Parameters.AddWithValue("@monRef",  shRef);
            insH.Parameters.AddWithValue("@monCode", monCode);
            insH.Parameters.AddWithValue("@mDate",   request.VoucherDate.Date);
            insH.Parameters.AddWithValue("@shType",  request.ShType);
            insH.Parameters.AddWithValue("@isBase",  isBase);
            insH.Parameters.AddWithValue("@exch",    rate);
            insH.Parameters.AddWithValue("@baseCurrId", baseCurrId);
            insH.Parameters.AddWithValue("@docType", docType);
            insH.Parameters.AddWithValue("@cash",    request.CashBoxAccountID);
            // Optional values that are null are sent as DBNull.Value.
            insH.Parameters.AddWithValue("@center",  (object?)request.CenterID ?? DBNull.Value);
            insH.Parameters.AddWithValue("@narr",    (object?)request.Notes ?? DBNull.Value);
            insH.Parameters.AddWithValue("@noPaper", noPaper);
            insH.Parameters.AddWithValue("@creator", userId);
            insH.Parameters.AddWithValue("@fy",      fy.FiscalYearID);
            insH.Parameters.AddWithValue("@quickTypeId", request.QuickTypeID ?? (object)DBNull.Value);
            // ShCode is the internal number drawn above; LAST_INSERT_ID does not report an explicit
            // key, so the voucher id is that number.
            await insH.ExecuteScalarAsync();
            var shId = (int)shRef;

            const string lineSql = @"
INSERT INTO shomarehhesabdarilist
  (Shomareh, Bed, Bes, VAHED, BaseCurrencyID, EXCHANGE,
   CodeTafzil, CentercostID, Narr)
VALUES
  (@shId, @bed, @bes, @vahed, @base, @exch, @coet, @center, @narr);";

            // Each request row becomes one line row and one ledger line. The running totals feed
            // the balancing cash-box line after the loop.
            var postLines = new List<JournalLinePosting>();
            decimal totalFC = 0m, totalBC = 0m;

            foreach (var line in request.Lines)
            {
                // The base-currency value is rounded to 7 decimals with Math.Round's default
                // banker's rounding; for example, 1.23456789 at rate 2 gives 2.4691358. Totals add
                // the rounded values, so the cash line equals the sum of the row lines.
                decimal lineBC = isBase ? line.Amount : Math.Round(line.Amount * rate, 7);
                totalFC += line.Amount;
                totalBC += lineBC;

                await using var insB = new MySqlCommand(lineSql, conn, tx);
                insB.Parameters.AddWithValue("@shId",   shId);
                // Bed takes the amount as entered and Bes its base-currency value, for both
                // receipts and payments.
                insB.Parameters.AddWithValue("@bed",    line.Amount);
                insB.Parameters.AddWithValue("@bes",    lineBC);
                insB.Parameters.AddWithValue("@vahed",  request.CurrencyID);
                insB.Parameters.AddWithValue("@base",   baseCurrId);
                insB.Parameters.AddWithValue("@exch",   rate);
                insB.Parameters.AddWithValue("@coet",   line.AccountID);
                insB.Parameters.AddWithValue("@center", (object?)line.CostCenterID ?? DBNull.Value);
                insB.Parameters.AddWithValue("@narr",   (object?)line.Notes ?? DBNull.Value);
                await insB.ExecuteNonQueryAsync();

                // Receipt rows are debited and payment rows credited in base currency. Foreign
                // amounts are filled only when the currency is not the base one, and stay null
                // otherwise.
                postLines.Add(new JournalLinePosting
                {
                    AccountID = line.AccountID,
                    DebitBC   = request.ShType == 1 ? lineBC : 0,
                    CreditBC  = request.ShType == 2 ? lineBC : 0,
                    DebitFC   = request.ShType == 1 && !isBase ? line.Amount : null,
                    CreditFC  = request.ShType == 2 && !isBase ? line.Amount : null,
                    CostCenterID = line.CostCenterID,
                    Notes     = line.Notes ?? request.Notes,
                });
            }

            // The cash box takes the opposite side for the totals, so the entry balances. For
            // example, a receipt with rows 10 and 4 at rate 2.5 debits 25 and 10 and credits the
            // cash box 35, with 14 in foreign currency.
            postLines.Add(new JournalLinePosting
            {
                AccountID    = request.CashBoxAccountID,
                DebitBC      = request.ShType == 2 ? totalBC : 0,
                CreditBC     = request.ShType == 1 ? totalBC : 0,
                DebitFC      = request.ShType == 2 && !isBase ? totalFC : null,
                CreditFC     = request.ShType == 1 && !isBase ? totalFC : null,
                CostCenterID = request.CenterID,
                Notes        = request.Notes,
            });

            // Posted with OR/OP mapped to ORA/OPA on the same connection and transaction, so a
            // posting failure also undoes the header and lines.
            await posting.CreateJournalEntryAsync(conn, tx,
                shId, docType, JournalPrefix(prefix), request.VoucherDate,
                request.CurrencyID, baseCurrId, rate,
                request.CenterID, request.Notes, userId, fy.FiscalYearID, postLines, SystemCodes.RegHeadStatusPosted);

            await tx.CommitAsync();
            // The re-read runs after commit on a new connection. A null result here means the read
            // failed even though the voucher was already committed.
            return await GetByIdAsync(shId) ?? throw new InvalidOperationException("سند ایجاد شد اما بازخوانی ناموفق بود.");
        }
        catch
        {
            // Any failure before commit undoes the header, lines and posting together, then
            // rethrows the original exception.
            await tx.RollbackAsync();
            throw;
        }
    }

    private async Task ApplyAccountingDefaultsAsync(
        SaveAccountingVoucherRequest request,
        int userId,
        UserAccountingContext? ctx,
        int? shId)
    {
        // Uses its own connection with no transaction and changes the request in place.
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // When the caller passes no context, one is resolved for the user for general documents.
        ctx ??= await AccountingDefaultsService.ResolveAsync(conn, null, userId, AccountingDocKind.General, true, true);

        int? storedCash = null;
        int? storedCenter = null;
        var storedLineCenters = new HashSet<int>();
        // For an existing voucher (shId > 0), the stored cash box and the cost centers already
        // used are read, so the defaults service can fall back to them.
        if (shId is > 0)
        {
            await using (var cmd = conn.CreateCommand(@"SELECT ShNoCash, CentercostID FROM shomarehhesabdari WHERE ShCode=@id LIMIT 1;", null))
            {
                cmd.Parameters.AddWithValue("@id", shId.Value);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    storedCash = r.IsDBNull(0) ? null : Convert.ToInt32(r.GetValue(0));
                    storedCenter = r.IsDBNull(1) ? null : Convert.ToInt32(r.GetValue(1));
                }
            }

            await using (var cmd = conn.CreateCommand(@"SELECT CentercostID FROM shomarehhesabdarilist WHERE Shomareh=@id AND CentercostID IS NOT NULL;", null))
            {
                cmd.Parameters.AddWithValue("@id", shId.Value);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    storedLineCenters.Add(Convert.ToInt32(r.GetValue(0)));
            }

            // The header's center joins the set, so a line reusing it counts as already stored.
            if (storedCenter.HasValue)
                storedLineCenters.Add(storedCenter.Value);
        }

        // The cash box is required, so the result is unwrapped with .Value; the header cost center
        // is optional and may stay null.
        request.CashBoxAccountID = (await AccountingDefaultsService.ApplyCashAsync(
                conn, null, ctx, request.CashBoxAccountID, storedCash, required: true))!.Value;
        request.CenterID = await AccountingDefaultsService.ApplyCostCenterAsync(
            conn, null, ctx, request.CenterID, storedCenter, required: false);

        // A null Lines list is treated as empty here.
        foreach (var line in request.Lines ?? new List<AccountingVoucherLineRequest>())
        {
            // A line's center falls back to the header's when it is not positive. That candidate
            // is passed as the stored value only if the voucher already used it; otherwise the
            // header center is passed. With stored centers {7}, a line with 7 passes 7 and a line
            // with 9 passes the header center.
            int? lineCandidate = line.CostCenterID is > 0 ? line.CostCenterID : request.CenterID;
            int? storedForLine = lineCandidate is int lc && storedLineCenters.Contains(lc) ? lc : null;
            line.CostCenterID = await AccountingDefaultsService.ApplyCostCenterAsync(
                conn, null, ctx, lineCandidate, storedForLine ?? request.CenterID, required: false);
        }
    }

    /// <summary>ویرایش سند موجود — معکوس‌سازی Ledger + جایگزینی کامل ردیف‌ها در یک تراکنش.</summary>
    public async Task<VoucherFull> UpdateAsync(int shId, SaveAccountingVoucherRequest request, int userId, UserAccountingContext? ctx = null)
    {
        // Passing shId makes the defaults fall back to the stored voucher's values and lets the
        // validator know which voucher is being edited.
        await ApplyAccountingDefaultsAsync(request, userId, ctx, shId);

        var val = await validator.ValidateGeneralVoucherAsync(request, userId, shId);
        if (!val.IsValid) throw new InvalidOperationException(string.Join("؛ ", val.Errors.Select(e => e.Message)));

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            var fy = await VoucherValidationService.GetFiscalYearForDateAsync(conn, request.VoucherDate, tx)
                     ?? throw new InvalidOperationException("سال مالی برای تاریخ سند یافت نشد.");

            var baseCurrId = await GetBaseCurrencyIdAsync(conn, tx);
            var isBase     = request.CurrencyID == baseCurrId;
            decimal rate   = isBase ? 1m : request.ExchangeRate;

            // خواندن مشخصات فعلی سند
            string storedSource;
            string storedStatus;
            int storedType;
            DateTime storedDate;
            bool storedQuick;
            // Source, status, type, date and quick flag are read inside the transaction, before
            // any change.
            await using (var cur = new MySqlCommand(
                @"SELECT COALESCE(EntrySource,'') AS EntrySource, COALESCE(Status,'posted') AS Status,
                         ShType, MDate, COALESCE(IsQuickVoucher,0) AS IsQuickVoucher
                  FROM shomarehhesabdari WHERE ShCode=@shRef LIMIT 1", conn, tx))
            {
                cur.Parameters.AddWithValue("@shRef", shId);
                await using var r = await cur.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("سند یافت نشد.");
                storedSource = r.GetString("EntrySource");
                storedType   = r.GetInt32("ShType");
                storedStatus = r.GetString("Status");
                storedDate   = r.GetDateTime("MDate");
                storedQuick  = Convert.ToInt32(r["IsQuickVoucher"]) == 1;
            }

            // A quick voucher must keep a QuickTypeID through an edit.
            if (storedQuick && request.QuickTypeID == null)
                throw new InvalidOperationException("انتخاب نوع حواله برای سند حواله‌ای الزامی است.");

            // Only manual, uncancelled vouchers whose type is unchanged may be edited. Because the
            // type cannot change, a prefix taken from the stored type matches the request.
            if (storedSource != SourceManualReceipt && storedSource != SourceManualPayment)
                throw new InvalidOperationException("فقط اسناد دستی با ثبت حسابداری امکان ویرایش دارند.");

            if (storedStatus is "cancel" or "reversed")
                throw new InvalidOperationException("سند ابطال‌شده قابل ویرایش نیست.");

            if (storedType != request.ShType)
                throw new InvalidOperationException("تغییر نوع سند (دریافت/پرداخت) پس از ثبت مجاز نیست.");

            // تعیین docType برای حساب‌داری
            string docType = storedSource;
            // The reversal below uses the stored source and stored date, so it targets the entry
            // as first posted, before the header is rewritten.
            string prefix  = storedType == 2 ? "OP" : "OR";

            // ابطال دفترهای قبلاً ثبت‌شده سند
            await posting.ReverseJournalEntryAsync(conn, tx,
                docType, shId, storedDate.Date, userId, "ویرایش سند");

            // جایگزینی سربرگ — ShCode (کلید اصلی) ثابت می‌ماند
            const string updHSql = @"
UPDATE shomarehhesabdari SET
  MDate=@mDate, ISBASECURRENCY=@isBase, EXCHANGE=@exch, BaseCurrencyID=@baseCurrId,
  ShNoCash=@cash, CentercostID=@center, Narr=@narr, NoPaper=@noPaper,
  FISCALYEARID=@fy, DocType=@docType, QuickTypeID=@quickTypeId
WHERE ShCode=@shRef";

            // ShCode stays the key. NoPaper is written as given, and no number is generated here
            // when it is blank.
            await using var updH = new MySqlCommand(updHSql, conn, tx);
            updH.Parameters.AddWithValue("@shRef",   shId);
            updH.Parameters.AddWithValue("@mDate",   request.VoucherDate.Date);
            updH.Parameters.AddWithValue("@isBase",  isBase);
            updH.Parameters.AddWithValue("@exch",    rate);
            updH.Parameters.AddWithValue("@baseCurrId", baseCurrId);
            updH.Parameters.AddWithValue("@cash",    request.CashBoxAccountID);
            updH.Parameters.AddWithValue("@center",  (object?)request.CenterID ?? DBNull.Value);
            updH.Parameters.AddWithValue("@narr",    (object?)request.Notes ?? DBNull.Value);
            updH.Parameters.AddWithValue("@noPaper", (object?)request.NoPaper ?? DBNull.Value);
            updH.Parameters.AddWithValue("@fy",      fy.FiscalYearID);
            updH.Parameters.AddWithValue("@docType", docType);
            updH.Parameters.AddWithValue("@quickTypeId", request.QuickTypeID ?? (object)DBNull.Value);
            await updH.ExecuteNonQueryAsync();

            // حذف ردیف‌های قدیمی و درج جایگزین
            await using var delB = new MySqlCommand(
                "DELETE FROM shomarehhesabdarilist WHERE Shomareh=@shRef", conn, tx);
            // Old lines are deleted and replaced wholesale. The new rows follow the same
            // base-currency and ledger rules as in CreateAsync.
            delB.Parameters.AddWithValue("@shRef", shId);
            await delB.ExecuteNonQueryAsync();

            const string lineSql = @"
INSERT INTO shomarehhesabdarilist
  (Shomareh, Bed, Bes, VAHED, BaseCurrencyID, EXCHANGE,
   CodeTafzil, CentercostID, Narr)
VALUES
  (@shId, @bed, @bes, @vahed, @base, @exch, @coet, @center, @narr);";

            var postLines = new List<JournalLinePosting>();
            decimal totalFC = 0m, totalBC = 0m;

            foreach (var line in request.Lines)
            {
                // The rounding and debit/credit sides match CreateAsync, so an edited voucher
                // posts like a new one.
                decimal lineBC = isBase ? line.Amount : Math.Round(line.Amount * rate, 7);
                totalFC += line.Amount;
                totalBC += lineBC;

                await using var insB = new MySqlCommand(lineSql, conn, tx);
                insB.Parameters.AddWithValue("@shId",   shId);
                insB.Parameters.AddWithValue("@bed",    line.Amount);
                insB.Parameters.AddWithValue("@bes",    lineBC);
                insB.Parameters.AddWithValue("@vahed",  request.CurrencyID);
                insB.Parameters.AddWithValue("@base",   baseCurrId);
                insB.Parameters.AddWithValue("@exch",   rate);
                insB.Parameters.AddWithValue("@coet",   line.AccountID);
                insB.Parameters.AddWithValue("@center", (object?)line.CostCenterID ?? DBNull.Value);
                insB.Parameters.AddWithValue("@narr",   (object?)line.Notes ?? DBNull.Value);
                await insB.ExecuteNonQueryAsync();

                postLines.Add(new JournalLinePosting
                {
                    AccountID = line.AccountID,
                    DebitBC   = request.ShType == 1 ? lineBC : 0,
                    CreditBC  = request.ShType == 2 ? lineBC : 0,
                    DebitFC   = request.ShType == 1 && !isBase ? line.Amount : null,
                    CreditFC  = request.ShType == 2 && !isBase ? line.Amount : null,
                    CostCenterID = line.CostCenterID,
                    Notes     = line.Notes ?? request.Notes,
                });
            }

            postLines.Add(new JournalLinePosting
            {
                AccountID    = request.CashBoxAccountID,
                DebitBC      = request.ShType == 2 ? totalBC : 0,
                CreditBC     = request.ShType == 1 ? totalBC : 0,
                DebitFC      = request.ShType == 2 && !isBase ? totalFC : null,
                CreditFC     = request.ShType == 1 && !isBase ? totalFC : null,
                CostCenterID = request.CenterID,
                Notes        = request.Notes,
            });

            // The new entry is posted in the same transaction as its reversal, so either both are
            // kept or neither is.
            await posting.CreateJournalEntryAsync(conn, tx,
                shId, docType, JournalPrefix(prefix), request.VoucherDate,
                request.CurrencyID, baseCurrId, rate,
                request.CenterID, request.Notes, userId, fy.FiscalYearID, postLines, SystemCodes.RegHeadStatusPosted);

            await tx.CommitAsync();
            return await GetByIdAsync(shId) ?? throw new InvalidOperationException("سند ویرایش شد اما بازخوانی ناموفق بود.");
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>ابطال سند دستی: برگشت ثبت‌های دفتر و علامت‌گذاری سربرگ به‌عنوان ابطال‌شده.</summary>
    public async Task CancelAsync(int shId, int userId, string reason)
    {
        // The checks run outside any transaction; only the ledger reversal and the status update
        // are transactional.
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        string src;
        await using (var chkCmd = new MySqlCommand(
            "SELECT COALESCE(EntrySource,''), COALESCE(Status,'posted'), FISCALYEARID FROM shomarehhesabdari WHERE ShCode=@shRef LIMIT 1", conn))
        {
            chkCmd.Parameters.AddWithValue("@shRef", shId);
            await using var r = await chkCmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException("سند یافت نشد.");
            src        = r.GetString(0);
            var status = r.GetString(1);
            var fyId   = r.GetInt32(2);
            await r.CloseAsync();

            // Returning without error for an already reversed voucher means a repeated cancel does
            // nothing.
            if (status == "reversed") return; // already done
            if (src != SourceManualReceipt && src != SourceManualPayment)
                throw new InvalidOperationException("فقط اسناد دستی با ثبت حسابداری امکان ابطال دارند.");

            // بررسی قفل سال مالی
            await using var fyCmd = new MySqlCommand("SELECT COALESCE(YearStatus,0) FROM mfyear WHERE FISCALYEARID=@fyId LIMIT 1", conn);
            // A fiscal year with YearStatus 1 blocks cancellation. A missing year row reads as 0
            // and does not block it.
            fyCmd.Parameters.AddWithValue("@fyId", fyId);
            if (Convert.ToInt32(await fyCmd.ExecuteScalarAsync() ?? 0) == 1)
                throw new InvalidOperationException("امکان ابطال سند در سال مالی بسته‌شده وجود ندارد.");
        }

        // The reversal is dated today rather than at the voucher date, and its note is a fixed
        // label followed by the given reason.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // ابطال دفترهای ثبت‌شده
            await posting.ReverseJournalEntryAsync(conn, tx, src, shId, DateTime.Today, userId, "ابطال سند دستی: " + reason);

            // mark header as reversed
            const string updSql = @"
UPDATE shomarehhesabdari
SET Status='reversed', Enterror=@eCode, CancelReason=@reason
WHERE ShCode=@shRef";
            // Enterror receives the cancelling user and CancelReason the reason; the header and
            // lines stay in place.
            await using var updCmd = new MySqlCommand(updSql, conn, tx);
            updCmd.Parameters.AddWithValue("@shRef",   shId);
            updCmd.Parameters.AddWithValue("@eCode",   userId);
            updCmd.Parameters.AddWithValue("@reason",  reason);
            await updCmd.ExecuteNonQueryAsync();

            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>حذف سند دستی ابطال‌نشده — برگشت ثبت‌های دفتر و حذف کامل سربرگ و ردیف‌ها.</summary>
    public async Task DeleteAsync(int shId, int userId)
    {
        // Quick vouchers are refused before any other check, and a cancel or reversed status is
        // refused too, unlike in CancelAsync.
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        string src;
        await using (var chkCmd = new MySqlCommand(
            "SELECT COALESCE(EntrySource,''), COALESCE(Status,'posted'), FISCALYEARID, COALESCE(IsQuickVoucher,0) AS IsQuickVoucher FROM shomarehhesabdari WHERE ShCode=@shRef LIMIT 1", conn))
        {
            chkCmd.Parameters.AddWithValue("@shRef", shId);
            await using var r = await chkCmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException("سند یافت نشد.");
            src        = r.GetString(0);
            var status = r.GetString(1);
            var fyId   = r.GetInt32(2);
            var isQuick = Convert.ToInt32(r["IsQuickVoucher"]) == 1;
            await r.CloseAsync();

            if (isQuick) throw new InvalidOperationException("اسناد حواله‌ای قابل حذف مستقیم نیستند.");
            if (status is "cancel" or "reversed")
                throw new InvalidOperationException("فقط اسناد خام قبل از ثبت حسابداری قابل حذف هستند.");
            if (src != SourceManualReceipt && src != SourceManualPayment)
                throw new InvalidOperationException("فقط اسناد دستی با ثبت حسابداری امکان حذف دارند.");
        }

        // Ledger reversal runs first, then the lines, then the header, all in one transaction; the
        // lines go before the header they point to.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            await posting.ReverseJournalEntryAsync(conn, tx,
                src, shId, DateTime.Today, userId,
                "حذف سند خام قرامول");

            await using var delLines = new MySqlCommand(
                "DELETE FROM shomarehhesabdarilist WHERE Shomareh=@shRef", conn, tx);
            delLines.Parameters.AddWithValue("@shRef", shId);
            await delLines.ExecuteNonQueryAsync();

            await using var delHead = new MySqlCommand(
                "DELETE FROM shomarehhesabdari WHERE ShCode=@shRef", conn, tx);
            delHead.Parameters.AddWithValue("@shRef", shId);
            await delHead.ExecuteNonQueryAsync();

            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Appends A to the voucher prefix to form the journal prefix, so OR becomes ORA and OP becomes
    /// OPA.
    /// </summary>
    private static string JournalPrefix(string voucherPrefix) =>
        voucherPrefix == "OR" ? "ORA" :
        voucherPrefix == "OP" ? "OPA" :
        voucherPrefix + "A";

    /// <summary>
    /// The base currency id is read within the caller's transaction.
    /// </summary>
    private static Task<int> GetBaseCurrencyIdAsync(MySqlConnection conn, MySqlTransaction tx)
        => BaseCurrency.ResolveIdAsync(conn, tx);

    // ── Private helpers ──────────────────────────────────────────────────────

    private static VoucherListItem ReadVoucherListItem(MySqlDataReader r)
    {
        // Shared by the list and single-voucher queries, so both SELECTs must return every column
        // read here under these names.
        var type = r.GetInt32("ShType");
        var status = r.GetString("Status");
        var shRef = r.GetInt32("ShCode");
        // Type text prefers the joined name, then the fixed label, then a generated label with the
        // number; type 3 with no joined name gets the generated one.
        var typeLabel = TypeLabels.GetValueOrDefault(type, $"نوع {type}");
        var typeName = r.GetString("TypeName");
        var statusLabel = StatusLabels.GetValueOrDefault(status, status);

        // The list query carries no cash box id, currency or user, so those stay empty here.
        return new VoucherListItem(
            shRef, shRef, r.GetString("MonCode"), r.GetDateTime("MDate"), type,
            typeName.Length > 0 ? typeName : typeLabel, r.GetString("EntrySource"),
            0, null, r.GetString("CashBoxName"),
            r.GetDecimal("TotalBed"), r.GetDecimal("TotalBes"), 0, "", r.GetDecimal("Exchange"),
            r.GetString("Narr"), r.GetString("NoPaper"), status, statusLabel, null, null);
    }

    /// <summary>
    /// Each part starts with AND because the caller's WHERE already holds the EntrySource
    /// condition.
    /// </summary>
    private static WhereClause BuildWhere(DateTime? from, DateTime? to, int? type, string? status, string? q, int? userId)
    {
        var parts = new List<string>();
        if (from.HasValue) parts.Add("AND sh.MDate >= @from");
        if (to.HasValue)   parts.Add("AND sh.MDate <= @to");
        if (type.HasValue) parts.Add("AND sh.ShType = @type");
        if (userId.HasValue) parts.Add("AND sh.EnterrorCode = @userId");
        if (!string.IsNullOrWhiteSpace(status))
            parts.Add("AND COALESCE(sh.Status,'posted') = @status");
        if (!string.IsNullOrWhiteSpace(q))
            parts.Add("AND (sh.NoPaper LIKE @q OR sh.Narr LIKE @q OR k.ShName LIKE @q OR CONVERT(sh.MonCode, CHAR) LIKE @q OR CONVERT(sh.ShCode, CHAR) LIKE @q)");
        return new WhereClause(string.Join(" ", parts));
    }

    private static void AddParams(MySqlCommand cmd, DateTime? from, DateTime? to, int? type,
        string? status, string? q, int? userId)
    {
        // Dates are cut to their date part. Since vouchers store MDate as a date, the to bound
        // includes that whole day.
        if (from.HasValue) cmd.Parameters.AddWithValue("@from", from.Value.Date);
        if (to.HasValue)   cmd.Parameters.AddWithValue("@to",   to.Value.Date);
        if (type.HasValue) cmd.Parameters.AddWithValue("@type",  type.Value);
        if (userId.HasValue) cmd.Parameters.AddWithValue("@userId", userId.Value);
        if (!string.IsNullOrWhiteSpace(status)) cmd.Parameters.AddWithValue("@status", status.Trim());
        // Search text is trimmed and wrapped in %, so " ab " becomes "%ab%".
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", $"%{q.Trim()}%");
    }

    /// <summary>
    /// Holds the joined clause text, which is empty when no filter is set.
    /// </summary>
    private record WhereClause(string Clause);
}
