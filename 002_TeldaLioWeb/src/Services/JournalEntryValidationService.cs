using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Validates a manual journal entry before saving.
/// Checks: debit == credit, GL account exists, postable, not a total account,
/// manual-allowed type, non-negative amounts, balances, valid fiscal period,
/// foreign currency / exchange-rate rules, and permission requirements.
/// </summary>
public sealed class JournalEntryValidationService
{
    private readonly MelroliaConnectionFactory _db;

    public JournalEntryValidationService(MelroliaConnectionFactory db) => _db = db;

    //  Public API


    /// <summary>
    /// Validates <paramref name="request"/> against DB rules.
    /// Returns a <see cref="JournalValidationResult"/> with all errors found.
    /// If <paramref name="existingRegHeadId"/> is provided, validates the entry is editable.
    /// </summary>
    public async Task<JournalValidationResult> ValidateAsync(
        SaveJournalEntryRequest request,
        int userId,
        bool canOverrideExchangeRate,
        int? existingRegHeadId = null)
    {
        // The normalized request is discarded here; callers that save must use
        // ValidateAndNormalizeAsync.
        var (result, _) = await ValidateAndNormalizeAsync(request, userId, canOverrideExchangeRate, existingRegHeadId);
        return result;
    }

    /// <summary>
    /// Like <see cref="ValidateAsync"/>, but also returns the request normalized by the FX rules
    /// — a base-currency entry forces the exchange rate to 1 and zeroes the foreign-currency columns.
    /// </summary>
    public async Task<(JournalValidationResult Result, SaveJournalEntryRequest Request)>
        ValidateAndNormalizeAsync(SaveJournalEntryRequest request, int userId, bool canOverrideExchangeRate,
            int? existingRegHeadId = null)
    {
        var errors = new List<JournalValidationError>();

        // 1. Basic header validation
        if (request.EntryDate == default)
            errors.Add(new("EntryDate", "تاریخ سند الزامی است.", false));

        if (!ManualAllowedTypes.Contains(request.EntryType))
            errors.Add(new("EntryType", "نوع سند انتخاب شده برای ثبت دستی مجاز نیست.", false));

        if (!SaveableStatuses.Contains(request.Status))
            errors.Add(new("Status", "وضعیت سند نامعتبر است.", false));

        if (userId <= 0)
            errors.Add(new("UserId", "کاربر لاگین‌شده نیست.", false));

        // Header errors return before a connection is opened, so a bad type, status or user never
        // costs a database round-trip.
        if (errors.Any(e => !e.IsWarning))
            return (new JournalValidationResult(false, errors), request);

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        var fiscal = await GetFiscalYearForDateAsync(connection, request.EntryDate);
        // A missing fiscal year and a closed one are separate early returns, so each gets its own
        // message. The lookup returns closed years so the second case can be told apart.
        if (fiscal is null)
        {
            errors.Add(new JournalValidationError("EntryDate", $"هیچ سال مالی‌ای برای تاریخ {request.EntryDate:yyyy/MM/dd} تعریف نشده است.", false));
            return (new JournalValidationResult(false, errors), request);
        }
        if (fiscal.IsClosed)
        {
            errors.Add(new JournalValidationError("EntryDate", $"سال مالی «{fiscal.Name}» بسته است. ثبت یا ویرایش سند در سال مالی بسته مجاز نیست.", false));
            return (new JournalValidationResult(false, errors), request);
        }

        // Edit rules run only for an existing entry. A new entry has no RegHead row to check, and
        // sending an ID that does not exist fails with "not found".
        if (existingRegHeadId.HasValue)
        {
            await ValidateExistingEntryEditAsync(connection, existingRegHeadId.Value, errors);
            if (errors.Any(e => !e.IsWarning))
                return (new JournalValidationResult(false, errors), request);
        }

        //  Currency must be chosen, and a book currency gets rate 1 below.
        var fx = await ResolveCurrencyAsync(connection, request, canOverrideExchangeRate, errors);
        // A null result always comes with an error added, but the error check is kept as well
        // because a rate lookup may also add a warning.
        if (fx is null || errors.Any(e => !e.IsWarning))
            return (new JournalValidationResult(false, errors), request);
        // Normalize runs before the precision and line checks, so those checks see BC amounts
        // already derived from FC × rate and, for a book entry, FC columns already zeroed.
        request = Normalize(request, fx, errors);
        if (errors.Any(e => !e.IsWarning))
            return (new JournalValidationResult(false, errors), request);

        //  Entered amounts must fit the currency's precision.
        var decs = await BaseCurrency.CurrencyDecimalsAsync(connection, request.CurrencyID);
        for (int i = 0; i < (request.Lines?.Count ?? 0); i++)
        {
            var l = request.Lines[i];
            // Precision is checked on the amounts the user typed: BC for a book entry, FC for a
            // foreign one. The derived BC keeps 7 decimals, so checking it here could reject lines
            // whose FC input fits.
            decimal dr = fx.IsBase ? l.DebitBC : l.DebitFC, cr = fx.IsBase ? l.CreditBC : l.CreditFC;
            if (!BaseCurrency.FitsDecimals(dr, decs) || !BaseCurrency.FitsDecimals(cr, decs))
                errors.Add(new("Lines", BaseCurrency.DecimalsMessage($"ردیف {i + 1}", decs)));
        }
        if (errors.Any(e => !e.IsWarning))
            return (new JournalValidationResult(false, errors), request);

        // 2. Line structure
        ValidateLines(request.Lines, errors);
        if (errors.Any(e => !e.IsWarning))
            return (new JournalValidationResult(false, errors), request);

        // 3. Load GL accounts from DB and validate each
        await ValidateAccountsAsync(connection, request, errors);

        // 4. Validate cost centers
        await ValidateCostCentersAsync(connection, request, errors);

        return (new JournalValidationResult(!errors.Any(e => !e.IsWarning), errors), request);
    }

    /// <summary>Validates that the journal entry can be deleted.</summary>
    public async Task ValidateDeleteAsync(int regHeadId)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        const string sql = "SELECT Status, IsSystem, SourceDocType, IsAutomatic FROM RegHead WHERE ID = @ID LIMIT 1";
        await using var cmd = new MySqlCommand(sql, connection);
        cmd.Parameters.AddWithValue("@ID", regHeadId);

        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            throw new InvalidOperationException("سند حسابداری یافت نشد.");

        var status = r.GetString("Status");
        var isSystem = r.GetInt32("IsSystem") == 1;
        var sourceDocType = r.GetString("SourceDocType");
        // IsAutomatic is nullable, and null is treated as not automatic.
        var isAutomatic = !r.IsDBNull(r.GetOrdinal("IsAutomatic")) && r.GetInt32("IsAutomatic") == 1;

        // Deletion rejects system entries and entries in any status other than Draft before
        // checking the source type. Each failure throws, so only the first reason is reported.
        if (isSystem || !EditableStatuses.Contains(status))
            throw new InvalidOperationException("فقط اسناد پیش‌نویس می‌توانند حذف شوند.");
        if (!IsManualSource(sourceDocType))
            throw new InvalidOperationException("این سند به‌صورت خودکار ایجاد شده است و قابل حذف نیست.");
        if (isAutomatic)
            throw new InvalidOperationException("این سند به‌صورت خودکار ثبت شده و قابل حذف نیست.");
    }

    //  Private helpers

    private static readonly HashSet<int>    ManualAllowedTypes = new() { 1, 2, 3, 6 };
    private static readonly HashSet<string> EditableStatuses   = new() { JournalEntryValidationService.StatusDraft };
    private static readonly HashSet<string> SaveableStatuses   = new() { JournalEntryValidationService.StatusDraft, JournalEntryValidationService.StatusFinal };

    public const string StatusDraft    = "Draft";
    public const string StatusFinal    = "Final";
    public const string StatusPosted   = "Posted";
    public const string StatusClosed   = "Closed";
    public const string StatusReversed = "Reversed";
    public const string StatusReversal = "Reversal";

    /// <summary>
    /// A blank source type counts as manual, so rows saved without a source can still be edited or
    /// deleted.
    /// </summary>
    private static bool IsManualSource(string sourceDocType)
        => string.IsNullOrWhiteSpace(sourceDocType) || sourceDocType == "ManualEntry";

    private static async Task ValidateExistingEntryEditAsync(
        MySqlConnection connection,
        int regHeadId,
        List<JournalValidationError> errors)
    {
        const string sql = "SELECT Status, IsSystem, SourceDocType, IsAutomatic FROM RegHead WHERE ID = @ID LIMIT 1";
        await using var cmd = new MySqlCommand(sql, connection);
        cmd.Parameters.AddWithValue("@ID", regHeadId);

        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
        {
            errors.Add(new JournalValidationError("ID", "سند حسابداری یافت نشد.", false));
            return;
        }

        var status = r.GetString("Status");
        var isSystem = r.GetInt32("IsSystem") == 1;
        var sourceDocType = r.GetString("SourceDocType");
        var isAutomatic = !r.IsDBNull(r.GetOrdinal("IsAutomatic")) && r.GetInt32("IsAutomatic") == 1;

        if (isSystem || !EditableStatuses.Contains(status))
            errors.Add(new JournalValidationError("Status", "فقط اسناد پیش‌نویس و غیرسیستمی قابل ویرایش هستند.", false));

        if (!IsManualSource(sourceDocType))
            errors.Add(new JournalValidationError("SourceDocType", "این سند به‌صورت خودکار ایجاد شده است و قابل ویرایش نیست.", false));

        if (isAutomatic)
            errors.Add(new JournalValidationError("IsAutomatic", "سند خودکار قابل ویرایش نیست.", false));
    }

    /// <summary>
    /// Resolves the entry's book currency and exchange rate.
    /// <br/>A book-currency entry needs no rate (it is 1) and may not pretend to have one.
    /// <br/>A foreign entry's rate, if not typed and the user may override it, comes from the
    /// exchange-rate table — the most recent rate for that currency against the book currency,
    /// as of the entry date.
    /// </summary>
    private static async Task<FxResolution?> ResolveCurrencyAsync(
        MySqlConnection connection, SaveJournalEntryRequest request, bool canOverrideExchangeRate,
        List<JournalValidationError> errors)
    {
        if (request.CurrencyID <= 0)
        {
            errors.Add(new JournalValidationError("CurrencyID",
                "واحد پولی ثبت‌شده نامعتبر است. لطفاً دوباره تلاش کنید.", false));
            return null;
        }

        const string curSql = "SELECT 1 FROM Currency WHERE CurrencyID = @C AND Status = '1' AND IsDeleted = 0";
        await using (var curCmd = new MySqlCommand(curSql, connection))
        {
            curCmd.Parameters.AddWithValue("@C", request.CurrencyID);
            if (await curCmd.ExecuteScalarAsync() is null)
            {
                errors.Add(new JournalValidationError("CurrencyID", "واحد پولی انتخاب‌شده نامعتبر است.", false));
                return null;
            }
        }

        int baseId;
        try { baseId = await BaseCurrency.ResolveIdAsync(connection); }
        catch (InvalidOperationException ex)
        {
            errors.Add(new JournalValidationError("CurrencyID", ex.Message, false));
            return null;
        }
        if (request.CurrencyID == baseId)
        {
            // The column stores 1 for a book currency, but the form's disabled
            // field may still ride along as some other value — it is meaningless.
            if (request.ExchangeRate != 1m && request.ExchangeRate != 0m)
                errors.Add(new JournalValidationError("ExchangeRate",
                    "برای واحد پولی اصلی نرخ تبدیل قابل وارد کردن نیست (همواره ۱ است).", false));
            return new FxResolution(baseId, 1m, IsBase: true);
        }

        decimal rate = request.ExchangeRate;
        // A rate of 0 or below means none was typed. It is filled from the latest rate table entry
        // only when the user may override the rate; otherwise the entry is rejected.
        if (rate <= 0)
        {
            if (!canOverrideExchangeRate)
            {
                errors.Add(new JournalValidationError("ExchangeRate",
                    "نرخ تبدیل ارز ثبت نشده است. ابتدا برای این ارز و تاریخ نرخ تبدیل ثبت کنید.", false));
                return null;
            }
            var spot = await GetLatestSpotRateAsync(connection, request.CurrencyID, baseId, request.EntryDate);
            if (spot is null)
            {
                errors.Add(new JournalValidationError("ExchangeRate",
                    "نرخ تبدیل ارز ثبت نشده است. ابتدا برای این ارز و تاریخ نرخ تبدیل ثبت کنید.", false));
                return null;
            }
            rate = spot.Value;
            // The looked-up rate is reported as a warning, which does not block saving but tells
            // the user which rate was applied.
            errors.Add(new JournalValidationError("ExchangeRate",
                $"نرخ تبدیل از نرخ ارز ({rate:#,##0.######}) گرفته شد.",
                IsWarning: true));
        }
        // The rate ceiling is checked whether the rate was typed or looked up, so a bad row in the
        // rate table is caught too.
        if (MoneyLimits.ExceedsRate(rate))
        {
            errors.Add(new JournalValidationError("ExchangeRate", MoneyLimits.RateMessage()));
            return null;
        }
        return new FxResolution(baseId, rate, IsBase: false);
    }

    private sealed record FxResolution(int BaseCurrencyId, decimal Rate, bool IsBase);

    /// <summary>
    /// Clears the foreign-currency columns of a book-currency entry and normalizes
    /// the rate — a book entry is in the book currency, full stop. This is
    /// also the belt to the form's braces: the hidden shadow fields of a previously
    /// foreign header no longer leak into a book entry.
    /// </summary>
    private static SaveJournalEntryRequest Normalize(SaveJournalEntryRequest request, FxResolution fx,
        List<JournalValidationError> errors)
    {
        var lines = new List<SaveJournalLineRequest>(request.Lines?.Count ?? 0);
        for (int i = 0; i < (request.Lines?.Count ?? 0); i++)
        {
            var l = request.Lines[i];
            // Lines without an account pass through untouched, so blank form rows survive
            // normalization and are skipped by every later check that filters on AccountID.
            if (l.AccountID <= 0) { lines.Add(l); continue; }
            if (fx.IsBase)
            {
                lines.Add(l with { DebitFC = 0m, CreditFC = 0m });
            }
            else
            {
                // A foreign line must carry its FCY amount; BC is derived from FCY × rate.
                if (l.DebitFC == 0m && l.CreditFC == 0m && (l.DebitBC != 0m || l.CreditBC != 0m))
                    errors.Add(new JournalValidationError("Lines",
                        $"ردیف {i + 1}: مبلغ ارزی (FCY) خالی است — مبلغ ریالی (BC) به‌تنهایی پشتیبانی نمی‌شود.", false));
                // BC is recomputed from FC × rate and rounded to 7 places, which overwrites any BC
                // typed on a foreign line. Example: 12.5 FC at rate 41000.1234567 gives
                // 512501.5432088 BC.
                lines.Add(l with
                {
                    DebitBC  = Math.Round(l.DebitFC  * fx.Rate, 7),
                    CreditBC = Math.Round(l.CreditFC * fx.Rate, 7),
                });
            }
        }
        // Returns a new request via a with-expression, so callers must use the returned request;
        // the one they passed in keeps its un-normalized FC columns and rate.
        return request with { BaseCurrencyID = fx.BaseCurrencyId, ExchangeRate = fx.Rate, Lines = lines };
    }

    private static async Task<decimal?> GetLatestSpotRateAsync(
        MySqlConnection connection, int fromCurrencyId, int baseCurrencyId, DateTime date)
    {
        const string sql = @"
            SELECT Rate FROM melrolia_corepg.Rate
            WHERE FromCurrencyID = @F AND ToCurrencyID = @T AND RateDate <= @D
            ORDER BY RateDate DESC LIMIT 1";
        await using var cmd = new MySqlCommand(sql, connection);
        cmd.Parameters.AddWithValue("@F", fromCurrencyId);
        cmd.Parameters.AddWithValue("@T", baseCurrencyId);
        // Only the date part is sent, so a time-of-day on the entry date cannot exclude a rate
        // stored for that same day.
        cmd.Parameters.AddWithValue("@D", date.Date);
        return await cmd.ExecuteScalarAsync() is { } v && v != DBNull.Value ? Convert.ToDecimal(v) : null;
    }

    /// <summary>1 trillion — far beyond any real journal line. Catches typos like 100000000000001000000 (20 digits).</summary>
    private const decimal MaxLineAmount = 1_000_000_000_000m;

    /// <summary>Structural validation: at least 2 lines, amounts ≥ 0, one side per line, debit == credit.</summary>
    private static void ValidateLines(
        IReadOnlyList<SaveJournalLineRequest> lines,
        List<JournalValidationError> errors)
    {
        if (lines is null || lines.Count == 0)
        {
            errors.Add(new("Lines", "حداقل یک ردیف ثبت کنید.", false));
            return;
        }

        // Only lines with an account count toward the two-line minimum and the balance, so blank
        // rows can be left in the grid.
        var validLines = lines.Where(l => l.AccountID > 0).ToList();
        if (validLines.Count < 2)
        {
            errors.Add(new("Lines", "حداقل دو ردیف دارای حساب معتبر لازم است.", false));
            return;
        }

        // The loop runs over the full list so the reported row number, i + 1, matches the row
        // shown in the form.
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (l.AccountID <= 0) continue;

            if (l.DebitBC < 0 || l.CreditBC < 0)
                errors.Add(new("Lines", $"ردیف {i + 1}: مبلغ بدهکار/بستانکار نمی‌تواند منفی باشد.", false));

            if (l.DebitBC > 0 && l.CreditBC > 0)
                errors.Add(new("Lines", $"ردیف {i + 1}: هر ردیف فقط باید یک سمت (بدهکار یا بستانکار) داشته باشد.", false));

            // A line with a positive amount must carry it on exactly one side; this check and the
            // one above together enforce that.
            if (l.DebitBC == 0 && l.CreditBC == 0)
                errors.Add(new("Lines", $"ردیف {i + 1}: مبلغ بدهکار یا بستانکار باید بزرگ‌تر از صفر باشد.", false));

            // FC amounts are capped as well, because the derived BC can still fall under the cap
            // when the rate is below 1.
            if (l.DebitBC > MaxLineAmount || l.CreditBC > MaxLineAmount
                || l.DebitFC > MaxLineAmount || l.CreditFC > MaxLineAmount)
                errors.Add(new("Lines", $"ردیف {i + 1}: مبلغ نمی‌تواند بیشتر از {MaxLineAmount:N0} باشد."));
        }

        var (totalD, totalC, diff, balanced) = ComputeBalance(
            validLines.Select(l => (l.DebitBC, l.CreditBC)));

        if (!balanced)
            errors.Add(new("Lines",
                $"سند تراز نیست. بدهکار: {totalD:N4} - بستانکار: {totalC:N4} - اختلاف: {diff:N4}", false));

        // When any line carries foreign amounts, the foreign columns must balance too.
        var foreignLines = validLines
            .Where(l => l.DebitFC != 0m || l.CreditFC != 0m)
            .Select(l => (l.DebitFC, l.CreditFC))
            .ToList();
        if (foreignLines.Count > 0)
        {
            var (fd, fc, fdiff, fOk) = ComputeBalance(foreignLines);
            if (!fOk)
                errors.Add(new("Lines",
                    $"بدهکار و بستانکار ارزی با هم برابر نیست. بدهکار: {fd:N4} - بستانکار: {fc:N4} - اختلاف: {fdiff:N4}"));
        }
    }

    /// <summary>Returns (totalDebit, totalCredit, difference, isBalanced) with 0.0001 tolerance.</summary>
    private static (decimal TotalDebit, decimal TotalCredit, decimal Difference, bool IsBalanced)
        ComputeBalance(IEnumerable<(decimal Debit, decimal Credit)> lines, decimal tolerance = 0.0001m)
    {
        // The totals are summed separately and then compared within the tolerance. Example:
        // 100.00005 debit against 100 credit gives a diff of 0.00005, which counts as balanced.
        decimal totalD = lines.Sum(l => l.Debit);
        decimal totalC = lines.Sum(l => l.Credit);
        decimal diff   = Math.Abs(totalD - totalC);
        return (totalD, totalC, diff, diff <= tolerance);
    }

    /// <summary>Re-verifies debit == credit immediately before posting. Throws on imbalance.</summary>
    public static void EnsurePostingBalanced(IEnumerable<(decimal Debit, decimal Credit)> lines)
    {
        // The posting check uses the same 0.0001 tolerance as save-time validation, so an entry
        // that passed validation is not rejected at posting for rounding.
        var (totalD, totalC, diff, balanced) = ComputeBalance(lines, tolerance: 0.0001m);
        if (!balanced)
            throw new InvalidOperationException(
                $"تراز نشدن سند جلوی ثبت/تأیید را گرفت. بدهکار: {totalD:N4} - بستانکار: {totalC:N4} - اختلاف: {diff:N4}");
    }

    /// <summary>
    /// Re-verification of FOREIGN (FCY) columns before posting. Mirrors the BC check
    /// but reads FCDebit/FCCredit. Skips when no row has any FCY amount, so BC-only
    /// postings keep their existing path.
    /// </summary>
    public static void EnsurePostingBalanced(
        IEnumerable<(decimal Debit, decimal Credit, decimal? FCDebit, decimal? FCCredit)> lines)
    {
        // BC check unchanged
        EnsurePostingBalanced(lines.Select(l => (l.Debit, l.Credit)));

        // FCY check — only when there ARE foreign-currency columns
        var fcyLines = lines.Where(l => l.FCDebit.HasValue || l.FCCredit.HasValue).ToList();
        // The FC check applies only to rows with a non-null FC column, so BC-only postings pass
        // through on the BC check alone. A null on one side of a row is treated as 0.
        if (fcyLines.Count == 0) return;
        var (fd, fc, fdiff, fOk) = ComputeBalance(
            fcyLines.Select(l => (l.FCDebit ?? 0m, l.FCCredit ?? 0m)),
            tolerance: 0.0001m);
        if (!fOk)
            throw new InvalidOperationException(
                $"تراز ارزی (FC) نشدن سند جلوی ثبت/تأیید را گرفت. بدهکار: {fd:N4} - بستانکار: {fc:N4} - اختلاف: {fdiff:N4}");
    }

    /// <summary>
    /// Loads each used account from DB and validates:
    /// exists, is postable, not a total account.
    /// Also checks partner-account currencies and the debit/credit side against the account type.
    /// </summary>
    private static async Task ValidateAccountsAsync(
        MySqlConnection connection,
        SaveJournalEntryRequest request,
        List<JournalValidationError> errors)
    {
        // Accounts are deduplicated so each one is loaded once, even if it appears on several
        // lines.
        var dbAccountIds = request.Lines
            .Where(l => l.AccountID > 0)
            .Select(l => l.AccountID)
            .Distinct()
            .ToList();

        if (dbAccountIds.Count == 0) return;

        // The IDs are ints, so the joined IN list holds only digits and commas.
        var idList = string.Join(",", dbAccountIds);
        // Split-header layout: read from coa_new + coa_local (single source of truth).
        string sql = @"
            SELECT coa_new.ID, coa_new.IsTotal, coa_new.AccountType, coa_local.level3,
                   COALESCE(p3.AllowDebit, 1)   AS ParentAllowDebit,
                   COALESCE(p3.AllowCredit, 1)  AS ParentAllowCredit,
                   COALESCE(p3.CurrencyType, 1) AS CurrencyType,
                   p3.CurrencyID
            FROM melrolia_schooldb.coa_new
            LEFT JOIN melrolia_schooldb.coa_local ON coa_local.ID = coa_new.ID
            LEFT JOIN melrolia_schooldb.coa_new p3 ON p3.ID = coa_local.level3
            WHERE coa_new.ID IN (" + idList + ")";

        await using var cmd = new MySqlCommand(sql, connection);
        await using var r = await cmd.ExecuteReaderAsync();

        var accountMap = new Dictionary<int, (bool IsTotal, int AccountType, string Level3, int? CurrencyID, bool IsHeadGL)>();
        while (await r.ReadAsync())
        {
            accountMap[r.GetInt32("ID")] = (
                r.GetInt32("IsTotal") == 1,
                r.GetInt32("AccountType"),
                r.GetString("level3"),
                r.IsDBNull(r.GetOrdinal("CurrencyID")) ? null : r.GetInt32("CurrencyID"),
                r.GetInt32("ParentAllowDebit") == 1);
        }

        for (int i = 0; i < request.Lines.Count; i++)
        {
            var l = request.Lines[i];
            if (l.AccountID <= 0) continue;

            // An account missing from the query result gets a per-row error and skips the rest of
            // that row's checks, which would otherwise read a default tuple.
            if (!accountMap.TryGetValue(l.AccountID, out var acct))
            {
                errors.Add(new("Lines", $"ردیف {i + 1}: حساب انتخاب‌شده در سیستم پیدا نشد.", false));
                continue;
            }

            if (!acct.IsHeadGL)
                errors.Add(new("Lines", $"ردیف {i + 1}: حساب انتخاب‌شده قابل پست مستقیم نیست (سرگروه است).", false));

            if (acct.IsTotal)
                errors.Add(new("Lines", $"ردیف {i + 1}: حساب کل قابل پست مستقیم نیست.", false));

            // A partner line must match the journal's currency — otherwise a ریالی AR could be
            // settled by a USD receipt and the gain/loss math (which assumes book-currency AR) breaks.
            string acctCode = acct.Level3;
            // Customers are accepted only when the entry currency equals the book currency.
            // BaseCurrencyID is set during normalization, so this check must run after Normalize.
            if (acctCode.Equals(AccountCodes.Customers, StringComparison.OrdinalIgnoreCase)
                && request.CurrencyID != request.BaseCurrencyID)
            {
                errors.Add(new("Lines", $"ردیف {i + 1}: حساب مشتریان ریالی فقط در سندهای واحد پول پایه ثبت می‌شود.", false));
            }
            // Vendors are checked only when the parent row has a currency; with no CurrencyID set,
            // any entry currency is allowed.
            if (acctCode.Equals(AccountCodes.Vendors, StringComparison.OrdinalIgnoreCase)
                && acct.CurrencyID is int partnerCur
                && partnerCur != request.CurrencyID)
            {
                errors.Add(new("Lines", $"ردیف {i + 1}: واحد پول حساب تامین‌کنندگان با واحد پول سند یکسان نیست.", false));
            }

            // Debit/credit side check against the account type (warnings only)
            if (l.DebitBC > 0 && acct.AccountType == 1)
                errors.Add(new("Lines", $"ردیف {i + 1}: حساب «{acct.Level3}» بدهکار نمی‌تواند باشد.", true));
            if (l.CreditBC > 0 && acct.AccountType == 0)
                errors.Add(new("Lines", $"ردیف {i + 1}: حساب «{acct.Level3}» بستانکار نمی‌تواند باشد.", true));
        }

        // Same-account-same-row check: cannot have debit and credit on the same account within one entry
        var debitAccountIds = request.Lines.Where(l => l.DebitBC > 0).Select(l => l.AccountID).ToHashSet();
        var creditAccountIds = request.Lines.Where(l => l.CreditBC > 0).Select(l => l.AccountID).ToHashSet();
        var overlap = debitAccountIds.Intersect(creditAccountIds).ToList();
        if (overlap.Count > 0)
            errors.Add(new("Lines", "یک حساب نمی‌تواند در همین سند هم بدهکار و هم بستانکار باشد. یا به تراز مجزا تقسیم کنید یا مانده ناخالص را نمایش دهید.", false));
    }

    private static async Task ValidateCostCentersAsync(
        MySqlConnection connection,
        SaveJournalEntryRequest request,
        List<JournalValidationError> errors)
    {
        // The header center and the line centers are gathered into one set, so each center is
        // queried once, even if several lines share it.
        var centerIds = new HashSet<int>();
        if (request.CenterID.HasValue)
            centerIds.Add(request.CenterID.Value);
        foreach (var l in request.Lines.Where(l => l.CostCenterID.HasValue))
            centerIds.Add(l.CostCenterID!.Value);

        if (centerIds.Count == 0) return;
        string idList = string.Join(",", centerIds);
        string sql = @"SELECT `ID`, `IsDeleted`, `TYPE` FROM `CostCenter` WHERE `ID` IN (" + idList + ")";
        await using var cmd = new MySqlCommand(sql, connection);
        await using var r = await cmd.ExecuteReaderAsync();
        var found = new HashSet<int>();
        while (await r.ReadAsync())
        {
            int id = r.GetInt32("ID");
            bool isDeleted = r.GetInt32("IsDeleted") == 1;
            string type = r.GetString("TYPE");
            found.Add(id);
            if (isDeleted)
                errors.Add(new("CostCenterID", $"سرفصل {id} حذف شده است.", false));
            if (!string.IsNullOrEmpty(type) && type == "گروه")
                errors.Add(new("CostCenterID", $"سرفصل {id} در گروه «سرفصل‌های گروهی» قرار دارد و قابل انتخاب به‌عنوان سرفصل نهایی نیست.", false));
        }
        // IDs asked for but not returned are reported as missing, after the found ones have been
        // checked.
        foreach (int missing in centerIds.Except(found))
            errors.Add(new("CostCenterID", $"سرفصل {missing} در سیستم یافت نشد.", false));
    }

    /// <summary>
    /// Returns the fiscal year for the given date, or null if none covers it.
    /// Fiscal years have a date range (StartDate → EndDate), so "covers" means
    /// <c>StartDate &lt;= date &lt;= EndDate</c>. Closed years are returned
    /// so the caller can distinguish "no year at all" from "year is closed".
    /// </summary>
    internal static async Task<FiscalYearInfo?> GetFiscalYearForDateAsync(
        MySqlConnection connection,
        DateTime date,
        MySqlTransaction? tx = null)
    {
        // If periods overlap, ORDER BY StartDate DESC picks the one that started most recently.
        const string sql = @"
            SELECT ID, NAME, StartDate, EndDate, Status
            FROM melrolia_coredb.FiscalPeriods
            WHERE IsDeleted = 0 AND @d >= StartDate AND @d <= EndDate
            ORDER BY StartDate DESC
            LIMIT 1";
        // The optional transaction lets callers that already hold one make this lookup inside it.
        await using var cmd = new MySqlCommand(sql, connection, tx);
        cmd.Parameters.AddWithValue("@d", date.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new FiscalYearInfo(
            r.GetInt32("ID"),
            r.GetString("NAME"),
            r.GetDateTime("StartDate"),
            r.GetDateTime("EndDate"),
            r.GetInt32("Status") == 1);
    }
}
