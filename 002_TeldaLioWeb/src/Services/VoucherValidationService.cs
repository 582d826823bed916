/*
 * Validates accounting vouchers and tuition refunds before they are saved, and returns a result
 * that holds every error found plus a validity flag. Each public method first runs checks that
 * need no database and stops early if any fail. Only then does it open one connection and reuse it
 * for the fiscal-year lookup, the checks on editing an existing voucher, and the account,
 * cost-center, student and installment queries. The private helpers take that open connection and
 * the shared error list, append to it, and do not throw for business-rule failures. Fiscal-year
 * and edit problems end validation at once, while line-level problems are collected together.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

/// <summary>
/// اعتبارسنجی سند حسابداری پیش از ذخیره.
/// </summary>
public sealed class VoucherValidationService
{
    /// <summary>
    /// Source of new connections; each public validation call opens its own connection through it
    /// and disposes it when the method returns.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public VoucherValidationService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// Checks a general receipt/payment voucher; when existingShId is given, it also checks that
    /// the stored voucher may be edited as this type from this form. Checks run in
    /// cheap-to-expensive order, so database queries happen only if the request is well formed.
    /// </summary>
    public async Task<VoucherValidationResult> ValidateGeneralVoucherAsync(
        SaveAccountingVoucherRequest request, int userId, int? existingShId = null)
    {
        var errors = new List<VoucherValidationError>();

        // A default DateTime means the date was never bound from the request, so it is rejected
        // before any fiscal-year lookup.
        if (request.VoucherDate == default)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidVoucherDate, "تاریخ سند نامعتبر است."));
        // Only voucher types 1 and 2 are accepted; the edit check later requires the type to match
        // the one already stored.
        if (request.ShType != 1 && request.ShType != 2)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidVoucherType, "نوع سند نامعتبر است."));
        if (request.CashBoxAccountID <= 0)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.MissingCashAccount, "صندوق / بانک الزامی است."));
        if (request.CurrencyID <= 0)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.MissingCurrency, "ارز الزامی است."));
        if (request.ExchangeRate <= 0m)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidExchangeRate, "نرخ تسعیر نامعتبر است."));
        if (request.Lines == null || request.Lines.Count == 0)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.NoLines, "حداقل یک ردیف سند لازم است."));
        if (userId <= 0)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.UnauthorizedUser, "کاربر نامشخص است."));

        // Every basic error is collected first so the user sees all missing fields at once; none
        // of the later queries run on a malformed request.
        if (errors.Any())
            return new VoucherValidationResult(false, errors);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Resolves the fiscal year whose StartDate–EndDate range holds the voucher date; a closed
        // year is still returned here and is rejected just below.
        var fy = await GetFiscalYearForDateAsync(conn, request.VoucherDate);
        if (fy == null)
        {
            // With no matching year, a second lookup looks for a closed year covering the date so
            // the message can name it; otherwise the message shows the date as yyyy/MM/dd.
            var closedFyName = await ClosedFiscalYearNameAsync(conn, request.VoucherDate);
            errors.Add(new VoucherValidationError(VoucherErrorCodes.NoOpenFiscalYear,
                closedFyName != null
                    ? $"تاریخ سند متعلق به سال مالی بسته‌شده «{closedFyName}» است."
                    : $"تاریخ سند ({request.VoucherDate:yyyy/MM/dd}) در هیچ سال مالی تعریف نشده است."));
            return new VoucherValidationResult(false, errors);
        }
        if (fy.IsClosed)
        {
            errors.Add(new VoucherValidationError(VoucherErrorCodes.FiscalYearClosed,
                $"سال مالی {fy.Name} بسته است."));
            return new VoucherValidationResult(false, errors);
        }

        // Edit checks come before account checks, and any edit error returns at once, so a voucher
        // that may not be edited gets no line-level messages.
        if (existingShId.HasValue)
        {
            // Passing the type and the allowed source forms limits this path to vouchers created
            // by the manual receipt or payment forms with the same type.
            await ValidateExistingVoucherEditAsync(conn, existingShId.Value, errors,
                requestedType: request.ShType,
                allowedSources: GeneralVoucherSources);
            if (errors.Any())
                return new VoucherValidationResult(false, errors);
        }

        // The cash/bank account gets the stricter check: it must be a non-main, active account of
        // a cash sub-type or with a cash code prefix.
        await ValidateAccountAsync(conn, request.CashBoxAccountID, "حساب صندوق/بانک", errors, isCashBoxCheck: true);

        var lineNo = 1;
        var totalAmount = 0m;
        // Each line is checked on its own and errors carry the 1-based row number. Amounts are
        // summed even when invalid, so the total checks below see what was submitted.
        foreach (var line in request.Lines ?? new List<AccountingVoucherLineRequest>())
        {
            if (line.AccountID <= 0)
                errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidAccount, $"ردیف {lineNo}: حساب الزامی است."));
            if (line.Amount <= 0m)
                errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidAmount, $"ردیف {lineNo}: مبلغ باید بزرگ‌تر از صفر باشد."));
            // An amount can fail both the positive check and the upper limit, so one line may add
            // more than one InvalidAmount error.
            if (MoneyLimits.ExceedsAmount(line.Amount))
                errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidAmount, MoneyLimits.AmountMessage($"ردیف {lineNo}")));
            // Account lookup is skipped for non-positive IDs, which were already reported just
            // above, so no AccountNotFound message duplicates them.
            if (line.AccountID > 0)
            {
                await ValidateAccountAsync(conn, line.AccountID, $"ردیف {lineNo} حساب", errors);
                // A line may not post to the cash/bank account itself; for example, with
                // CashBoxAccountID 15, a line with AccountID 15 is rejected.
                if (line.AccountID == request.CashBoxAccountID)
                    errors.Add(new VoucherValidationError(VoucherErrorCodes.DuplicateAccount,
                        $"ردیف {lineNo}: حساب با حساب صندوق/بانک (ردیف اصلی سند) یکسان است و امکان ضبط ندارد."));
            }

            if (line.CostCenterID.HasValue)
                await ValidateCostCenterAsync(conn, line.CostCenterID.Value, $"ردیف {lineNo}", errors);

            totalAmount += line.Amount;
            lineNo++;
        }

        // With every line positive the total is positive too; this check matters when lines are
        // zero or negative, e.g. amounts 100 and -100 sum to 0.
        if (totalAmount <= 0m)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.NoAmount, "جمع مبلغ سند باید بزرگ‌تر از صفر باشد."));
        if (MoneyLimits.ExceedsAmount(totalAmount))
            errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidAmount, MoneyLimits.AmountMessage("جمع مبلغ سند")));
        if (MoneyLimits.ExceedsRate(request.ExchangeRate))
            errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidExchangeRate, MoneyLimits.RateMessage()));

        // تطابق مبالغ ردیف‌ها با دقت اعشار ارز سند
        var decimals = await BaseCurrency.CurrencyDecimalsAsync(conn, request.CurrencyID);
        // The row counter goes up for every line, including skipped ones, so row numbers match the
        // first loop's messages.
        var rowNo = 1;
        foreach (var line in request.Lines ?? new List<AccountingVoucherLineRequest>())
        {
            // Non-positive amounts are skipped here because they already produced an error in the
            // first loop.
            if (line.Amount > 0 && !BaseCurrency.FitsDecimals(line.Amount, decimals))
                errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidAmount,
                    BaseCurrency.DecimalsMessage($"ردیف {rowNo}", decimals)));
            rowNo++;
        }

        // The voucher is valid when no collected entry is a non-warning; for example, a list
        // holding only warnings still gives true, while the list is returned in full either way.
        return new VoucherValidationResult(!errors.Any(e => !e.IsWarning), errors);
    }

    /// <summary>
    /// اعتبارسنجی استرداد شهریه.
    /// </summary>
    public async Task<VoucherValidationResult> ValidateStudentRefundAsync(
        SaveStudentRefundRequest request, int userId, int? existingShId = null)
    {
        // Follows the same order as the general voucher: field checks, fiscal year, edit state,
        // accounts, then rows.
        var errors = new List<VoucherValidationError>();

        if (request.RefundDate == default)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidVoucherDate, "تاریخ استرداد نامعتبر است."));
        if (request.StudentID <= 0)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.MissingStudent, "شناسه دانش‌آموز الزامی است."));
        if (request.CashBoxAccountID <= 0)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.MissingCashAccount, "صندوق / بانک الزامی است."));
        if (request.CurrencyID <= 0)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.MissingCurrency, "ارز الزامی است."));
        if (request.ExchangeRate <= 0m)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidExchangeRate, "نرخ تسعیر نامعتبر است."));
        // Whitespace-only reason codes count as missing.
        if (string.IsNullOrWhiteSpace(request.RefundReasonCode))
            errors.Add(new VoucherValidationError(VoucherErrorCodes.MissingRefundReason, "علت استرداد الزامی است."));
        if (request.Lines == null || request.Lines.Count == 0)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.NoLines, "حداقل یک قسط برای استرداد لازم است."));
        if (userId <= 0)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.UnauthorizedUser, "کاربر نامشخص است."));

        if (errors.Any())
            return new VoucherValidationResult(false, errors);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var fy = await GetFiscalYearForDateAsync(conn, request.RefundDate);
        if (fy == null)
        {
            var closedFyName = await ClosedFiscalYearNameAsync(conn, request.RefundDate);
            errors.Add(new VoucherValidationError(VoucherErrorCodes.NoOpenFiscalYear,
                closedFyName != null
                    ? $"تاریخ سند متعلق به سال مالی بسته‌شده «{closedFyName}» است."
                    : $"تاریخ سند ({request.RefundDate:yyyy/MM/dd}) در هیچ سال مالی تعریف نشده است."));
            return new VoucherValidationResult(false, errors);
        }
        if (fy.IsClosed)
        {
            errors.Add(new VoucherValidationError(VoucherErrorCodes.FiscalYearClosed,
                $"سال مالی {fy.Name} بسته است."));
            return new VoucherValidationResult(false, errors);
        }

        if (existingShId.HasValue)
        {
            // Called without a type or allowed sources, so here only the deleted, approved and
            // closed-year states of the stored voucher can block the edit.
            await ValidateExistingVoucherEditAsync(conn, existingShId.Value, errors);
            if (errors.Any())
                return new VoucherValidationResult(false, errors);
        }

        await ValidateAccountAsync(conn, request.CashBoxAccountID, "حساب صندوق/بانک", errors, isCashBoxCheck: true);
        // The cost center is optional on a refund and is checked only when one is supplied.
        if (request.CostCenterID.HasValue)
            await ValidateCostCenterAsync(conn, request.CostCenterID.Value, "مرکز هزینه", errors);

        // دانش‌آموز باید وجود داشته باشد
        await using (var cmd = conn.CreateCommand())
        {
            // Confirms the student exists before any installment is read; a missing student stops
            // validation, since every installment query below filters by this student.
            cmd.CommandText = "SELECT COUNT(*) FROM Students WHERE StudentID=@sid";
            cmd.Parameters.AddWithValue("@sid", request.StudentID);
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync())
            {
                errors.Add(new VoucherValidationError(VoucherErrorCodes.MissingStudent, "دانش‌آموز یافت نشد."));
                return new VoucherValidationResult(false, errors);
            }
            // A null count is treated as zero, which is reported as a missing student.
            var studentCount = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0));
            await r.CloseAsync();
            if (studentCount <= 0)
            {
                errors.Add(new VoucherValidationError(VoucherErrorCodes.MissingStudent, "دانش‌آموز یافت نشد."));
                return new VoucherValidationResult(false, errors);
            }
        }

        // ردیف‌های استرداد
        var rowNo = 1;
        foreach (var line in request.Lines ?? new List<StudentRefundAllocationRequest>())
        {
            // Row errors accumulate without stopping the loop, so every bad installment is
            // reported in one pass.
            if (line.InstallmentID <= 0)
                errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidInstallment,
                    $"ردیف {rowNo}: شناسه قسط الزامی است."));

            if (line.RefundAmount <= 0m)
                errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidAmount,
                    $"ردیف {rowNo}: مبلغ استرداد باید بزرگ‌تر از صفر باشد."));

            if (line.InstallmentID > 0)
            {
                await using var cmd = conn.CreateCommand();
                // Filtering on both InstallmentID and StudentID means an installment of another
                // student reads as not found, not as a mismatch.
                cmd.CommandText = "SELECT NetAmount, InstallmentID, StudentID, IsFinalized, Status FROM StudentPayment_Schedule WHERE InstallmentID=@iid AND StudentID=@sid";
                cmd.Parameters.AddWithValue("@iid", line.InstallmentID);
                cmd.Parameters.AddWithValue("@sid", request.StudentID);
                await using var r = await cmd.ExecuteReaderAsync();
                if (!await r.ReadAsync())
                {
                    errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidInstallment,
                        $"ردیف {rowNo}: قسط یافت نشد یا متعلق به دانش‌آموز نیست."));
                }
                else
                {
                    var netAmount = Convert.ToDecimal(r.GetValue(0));
                    // IsFinalized is read as an integer flag where 1 means locked; Status is used
                    // only as text in the message.
                    var isFinalized = Convert.ToInt32(r.GetValue(3)) == 1;
                    var status = r.GetValue(4)?.ToString() ?? "";

                    if (isFinalized)
                        errors.Add(new VoucherValidationError(VoucherErrorCodes.AlreadyFinalized,
                            $"ردیف {rowNo}: قسط با وضعیت {status} قفل شده است."));

                    // A 0.001 tolerance absorbs rounding; with NetAmount 500, a refund of 500.0005
                    // passes and 500.002 is rejected.
                    if (line.RefundAmount > netAmount + 0.001m)
                        errors.Add(new VoucherValidationError(VoucherErrorCodes.RefundExceedsInstallment,
                            $"ردیف {rowNo}: مبلغ استرداد ({line.RefundAmount:N0}) بیشتر از مبلغ قسط ({netAmount:N0}) است."));
                }
                await r.CloseAsync();
            }

            // Only Reverse and Credit are accepted for each row's accounting treatment.
            if (line.AccountingTreatment != RefundTreatment.Reverse && line.AccountingTreatment != RefundTreatment.Credit)
                errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidAccountingTreatment,
                    $"ردیف {rowNo}: نحوه تسویه حسابداری نامعتبر است."));

            rowNo++;
        }

        return new VoucherValidationResult(!errors.Any(e => !e.IsWarning), errors);
    }

    /// <summary>
    /// The source forms from which the general voucher screen may edit a stored voucher; vouchers
    /// from other forms must be edited through their own screens.
    /// </summary>
    private static readonly string[] GeneralVoucherSources =
        { SourceForms.ManualReceipt, SourceForms.ManualPayment };

    /// <summary>
    /// Ledger sub-types that qualify as cash/bank, compared case-insensitively so stored values in
    /// any letter case match.
    /// </summary>
    private static readonly HashSet<string> CashSubTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        AccountSubTypes.Cash, AccountSubTypes.Bank, AccountSubTypes.OtherCash
    };

    /// <summary>
    /// Appends at most two errors per account: MainAccountUsed for a main account, and for the
    /// cash-box check also InvalidCashAccount. Outside the cash-box check, only the main-account
    /// flag gives an error.
    /// </summary>
    private static async Task ValidateAccountAsync(DbConnection conn, int accountId, string label,
        List<VoucherValidationError> errors, bool isCashBoxCheck = false)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT Code, IsMainAccount, IsActive, LedgerSubType
            FROM AccountingAccounts WHERE AccountID=@aid";
        cmd.Parameters.AddWithValue("@aid", accountId);
        await using var r = await cmd.ExecuteReaderAsync();
        // An unknown account adds one error and returns, so no flag checks run on missing data.
        if (!await r.ReadAsync())
        {
            errors.Add(new VoucherValidationError(VoucherErrorCodes.AccountNotFound, $"{label} یافت نشد."));
            return;
        }

        var code = r.Text("Code");
        var isMain = r.Int("IsMainAccount") == 1;
        var isActive = r.Int("IsActive") == 1;
        var subType = r.Text("LedgerSubType");
        // The reader is closed before the prefix query so the same connection can run another
        // command.
        await r.CloseAsync();

        if (isMain)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.MainAccountUsed, $"{label} کل است و قابل ثبت نیست."));

        if (isCashBoxCheck)
        {
            // Cash prefixes are loaded only for the cash-box check, because ordinary line accounts
            // do not need them.
            var cashPrefixes = await GetCashPrefixesAsync(conn);
            // Passes if the sub-type is a cash type or the code starts with a prefix, ordinal and
            // case-sensitive; e.g. with prefixes ["11"], code "1105" passes even with an empty
            // sub-type.
            if (!isMain && isActive &&
                (CashSubTypes.Contains(subType)
                 || cashPrefixes.Any(p => code.StartsWith(p, StringComparison.Ordinal))))
                return;
            // The message lists the prefixes in effect so the user can see which codes are
            // accepted.
            errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidCashAccount,
                $"{label} باید از نوع صندوق یا بانک فعال باشد. کدهای فعال جاری: {string.Join(", ", cashPrefixes)} (مطابق تنظیمات صندوق/بانک)."));
        }
    }

    /// <summary>Distinct 2-character account-code prefixes of the active cash registers, plus the default cash group.</summary>
    private static async Task<List<string>> GetCashPrefixesAsync(DbConnection conn)
    {
        // The default cash group is always first, so the list is never empty even with no active
        // registers.
        var prefixes = new List<string> { AccountCodes.CashGroup1 };
        await using var cmd = conn.CreateCommand();
        // Trims each register's account code and takes its first two characters; for example, "
        // 1105 " becomes "11", and blank or null codes are left out.
        cmd.CommandText = "SELECT DISTINCT LEFT(LTRIM(RTRIM(AccountCode)),2) AS p FROM Settings_CashRegister WHERE IsActive=1 AND AccountCode IS NOT NULL AND LTRIM(RTRIM(AccountCode))<>''";
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var p = r.Text("p").Trim();
            // DISTINCT already removes repeats among registers; this check also drops a prefix
            // equal to the default group added first.
            if (p.Length > 0 && !prefixes.Contains(p)) prefixes.Add(p);
        }
        return prefixes;
    }

    private static async Task ValidateCostCenterAsync(DbConnection conn, int centerId, string label,
        List<VoucherValidationError> errors)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT IsActive FROM AccountingCostCenters WHERE CenterID=@cid";
        cmd.Parameters.AddWithValue("@cid", centerId);
        // A missing row and a null IsActive both come back as null or DBNull and are reported as
        // not found.
        var scalar = await cmd.ExecuteScalarAsync();
        if (scalar == null || scalar == DBNull.Value)
        {
            errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidCostCenter,
                $"{label} مرکز هزینه یافت نشد."));
            return;
        }
        // Only an IsActive of exactly 0 counts as inactive; any non-zero value passes.
        if (Convert.ToInt32(scalar) == 0)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.InvalidCostCenter,
                $"{label} مرکز هزینه غیرفعال است."));
    }

    /// <summary>
    /// Reads the stored voucher and adds one error per blocking condition, so a deleted voucher
    /// from another form can report both problems at once.
    /// </summary>
    private static async Task ValidateExistingVoucherEditAsync(DbConnection conn, int shId,
        List<VoucherValidationError> errors, int? requestedType = null, string[]? allowedSources = null)
    {
        await using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps the voucher row even without a linked fiscal year; IsClosed is then
        // null and counts as open.
        cmd.CommandText = @"SELECT s.Status, s.ShType, s.Source, fy.IsClosed
            FROM Accountings_Sh s
            LEFT JOIN Accounting_FiscalYear fy ON fy.FiscalYearID = s.FiscalYearID
            WHERE s.ShID = @id";
        cmd.Parameters.AddWithValue("@id", shId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
        {
            errors.Add(new VoucherValidationError(VoucherErrorCodes.RecordNotFound, "سند مورد نظر یافت نشد."));
            return;
        }

        var status = r.Text("Status");
        var shType = r.Int("ShType");
        var source = r.Text("Source");
        var fyClosed = !r.IsDBNull(r.GetOrdinal("IsClosed")) && r.Int("IsClosed") == 1;
        await r.CloseAsync();

        if (status == VoucherStatuses.Deleted)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.EditDeleted, "سند حذف شده و قابل ویرایش نیست."));
        if (status == VoucherStatuses.Approved)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.EditApproved, "سند تأیید شده و قابل ویرایش مستقیم نیست."));
        // A null allowedSources skips the source check, which is how the refund path uses this
        // method.
        if (allowedSources != null && !allowedSources.Contains(source))
            errors.Add(new VoucherValidationError(VoucherErrorCodes.UnsupportedEditSource,
                "این سند متعلق به فرم عمومی نیست و از مسیر مربوط باید ویرایش شود."));
        // For the general path, switching a stored receipt to a payment or the reverse is refused.
        if (requestedType.HasValue && requestedType.Value != shType)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.VoucherTypeMismatch,
                "نوع سند با سند ذخیره‌شده مغایرت دارد (دریافت/پرداخت را تغییر ندهید)."));
        if (fyClosed)
            errors.Add(new VoucherValidationError(VoucherErrorCodes.FiscalYearClosed, "سال مالی سند قبلی بسته است."));
    }

    /// <summary>Name of a CLOSED fiscal year whose range contains <paramref name="date"/>, or null.</summary>
    private static async Task<string?> ClosedFiscalYearNameAsync(DbConnection conn, DateTime date)
    {
        await using var cmd = conn.CreateCommand();
        // Among closed years covering the date, the one with the latest StartDate is returned.
        cmd.CommandText = @"SELECT Name FROM Accounting_FiscalYear
                            WHERE IsClosed=1 AND @d BETWEEN StartDate AND EndDate
                            ORDER BY StartDate DESC LIMIT 1";
        // Only the date part is passed, so the time of day does not take part in the range
        // comparison.
        cmd.Parameters.AddWithValue("@d", date.Date);
        var o = await cmd.ExecuteScalarAsync();
        // No match, or a null Name, gives null, and the caller then uses the "no fiscal year
        // defined" message.
        return o is null or DBNull ? null : Convert.ToString(o);
    }

    /// <summary>
    /// Internal and optionally bound to a transaction, so other code can run the same lookup inside
    /// its own save transaction.
    /// </summary>
    internal static async Task<FiscalYearInfo?> GetFiscalYearForDateAsync(DbConnection connection,
        DateTime date, DbTransaction? tx = null)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT FiscalYearID, Name, StartDate, EndDate, IsClosed
            FROM Accounting_FiscalYear
            WHERE @d BETWEEN StartDate AND EndDate
            ORDER BY FiscalYearID DESC LIMIT 1";
        cmd.Parameters.AddWithValue("@d", date.Date);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            return null;

        return new FiscalYearInfo(
            r.Int("FiscalYearID"),
            r.Text("Name"),
            r.DateVal("StartDate"),
            r.DateVal("EndDate"),
            r.Int("IsClosed") == 1);
    }
}
