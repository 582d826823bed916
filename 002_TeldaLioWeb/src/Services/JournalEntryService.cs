/*
 * Stores and reads journal entries in MySQL: a header row in jour_reghead with its lines in
 * jour_regline. The class offers paged search, loading one entry with its lines, create, update,
 * delete, reversal and status change, plus lookups for accounts, fiscal years and exchange rates.
 * Create and update first validate and normalise the request through the validator, then run one
 * transaction that checks the fiscal year, runs the cash-box guard for Confirmed or Reserved
 * entries, resolves cost centers, and writes the header and then its lines. After commit, the
 * entry is reloaded through GetByIdAsync on a new connection and an audit record is written.
 * Reversal runs inside the same transaction pattern but hands the posting work to the posting
 * service.
 */
using System.Text;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class JournalEntryService
{
    /// <summary>
    /// Connection source; each public method creates and opens its own connection rather than
    /// sharing one.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Runs before create, update and delete; its normalised request replaces the caller's request
    /// before anything is written.
    /// </summary>
    private readonly JournalEntryValidationService _validator;
    /// <summary>
    /// Written only after a transaction has committed, so an audit entry is never recorded for
    /// changes that were rolled back.
    /// </summary>
    private readonly AuditLogService _auditLog;
    /// <summary>
    /// Used only by ReverseAsync, which passes in its own connection and transaction so the
    /// reversal commits or rolls back with the status check.
    /// </summary>
    private readonly AccountingPostingService _posting;

    public JournalEntryService(
        MelroliaConnectionFactory db,
        JournalEntryValidationService validator,
        AuditLogService auditLog,
        AccountingPostingService posting)
    {
        _db = db;
        _validator = validator;
        _auditLog = auditLog;
        _posting = posting;
    }

    // ── type/status helpers ──────────────────────────────────────────────────
    private const string RegTypeManual  = "JE";
    /// <summary>
    /// Also serves as the StatusLabels key for entries in their initial state.
    /// </summary>
    private const string DefaultStatus  = "Draft";
    public const string StatusConfirmed = "Confirmed";
    /// <summary>
    /// Re-exposes the validator's value under this class, so callers comparing against either
    /// constant test the same text.
    /// </summary>
    public const string StatusFinal     = JournalEntryValidationService.StatusFinal;

    /// <summary>
    /// Entry type number to display label, read by ReadListItem; a type missing here gets a label
    /// built from its number instead of failing.
    /// </summary>
    private static readonly Dictionary<int, string> TypeLabels = new()
    {
        [1]="سند مالی", [2]="سند حسابداری", [3]="C", [6]="E",
        [7]="تنزیل", [8]="D", [9]="F", [10]="O", [11]="چک",
        [71]="I", [72]="J", [73]="K", [74]="L", [75]="M", [76]="N", [77]="Q",
    };

    /// <summary>
    /// Stored status to display label; a status missing here is shown as its raw stored text.
    /// </summary>
    private static readonly Dictionary<string, string> StatusLabels = new()
    {
        [DefaultStatus] = "پیش‌نویس",
        ["Confirmed"]   = "تأیید نهایی",
        ["Reversed"]    = "وری‌ژن شده",
    };

    /// <summary>
    /// Code prefix per entry type for GenerateCodeAsync; for example, type 7 gives "TZ", and any
    /// type not listed falls back to "ML", the same prefix as type 3.
    /// </summary>
    private static string TypePrefix(int type) => type switch
    {
        1    => "SF", 2 => "1",  3 => "ML", 6 => "HM",
        7    => "TZ", 8 => "DF", 9 => "DH", 10 => "FC",
        11   => "CH", 71 => "PR", 72 => "S",  73 => "CUR",
        74   => "F4", 75 => "FS", 76 => "J",  77 => "W",
        _    => "ML",
    };

    // ── allowed status transitions ────────────────────────────────────────────
    private static readonly Dictionary<string, HashSet<string>> AllowedTransitions = new()
    {
        ["Draft"]     = new HashSet<string> { "Confirmed" },
        ["Confirmed"] = new HashSet<string> { },
    };

    // ── 1. Search ─────────────────────────────────────────────────────────────
    public async Task<JournalEntrySearchResult> SearchAsync(
        DateTime? from, DateTime? to,
        int? entryType, string? status,
        int? accountId, int? currencyId, int? userId, int? centerId,
        string? q, int page = 1, int pageSize = 30)
    {
        // A page of 0 or below becomes page 1, so the offset below is never negative.
        page     = Math.Max(1, page);
        // Keeps page size between 5 and 100; for example, 500 becomes 100 and 2 becomes 5.
        pageSize = Math.Clamp(pageSize, 5, 100);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The same WHERE text feeds both the count query and the data query, so the total and the
        // page always use the same filter.
        var where = BuildSearchWhere(from, to, entryType, status, accountId, currencyId, userId, centerId, q);

        // The header is joined to its lines so line filters can apply; DISTINCT counts each header
        // once, because a header with three lines would otherwise count three times.
        var countSql = $"SELECT COUNT(DISTINCT h.RegHeadID) " +
                       $"FROM jour_reghead h JOIN jour_regline l ON l.RegHeadID=h.RegHeadID " +
                       $"{where.Clause}";
        await using var countCmd = new MySqlCommand(countSql, conn);
        // Parameters belong to one command, so the full filter set is added again to each of the
        // two commands.
        AddSearchParams(countCmd, where, from, to, entryType, status, accountId, currencyId, userId, centerId, q);
        // A null scalar is read as a total of 0.
        var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

        // The list query, the filter, the ordering and the LIMIT/OFFSET placeholders are put
        // together into one statement.
        var dataSql = $"{ListSelect}{where.Clause} {ListOrderBy} {Paging}";
        await using var dataCmd = new MySqlCommand(dataSql, conn);
        AddSearchParams(dataCmd, where, from, to, entryType, status, accountId, currencyId, userId, centerId, q);
        dataCmd.Parameters.AddWithValue("@pageSize", pageSize);
        // Offset skips the earlier pages; for example, page 3 with size 30 skips 60 headers.
        dataCmd.Parameters.AddWithValue("@offset", (page - 1) * pageSize);

        await using var r = await dataCmd.ExecuteReaderAsync();
        var items = new List<JournalEntryListItem>();
        while (await r.ReadAsync())
            items.Add(ReadListItem(r));

        // The total counts all matching headers, while items holds only the current page.
        return new JournalEntrySearchResult(items, total, page, pageSize);
    }

    // ── 2. Get by ID ──────────────────────────────────────────────────────────
    public async Task<JournalEntryFull?> GetByIdAsync(int regHeadId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The header is read first; if no row exists the method returns null and no line query
        // runs.
        await using var hCmd = new MySqlCommand(ListSingle, conn);
        hCmd.Parameters.AddWithValue("@id", regHeadId);
        await using var hr = await hCmd.ExecuteReaderAsync();
        if (!await hr.ReadAsync()) return null;
        var header = ReadListItem(hr);
        // A connection can hold only one open reader at a time, so the header reader must close
        // before the line query runs on the same connection.
        await hr.CloseAsync();

        await using var lCmd = new MySqlCommand(ListLinesByHeadId, conn);
        lCmd.Parameters.AddWithValue("@id", regHeadId);
        await using var lr = await lCmd.ExecuteReaderAsync();
        var lines = new List<JournalLineItem>();
        while (await lr.ReadAsync())
            lines.Add(ReadLineItem(lr));

        return new JournalEntryFull(header, lines);
    }

    // ── 3. Create ─────────────────────────────────────────────────────────────
    public async Task<JournalEntryFull> CreateAsync(
        SaveJournalEntryRequest request, int userId, bool canOverrideExchangeRate,
        UserAccountingContext? ctx = null)
    {
        // Errors stop the create; warnings do not. From here on, the normalised request is used
        // instead of the caller's.
        var (validation, request2) = await _validator.ValidateAndNormalizeAsync(request, userId, canOverrideExchangeRate);
        ThrowIfInvalid(validation);
        request = request2;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Everything from the fiscal-year check to the last line insert is in one transaction, so
        // a failure at any step leaves no partial header or lines.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The fiscal year is chosen by entry date; a date outside every defined year stops the
            // create.
            var fy = await JournalEntryValidationService.GetFiscalYearForDateAsync(conn, request.EntryDate, tx)
                ?? throw new InvalidOperationException("سالی برای این تاریخ تعریف نشده است.");
            await FiscalYearScope.EnsureWritableAsync(conn, tx, fy.FiscalYearID, request.EntryDate, FiscalYearScope.Action.Create);
            // The cash-box guard runs only when the entry is saved as Confirmed or Reserved;
            // drafts skip it.
            if (request.Status is "Confirmed" or "Reserved")
                await CashBoxGuard.EnsureAsync(conn, tx,
                    request.Lines.Select(l => (l.AccountID, l.DebitBC, l.CreditBC)), "تایید");
            // Cost centers are resolved before any insert, so both the header and each line are
            // written with the resolved ids.
            request = await ApplyCostCentersAsync(conn, tx, request, userId, ctx);
            // The reference number and the per-type monthly code are both drawn inside the
            // transaction.
            var headRef  = await GenerateRefAsync(conn, tx);
            var headCode = await GenerateCodeAsync(conn, tx, request.EntryType, request.EntryDate);

            await using var insert = new MySqlCommand(InsertHeader, conn, tx);
            FillHeaderParams(insert, headRef, headCode, request, userId, fy.FiscalYearID);
            // The header insert returns the new RegHeadID as a scalar, and the line rows then
            // refer to it.
            var newId = Convert.ToInt32(await insert.ExecuteScalarAsync());

            await InsertLinesAsync(conn, tx, newId, request.Lines,
                request.CurrencyID, request.BaseCurrencyID, request.ExchangeRate, request.CenterID);

            await tx.CommitAsync();

            // Reloads through GetByIdAsync, which opens its own connection; it runs after commit
            // so the committed rows are visible.
            var entry = await GetByIdAsync(newId)
                ?? throw new InvalidOperationException("خطا در بازیابی رکورد ایجاد شده.");

            // The audit payload is the request after normalisation and cost-center resolution, not
            // the raw input.
            await _auditLog.LogAsync("Create", "JournalEntry", newId.ToString(),
                entry.Header.RegHeadCode, null, request); // request already includes CostCenterID after ApplyCostCenter
            return entry;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    // ── 4. Update ─────────────────────────────────────────────────────────────
    public async Task<JournalEntryFull> UpdateAsync(
        int regHeadId, SaveJournalEntryRequest request, int userId, bool canOverrideExchangeRate,
        UserAccountingContext? ctx = null)
    {
        // Same validation as create, but the entry id is also passed to the validator.
        var (validation, request2) = await _validator.ValidateAndNormalizeAsync(request, userId, canOverrideExchangeRate, regHeadId);
        ThrowIfInvalid(validation);
        request = request2;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            var fy = await JournalEntryValidationService.GetFiscalYearForDateAsync(conn, request.EntryDate, tx)
                ?? throw new InvalidOperationException("سالی برای این تاریخ تعریف نشده است.");
            // A closed fiscal year rejects the edit before the writable-scope check runs.
            if (fy.IsClosed)
                throw new InvalidOperationException($"سال مالی «{fy.Name}» بسته است. ویرایش مجاز نیست.");
            // Uses the same Action.Create check that CreateAsync uses.
            await FiscalYearScope.EnsureWritableAsync(conn, tx, fy.FiscalYearID, request.EntryDate, FiscalYearScope.Action.Create);
            if (request.Status is "Confirmed" or "Reserved")
                await CashBoxGuard.EnsureAsync(conn, tx,
                    request.Lines.Select(l => (l.AccountID, l.DebitBC, l.CreditBC)), "تایید");
            // Passing the id lets cost centers already stored on this entry's header and lines
            // count as existing values.
            request = await ApplyCostCentersAsync(conn, tx, request, userId, ctx, regHeadId);

            // Parameter names must match the placeholders in UpdateHeader; optional fields go in
            // as DBNull when null.
            await using var upd = new MySqlCommand(UpdateHeader, conn, tx);
            upd.Parameters.AddWithValue("@regHeadId", regHeadId);
            upd.Parameters.AddWithValue("@date",        request.EntryDate);
            upd.Parameters.AddWithValue("@type",        request.EntryType);
            upd.Parameters.AddWithValue("@status",      request.Status);
            upd.Parameters.AddWithValue("@notes",       request.Notes ?? (object)DBNull.Value);
            upd.Parameters.AddWithValue("@currencyId",      request.CurrencyID);
            upd.Parameters.AddWithValue("@baseCurrencyId",  request.BaseCurrencyID);
            upd.Parameters.AddWithValue("@exchangeRate",    request.ExchangeRate);
            upd.Parameters.AddWithValue("@rateDate",        request.RateDate      ?? (object)DBNull.Value);
            upd.Parameters.AddWithValue("@rateType",        request.RateType      ?? (object)DBNull.Value);
            upd.Parameters.AddWithValue("@rateSource",      request.RateSource    ?? (object)DBNull.Value);
            upd.Parameters.AddWithValue("@exchangeRateId",  request.ExchangeRateID ?? (object)DBNull.Value);
            upd.Parameters.AddWithValue("@centerId",        request.CenterID ?? (object)DBNull.Value);
            upd.Parameters.AddWithValue("@fiscalYearId",   fy.FiscalYearID);

            var affected = await upd.ExecuteNonQueryAsync();
            // Zero affected rows throws, and the catch then rolls back, so no line is deleted.
            if (affected == 0)
                throw new InvalidOperationException("رکورد بروزرسانی نشد.");

            // Lines are replaced as a whole: all old lines are deleted and the request's lines are
            // inserted again, with row numbers starting again at 1.
            await using var del = new MySqlCommand(DeleteLinesByHeadId, conn, tx);
            del.Parameters.AddWithValue("@id", regHeadId);
            await del.ExecuteNonQueryAsync();

            await InsertLinesAsync(conn, tx, regHeadId, request.Lines,
                request.CurrencyID, request.BaseCurrencyID, request.ExchangeRate, request.CenterID);

            await tx.CommitAsync();

            var entry = await GetByIdAsync(regHeadId)
                ?? throw new InvalidOperationException("خطا در بازیابی رکورد بروزرسانی شده.");

            await _auditLog.LogAsync("Update", "JournalEntry", regHeadId.ToString(),
                entry.Header.RegHeadCode, null, request);
            return entry;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    // ── 5. Delete ─────────────────────────────────────────────────────────────
    public async Task<JournalDeleteResult> DeleteAsync(int regHeadId)
    {
        // The validator runs before the connection opens and outside the transaction below.
        await _validator.ValidateDeleteAsync(regHeadId);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The code is read before the delete so the audit record can still name the entry; it
            // stays empty when the column is null.
            var code = "";
            await using var getCode = new MySqlCommand(
                "SELECT RegHeadCode FROM jour_reghead WHERE RegHeadID=@id", conn, tx);
            getCode.Parameters.AddWithValue("@id", regHeadId);
            var c = await getCode.ExecuteScalarAsync();
            if (c != null && c != DBNull.Value) code = c.ToString() ?? "";

            await using var del = new MySqlCommand(DeleteHeaderById, conn, tx);
            del.Parameters.AddWithValue("@id", regHeadId);
            // Zero deleted rows throws, and the transaction is rolled back.
            if (await del.ExecuteNonQueryAsync() == 0)
                throw new InvalidOperationException("رکورد حذف نشد.");

            await tx.CommitAsync();
            // The audit is written after commit, with no before or after payload, only a note.
            await _auditLog.LogAsync("Delete", "JournalEntry", regHeadId.ToString(),
                code, null, null, notes: $"حذف سند جرنال شماره {regHeadId}");
            return new JournalDeleteResult("Deleted", "سند با موفقیت حذف شد.");
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    // ── 6. Reverse ────────────────────────────────────────────────────────────
    public async Task<JournalEntryListItem> ReverseAsync(int regHeadId, int userId, string? reason)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        // Declared outside the try because it is needed after commit to reload the reversal entry.
        int reversalId;
        try
        {
            string srcStatus;
            await using var src = new MySqlCommand(
                "SELECT RegHeadStatus FROM jour_reghead WHERE RegHeadID=@id", conn, tx);
            src.Parameters.AddWithValue("@id", regHeadId);
            // A missing row, or a status that does not come back as a string, is reported as not
            // found.
            srcStatus = (await src.ExecuteScalarAsync() as string) ?? throw new InvalidOperationException("سند یافت نشد.");

            // Only the two status texts tested here allow reversal; any other status, Draft
            // included, is rejected before the posting service runs.
            if (srcStatus != "Confirmed" && srcStatus != "تایید")
                throw new InvalidOperationException("فقط اسناد تأیید شده قابل وری‌ژن هستند.");

            // Delegate full reversal logic to AccountingPostingService
            reversalId = await _posting.ReverseByHeadIdAsync(
                conn, tx, regHeadId, DateTime.Today, userId,
                !string.IsNullOrWhiteSpace(reason) ? $"وری‌ژن سند {regHeadId} — {reason.Trim()}" : null);

            // Commit covers the reversal rows written by the posting service, because they used
            // this connection and transaction.
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }

        // Fetch the new reversal entry for response
        var full = await GetByIdAsync(reversalId)
            ?? throw new InvalidOperationException("خطا در بازیابی سند وری‌ژن.");

        // The audit is filed under the source entry's id, and the reversal entry's id and the
        // reason go in the notes; the method returns the reversal entry's header.
        await _auditLog.LogAsync("Update", "JournalEntry", regHeadId.ToString(),
            full.Header.RegHeadCode, null, null,
            notes: $"سند معکوس: {reversalId} — دلیل: {reason}");
        return full.Header;
    }

    // ── 7. ChangeStatus ──────────────────────────────────────────────────────
    public async Task<JournalEntryListItem> ChangeStatusAsync(int regHeadId, string newStatus, int userId)
    {
        // No transaction is used; the conditional UPDATE below guards against a status changed by
        // someone else in the meantime.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Deactivated is read through COALESCE, so a null value counts as 0, meaning active.
        await using var getCmd = new MySqlCommand(
            "SELECT RegHeadStatus, COALESCE(Deactivated,0) AS Deactivated, RegHeadCentralized, FiscalYearID, RegHeadDate " +
            "FROM jour_reghead WHERE RegHeadID=@id", conn);
        getCmd.Parameters.AddWithValue("@id", regHeadId);
        await using var r = await getCmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException("سند یافت نشد.");

        var current      = r.GetString("RegHeadStatus");
        var deactivated  = r.GetInt32("Deactivated") == 1;
        // A null centralized flag counts as not centralized.
        var centralized  = !r.IsDBNull(r.GetOrdinal("RegHeadCentralized")) && r.GetInt32("RegHeadCentralized") == 1;
        // A null fiscal year becomes 0 and is passed to the writable-scope check as 0.
        var fiscalYearId = r.IsDBNull(r.GetOrdinal("FiscalYearID")) ? 0 : r.GetInt32("FiscalYearID");
        var entryDate    = r.GetDateTime("RegHeadDate");
        // Closes the reader before any other command runs on this connection.
        await r.CloseAsync();

        // Deactivated, Reserved and Reversed entries are all refused before the transition table
        // is checked.
        if (deactivated || current is "Reserved" or "Reversed")
            throw new InvalidOperationException("سند غیرفعال را نمی‌توان تغییر داد.");
        if (centralized)
            throw new InvalidOperationException("سند مرکزی را نمی‌توان تغییر داد.");
        // A Confirmed source status is refused here with its own message, before the transition
        // table is checked.
        if (current == "Confirmed")
            throw new InvalidOperationException("سند تأیید شده را نمی‌توان به پیش‌نویس بازگرداند.");

        // The source status must be a key in AllowedTransitions and the target must be in its set;
        // for example, Draft to Reversed fails, and the message uses display labels where they
        // exist.
        if (!AllowedTransitions.TryGetValue(current, out var allowed) || !allowed.Contains(newStatus))
            throw new InvalidOperationException(
                $"امکان تغییر از {StatusLabels.GetValueOrDefault(current, current)} به {StatusLabels.GetValueOrDefault(newStatus, newStatus)} وجود ندارد.");

        // Moving to Confirmed or Reserved needs the same fiscal-year and cash-box checks that
        // create and update use.
        if (newStatus is "Confirmed" or "Reserved")
        {
            await FiscalYearScope.EnsureWritableAsync(conn, null, fiscalYearId, entryDate, FiscalYearScope.Action.Create);
            // The line amounts are read as the debit and credit tuples the guard expects: the
            // total column as debit and the discount column as credit.
            var cbCheck = new List<(int AccountID, decimal DebitBC, decimal CreditBC)>();
            await using var lineCmd = new MySqlCommand(
                "SELECT RegLine_FinanceAccountsRelatedID_FK, RegLineAmountTotalBC, RegLineAmountDiscountBC " +
                "FROM jour_regline WHERE RegLineRegHeadID_FK=@id", conn);
            lineCmd.Parameters.AddWithValue("@id", regHeadId);
            await using var lr = await lineCmd.ExecuteReaderAsync();
            while (await lr.ReadAsync())
                cbCheck.Add((lr.GetInt32(0), lr.GetDecimal(1), lr.GetDecimal(2)));
            // The guard runs its own commands on this connection, so the reader is closed first.
            await lr.CloseAsync();
            // Passes a null transaction because this method runs without one.
            await CashBoxGuard.EnsureAsync(conn, null, cbCheck, "تایید");
        }

        // Optimistic update: the WHERE requires the status read earlier, so if another request
        // changed it first, no row matches.
        await using var cmd = new MySqlCommand(
            "UPDATE jour_reghead SET RegHeadStatus=@status WHERE RegHeadID=@id AND RegHeadStatus=@old", conn);
        cmd.Parameters.AddWithValue("@status", newStatus);
        cmd.Parameters.AddWithValue("@id", regHeadId);
        cmd.Parameters.AddWithValue("@old", current);
        // Zero rows here means the status changed between the read and the update.
        if (await cmd.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException("رکورد بروزرسانی نشد؛ ممکن است وضعیت سند تغییر کرده باشد.");

        // Reloads after the update to return the current header with its code for the audit.
        var entry = await GetByIdAsync(regHeadId)
            ?? throw new InvalidOperationException("خطا در بازیابی رکورد بروزرسانی شده.");

        await _auditLog.LogAsync("Update", "JournalEntry", regHeadId.ToString(),
            entry.Header.RegHeadCode, null, null,
            notes: $"تغییر وضعیت سند: {current} ← {newStatus}");
        return entry.Header;
    }

    // ── 8. Search accounts (for autocomplete) ─────────────────────────────────
    private static int? ScopeRootCatCode(string? scope) => scope?.Trim().ToLowerInvariant() switch
    {
        "case" or "cash" or "bank" => 132,
        "ticket"                   => 232,
        _                          => null,
    };

    public async Task<IReadOnlyList<AccountLookupItem>> SearchAccountsAsync(string? q, int top = 50, string? scope = null)
    {
        // Only the recognised scope words map to a root category; a null or unknown scope gives no
        // category filter.
        var rootCatCode = ScopeRootCatCode(scope);
        // The recursive CTE starts at the root category and adds each child through CatParentCode,
        // so the filter covers the whole subtree.
        var scopeCte = rootCatCode is null ? "" : """
            WITH RECURSIVE scope_cats AS (
                SELECT @rootCatCode AS CatCode
                UNION ALL
                SELECT c.CatCode FROM acc_categories c INNER JOIN scope_cats p ON c.CatParentCode = p.CatCode
            )

            """;
        // Only added together with the CTE, because it reads from scope_cats.
        var scopeFilter = rootCatCode is null ? "" : "AND a.FinanceAccounts_CategoryCode_FK IN (SELECT CatCode FROM scope_cats)";

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Balance: debit rows add Amount and credit rows subtract it, grouped by account code,
        // tafsily code and currency. For example, debits of 500 and credits of 200 give 300. The
        // balance row is matched on code and currency, and on tafsily code only when the account
        // has one; accounts with no movement show 0 through COALESCE. A null deactivated flag
        // counts as active, and a null @q matches every account.
        await using var cmd = new MySqlCommand($"""
            {scopeCte}SELECT a.FinanceAccountsCode_PK      AS AccountID,
                   a.FinanceAccountCode,
                   a.FinanceAccountName,
                   a.FinanceAccounts_CategoryCode_FK AS CatCode,
                   c.CatName,
                   a.FinanceAccountTafsilyCode,
                   a.FinanceAccountTafsilyTitle      AS Tafsily,
                   a.FinanceAccountNatureBC          AS Nature,
                   a.FinanceAccountCurrencyID_FK     AS CurrencyID,
                   cur.CurrencyName                  AS CurrencyName,
                   COALESCE(b.CurBalanceBC, 0)       AS BalanceBC,
                   b.TafsilyCode                     AS RawTafsilyCode
            FROM   acc_financeaccounts a
            LEFT JOIN acc_categories c   ON c.CatCode      = a.FinanceAccounts_CategoryCode_FK
            LEFT JOIN acc_currency   cur ON cur.CurrencyID = a.FinanceAccountCurrencyID_FK
            LEFT JOIN (
                SELECT AccCode, TafsilyCode, CurrencyID,
                       SUM(BalanceBC) AS CurBalanceBC,
                       SUM(BalanceFC) AS CurBalanceFC
                FROM (
                    SELECT DebitAccountTafsilyCode   AS AccCode, DebitAccountTafsilyCode1  AS TafsilyCode, DebitAccountCurrencyID_FK    AS CurrencyID, Amount          AS BalanceBC, AmountFC AS BalanceFC
                    FROM   acc_financeentrylines WHERE DebitAccountTafsilyCode IS NOT NULL
                    UNION ALL
                    SELECT CreditAccountTafsilyCode  AS AccCode, CreditAccountTafsilyCode1 AS TafsilyCode, CreditAccountCurrencyID_FK   AS CurrencyID, -Amount         AS BalanceBC, -AmountFC AS BalanceFC
                    FROM   acc_financeentrylines WHERE CreditAccountTafsilyCode IS NOT NULL
                ) net
                GROUP BY AccCode, TafsilyCode, CurrencyID
            ) b
                ON b.AccCode      = a.FinanceAccountCode
               AND (a.FinanceAccountTafsilyCode IS NULL OR b.TafsilyCode = a.FinanceAccountTafsilyCode)
               AND b.CurrencyID   = a.FinanceAccountCurrencyID_FK
            WHERE (a.FinanceAccountDeactivated = 0 OR a.FinanceAccountDeactivated IS NULL)
            {scopeFilter}
              AND (@q IS NULL OR CAST(a.FinanceAccountCode AS CHAR) LIKE CONCAT('%',@q,'%')
                             OR a.FinanceAccountName LIKE CONCAT('%',@q,'%')
                             OR a.FinanceAccountTafsilyTitle LIKE CONCAT('%',@q,'%'))
            ORDER BY a.FinanceAccountCode
            LIMIT @top
            """, conn);
        // A blank search text becomes DBNull, which makes the @q IS NULL branch match every
        // account.
        cmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        cmd.Parameters.AddWithValue("@top", top);
        // The root parameter is added only when the CTE that reads it is in the query.
        if (rootCatCode is not null) cmd.Parameters.AddWithValue("@rootCatCode", rootCatCode);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AccountLookupItem>();
        while (await r.ReadAsync())
        {
            // Only the columns checked with IsDBNull may be null; the other columns are read
            // directly. Two arguments are fixed as null and false.
            list.Add(new AccountLookupItem(
                r.GetInt32("AccountID"),
                r.GetString("FinanceAccountCode"),
                r.GetString("FinanceAccountName"),
                r.GetInt32("Nature"),
                null,
                r.IsDBNull(r.GetOrdinal("CurrencyID")) ? null : r.GetInt32("CurrencyID"),
                r.IsDBNull(r.GetOrdinal("CurrencyName")) ? null : r.GetString("CurrencyName"),
                false,
                r.GetInt32("CatCode"),
                r.IsDBNull(r.GetOrdinal("CatName")) ? null : r.GetString("CatName"),
                r.GetDecimal("BalanceBC"),
                r.IsDBNull(r.GetOrdinal("FinanceAccountTafsilyCode")) ? null : r.GetInt32("FinanceAccountTafsilyCode"),
                r.GetString("Tafsily")));
        }
        return list;
    }

    // ── 9. Get fiscal years ───────────────────────────────────────────────────
    public async Task<IReadOnlyList<FiscalYearInfo>> GetFiscalYearsAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Newest fiscal year first, by start date.
        await using var cmd = new MySqlCommand(
            "SELECT FiscalYearID, FiscalYearName, FiscalYearDateFrom, FiscalYearDateTo, IsClosed " +
            "FROM acc_fiscalyear ORDER BY FiscalYearDateFrom DESC", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<FiscalYearInfo>();
        while (await r.ReadAsync())
            list.Add(new FiscalYearInfo(r.GetInt32("FiscalYearID"), r.GetString("FiscalYearName"),
                r.GetDateTime("FiscalYearDateFrom"), r.GetDateTime("FiscalYearDateTo"),
                r.GetInt32("IsClosed") == 1));
        // IsClosed is true only when the column holds 1.
        return list;
    }

    // ── 10. Get exchange rate ─────────────────────────────────────────────────
    public async Task<ExchangeRateInfo?> GetLatestRateAsync(int fromCurrencyId, int baseCurrencyId, DateTime date, string rateType = "SPOT")
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Picks the most recent rate for the currency pair and computation type dated on or before
        // the given date; for example, with rates on day 1 and day 10, a request for day 5 gets
        // the day-1 rate.
        await using var cmd = new MySqlCommand(
            "SELECT RateID, Rate, RateDate, CurrencyEntitiesPairingKind, RateSource " +
            "FROM acc_exchangerates " +
            "WHERE FromCurrencyID=@from AND ToCurrencyID=@to " +
            "  AND RateDate<=@date AND ComputationType=@type " +
            "ORDER BY RateDate DESC LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@from", fromCurrencyId);
        cmd.Parameters.AddWithValue("@to",   baseCurrencyId);
        // Drops the time part, so the cut-off is midnight at the start of the requested day.
        cmd.Parameters.AddWithValue("@date", date.Date);
        cmd.Parameters.AddWithValue("@type", rateType);
        await using var r = await cmd.ExecuteReaderAsync();
        // Returns null when no rate on or before the date exists for that pair and type.
        if (!await r.ReadAsync()) return null;
        return new ExchangeRateInfo(
            r.GetInt64("RateID"),
            r.GetDecimal("Rate"),
            r.GetDateTime("RateDate"),
            r.GetString("CurrencyEntitiesPairingKind"),
            r.IsDBNull(r.GetOrdinal("RateSource")) ? null : r.GetString("RateSource"));
    }

    // ── Next code helpers ─────────────────────────────────────────────────────
    private static async Task<long> GenerateRefAsync(MySqlConnection conn, MySqlTransaction tx)
        => await AppSequence.NextLongAsync(conn, tx, "jour_reghead.RegHeadRef");

    /// <summary>
    /// Public and takes the caller's transaction, so the number is drawn as part of that caller's
    /// unit of work.
    /// </summary>
    public async Task<string> GenerateCodeAsync(MySqlConnection conn, MySqlTransaction tx,
        int entryType, DateTime date)
    {
        // The prefix depends only on the entry type; the monthly counter also takes the entry
        // date.
        var prefix = TypePrefix(entryType);
        return await AppSequence.NextMonthlyCodeAsync(conn, tx, prefix, date);
    }

    // ── Apply cost center ─────────────────────────────────────────────────────
    private static async Task<SaveJournalEntryRequest> ApplyCostCentersAsync(
        MySqlConnection conn, MySqlTransaction tx,
        SaveJournalEntryRequest request, int userId, UserAccountingContext? ctx,
        int? regHeadId = null)
    {
        // When the caller passed no context, it is resolved here for the user inside the current
        // transaction.
        ctx ??= await AccountingDefaultsService.ResolveAsync(conn, tx, userId, AccountingDocKind.General,
            true, true);

        int? existingCenter = null;
        var validIds = new HashSet<int>();
        // Only updates with a positive id collect the cost centers already stored on the entry,
        // from the header and from lines with a positive center id.
        if (regHeadId is > 0)
        {
            await using var hcCmd = new MySqlCommand(
                "SELECT RegCostCenterID_FK FROM jour_reghead WHERE RegHeadID=@id", conn, tx);
            hcCmd.Parameters.AddWithValue("@id", regHeadId);
            var hc = await hcCmd.ExecuteScalarAsync();
            if (hc != null && hc is not DBNull) existingCenter = Convert.ToInt32(hc);

            await using var ecCmd = new MySqlCommand(
                "SELECT Acc_CostCenterID_FK FROM jour_regline WHERE RegLineRegHeadID_FK=@id AND Acc_CostCenterID_FK>0", conn, tx);
            ecCmd.Parameters.AddWithValue("@id", regHeadId);
            await using var ecR = await ecCmd.ExecuteReaderAsync();
            while (await ecR.ReadAsync()) validIds.Add(Convert.ToInt32(ecR.GetValue(0)));

            // The header's current center also counts as an existing value for the lines.
            if (existingCenter.HasValue) validIds.Add(existingCenter.Value);
        }

        // The header center is checked with the request's value, with the header's stored center
        // as the existing one; a null result falls back to the default resolver.
        var cc = await AccountingDefaultsService.ApplyCostCenterAsync(conn, tx, ctx, request.CenterID, existingCenter);
        var headCenter = cc ?? await DefaultCostCenterResolver.ResolveAsync(conn, tx, null, userId);

        var newLines = new List<SaveJournalLineRequest>(request.Lines.Count);
        foreach (var line in request.Lines)
        {
            // A line with no cost center, or one of 0 or below, takes the header center.
            var lineCcInput = line.CostCenterID is null or <= 0 ? headCenter : line.CostCenterID;
            // The line's own value counts as existing only if it is already on this entry. For
            // example, input 7 with 7 already on a line keeps 7 as existing; input 9 not on the
            // entry gets the header center as existing.
            int? stored = lineCcInput is int li && validIds.Contains(li) ? li : null;
            var newLine = line with { CostCenterID = await AccountingDefaultsService.ApplyCostCenterAsync(conn, tx, ctx, lineCcInput, stored ?? headCenter) };
            newLines.Add(newLine);
        }
        // Returns a copy of the request; the input record is not changed.
        return request with { CenterID = headCenter, Lines = newLines };
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private static async Task InsertLinesAsync(
        MySqlConnection conn, MySqlTransaction tx,
        int regHeadId, IReadOnlyList<SaveJournalLineRequest> lines,
        int currencyId, int baseCurrencyId, decimal exchangeRate, int? headCenterId = null)
    {
        // The entry is treated as base currency when the currencies match or the rate is exactly
        // 1; the foreign-currency amounts are then stored as NULL.
        var isBase = currencyId == baseCurrencyId || exchangeRate == 1m;
        int rowIndex = 1;
        // Lines with an account id of 0 or below are skipped and use no row number; for example,
        // accounts 5, 0 and 8 give rows 1 and 2.
        foreach (var line in lines.Where(x => x.AccountID > 0))
        {
            await using var cmd = new MySqlCommand(InsertLine, conn, tx);
            cmd.Parameters.AddWithValue("@headId",    regHeadId);
            cmd.Parameters.AddWithValue("@accId",     line.AccountID);
            cmd.Parameters.AddWithValue("@notes",     line.Notes ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@noPaper",   line.NoPaper ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@currId",          currencyId);
            cmd.Parameters.AddWithValue("@baseCurrencyId",  baseCurrencyId);
            cmd.Parameters.AddWithValue("@exchangeRate",    exchangeRate);
            cmd.Parameters.AddWithValue("@debitBC",  line.DebitBC);
            cmd.Parameters.AddWithValue("@creditBC", line.CreditBC);
            cmd.Parameters.AddWithValue("@debitFC",  isBase ? DBNull.Value : line.DebitFC);
            cmd.Parameters.AddWithValue("@creditFC", isBase ? DBNull.Value : line.CreditFC);
            cmd.Parameters.AddWithValue("@kindCode",  "1");
            cmd.Parameters.AddWithValue("@rowNo",     rowIndex++);
            // The line's cost center is used first, then the header's, then NULL.
            cmd.Parameters.AddWithValue("@centerId",  line.CostCenterID ?? headCenterId ?? (object)DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Parameter names must match the placeholders in InsertHeader; optional fields go in as DBNull
    /// when null.
    /// </summary>
    private static void FillHeaderParams(
        MySqlCommand cmd, long headRef, string headCode,
        SaveJournalEntryRequest r, int userId, int fiscalYearId)
    {
        cmd.Parameters.AddWithValue("@regHeadRef",     headRef);
        cmd.Parameters.AddWithValue("@headCode",       headCode);
        cmd.Parameters.AddWithValue("@date",           r.EntryDate);
        cmd.Parameters.AddWithValue("@type",           r.EntryType);
        cmd.Parameters.AddWithValue("@status",         r.Status);
        cmd.Parameters.AddWithValue("@notes",          r.Notes ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@currencyId",     r.CurrencyID);
        cmd.Parameters.AddWithValue("@baseCurrencyId", r.BaseCurrencyID);
        cmd.Parameters.AddWithValue("@exchangeRate",   r.ExchangeRate);
        cmd.Parameters.AddWithValue("@rateDate",       r.RateDate       ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@rateType",       r.RateType       ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@rateSource",     r.RateSource     ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@exchangeRateId", r.ExchangeRateID ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@centerId",       r.CenterID ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@userId",         userId);
        cmd.Parameters.AddWithValue("@fiscalYearId",  fiscalYearId);
    }

    /// <summary>
    /// Column names must match the aliases in ListSelect and ListSingle, one per field of the record.
    /// </summary>
    private static JournalEntryListItem ReadListItem(MySqlDataReader r)
    {
        var type   = r.GetInt32("RegHeadType");
        var status = r.GetString("RegHeadStatus");
        // Local helper for the nullable int columns; every other column is read directly.
        int? IntOrNull(string c) => r.IsDBNull(r.GetOrdinal(c)) ? null : r.GetInt32(c);
        return new JournalEntryListItem(
            r.GetInt32("RegHeadID"),
            r.GetInt64("RegHeadRef"),
            r.GetString("RegHeadCode"),
            r.GetDateTime("RegHeadDate"),
            type,
            TypeLabels.GetValueOrDefault(type, $"نوع {type}"),
            status,
            StatusLabels.GetValueOrDefault(status, status),
            r.GetString("RegHeadDescription"),
            IntOrNull("CurrencyID"),
            r.GetString("CurrencyCode"),
            r.GetString("CurrencyName"),
            r.GetDecimal("ExchangeRate"),
            IntOrNull("BaseCurrencyID"),
            r.GetString("BaseCurrencyCode"),
            r.GetString("RateType"),
            r.GetString("RateSource"),
            IntOrNull("CenterID"),
            r.GetString("CenterName"),
            r.GetDecimal("TotalDebitBC"),
            r.GetDecimal("TotalCreditBC"),
            r.GetDecimal("TotalDebitFC"),
            r.GetDecimal("TotalCreditFC"),
            r.GetInt32("LineCount"),
            r.GetInt32("RegHeadUserID_FK"),
            r.GetString("UserName"),
            IntOrNull("FiscalYearID"),
            r.GetString("FiscalYearName"),
            r.GetInt32("FiscalYearClosed") == 1,
            r.GetInt32("Deactivated") == 1,
            r.GetString("SourceDocType"));
    }

    /// <summary>
    /// Column names must match the aliases in ListLinesByHeadId; only DefaultCurrencyID and
    /// CostCenterID are checked for null.
    /// </summary>
    private static JournalLineItem ReadLineItem(MySqlDataReader r)
    {
        return new JournalLineItem(
            r.GetInt32("RegLineID"),
            r.GetInt32("RegLineRegHeadID_FK"),
            r.GetInt32("AccountID"),
            r.GetString("AccountCode"),
            r.GetString("AccountTitle"),
            r.GetInt32("AccountNature"),
            r.GetString("CurrencyPolicy"),
            r.IsDBNull(r.GetOrdinal("DefaultCurrencyID")) ? null : r.GetInt32("DefaultCurrencyID"),
            r.GetString("Description"),
            r.GetString("NoPaper"),
            r.GetDecimal("DebitBC"),
            r.GetDecimal("CreditBC"),
            r.GetDecimal("DebitFC"),
            r.GetDecimal("CreditFC"),
            r.IsDBNull(r.GetOrdinal("CostCenterID")) ? null as int? : r.GetInt32("CostCenterID"),
            r.GetString("CostCenterName"),
            r.GetString("ExchangeRateKindCode"),
            r.GetInt32("RowNo"));
    }

    // ── Search where clause ───────────────────────────────────────────────────
    private record WhereClause(string Clause, string? AccountJoin);

    /// <summary>
    /// Filters are joined with AND. Account and currency test the joined lines, so a header matches
    /// if any one of its lines matches.
    /// </summary>
    private static WhereClause BuildSearchWhere(
        DateTime? from, DateTime? to, int? type, string? status,
        int? accId, int? currId, int? uid, int? centerId, string? q)
    {
        var conds = new List<string>();
        // The account marker is SQL comment text, so it puts nothing into the condition itself; it
        // is also returned as AccountJoin.
        var join  = accId.HasValue ? "/* acc-join */" : null;

        if (from.HasValue)    conds.Add("h.RegHeadDate >= @from");
        if (to.HasValue)      conds.Add("h.RegHeadDate <= @to");
        if (type.HasValue)    conds.Add("h.RegHeadType = @type");
        if (!string.IsNullOrWhiteSpace(status))     conds.Add("h.RegHeadStatus = @status");
        if (accId.HasValue)   conds.Add("l.RegLine_FinanceAccountsRelatedID_FK = @accId");
        if (currId.HasValue)  conds.Add("l.RegLineCurrencyID_FK = @currId");
        if (uid.HasValue)     conds.Add("h.RegHeadUserID_FK = @userId");
        if (centerId.HasValue) conds.Add("h.RegCostCenterID_FK = @centerId");
        if (!string.IsNullOrWhiteSpace(q))    conds.Add("h.RegHeadDescription LIKE CONCAT('%',@q,'%')");

        // With no filters and no account, the result is an empty string; with only a type, it is "
        // WHERE h.RegHeadType = @type".
        var where = conds.Count > 0
            ? join + " WHERE " + string.Join(" AND ", conds)
            : join ?? "";
        return new WhereClause(where, join);
    }

    /// <summary>
    /// Must add a parameter for each placeholder that BuildSearchWhere emits, using the same
    /// conditions, or the query will fail for the missing name.
    /// </summary>
    private static void AddSearchParams(
        MySqlCommand cmd, WhereClause where,
        DateTime? from, DateTime? to, int? type, string? status,
        int? accId, int? currId, int? uid, int? centerId, string? q)
    {
        if (from.HasValue)    cmd.Parameters.AddWithValue("@from", from.Value.Date);
        // Makes the end date cover the whole day; for example, 14:00 on the 5th becomes 23:59:59
        // on the 5th.
        if (to.HasValue)      cmd.Parameters.AddWithValue("@to",   to.Value.Date.AddDays(1).AddSeconds(-1));
        if (type.HasValue)    cmd.Parameters.AddWithValue("@type", type.Value);
        // Uses the same blank test as BuildSearchWhere, so the parameter exists exactly when its
        // condition does.
        if (!string.IsNullOrWhiteSpace(status))     cmd.Parameters.AddWithValue("@status", status.Trim());
        if (accId.HasValue)   cmd.Parameters.AddWithValue("@accId", accId.Value);
        if (currId.HasValue)  cmd.Parameters.AddWithValue("@currId", currId.Value);
        if (uid.HasValue)     cmd.Parameters.AddWithValue("@userId", uid.Value);
        if (centerId.HasValue) cmd.Parameters.AddWithValue("@centerId", centerId.Value);
        if (!string.IsNullOrWhiteSpace(q))    cmd.Parameters.AddWithValue("@q", q.Trim());
    }

    private static void ThrowIfInvalid(JournalValidationResult v)
    {
        // Warnings are dropped, and only real errors stop the save; for example, errors "A" and
        // "B" give the message "A | B".
        var errors = v.Errors.Where(e => !e.IsWarning).ToList();
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(" | ", errors.Select(e => e.Message)));
    }
}
