/*
 * Provides one review ledger over financial vouchers: a paged search over a combined view, a
 * review step that moves a voucher to the centrally-recorded status, and a cancellation that is
 * handed to the service owning the voucher's origin. Search builds one WHERE fragment and binds
 * matching parameters separately to a count query and a page query, so BuildWhere and AddParams
 * must stay in step. Review checks the voucher head and its fiscal year before a conditional
 * UPDATE. Cancel reads the origin column and delegates or refuses. Each public method opens its
 * own connection from the injected factory.
 */
using System.Text;
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// موتور بازبینی واحد اسناد مالی: جست‌وجو در دفتر بازبینی، بازبینی (ثبت متمرکز)
/// و ابطال مرکزی.
///
/// ابطال مرکزی به مسیر منشأ همان سند می‌رود (حسابداری و دریافت/پرداخت:
/// AccountingVoucherService.CancelAsync، پرداخت شاگرد: StudentRefundService.CancelAsync،
/// دریافت شاگرد: ReceiptVoucherService.VoidAsync).
/// </summary>
public sealed class VoucherReviewService
{
    /// <summary>
    /// Connection factory used by all three public methods; each call creates, opens and disposes
    /// its own connection.
    /// </summary>
    private readonly MelroliaConnectionFactory db;
    /// <summary>
    /// The three injected services are used only by CancelAsync, which picks one of them by the
    /// voucher's origin value.
    /// </summary>
    private readonly AccountingVoucherService voucherService;
    private readonly StudentRefundService refundService;
    private readonly ReceiptVoucherService studentReceiptService;

    public VoucherReviewService(MelroliaConnectionFactory db,
                                AccountingVoucherService voucherService,
                                StudentRefundService refundService,
                                ReceiptVoucherService studentReceiptService)
    {
        this.db = db;
        this.voucherService = voucherService;
        this.refundService = refundService;
        this.studentReceiptService = studentReceiptService;
    }

    /// <summary>
    /// Maps the numeric sh_type to a display label; any other type falls back in SearchAsync to a
    /// generated label containing the number, e.g. type 7 shows the prefix followed by 7.
    /// </summary>
    private static readonly Dictionary<int, string> TypeLabels = new()
    {
        [1] = "سند دریافت و پرداخت",
        [2] = "سند حسابداری",
    };

    /// <summary>
    /// Keys are the origin values stored in the menba column, the same strings CancelAsync
    /// dispatches on; an unknown origin is shown as its raw value.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["StudentReceipt"]    = "سند دریافت شاگرد",
        ["StudentRefund"]     = "سند پرداخت شاگرد",
        ["CenterVoucher"]     = "سند دریافت و پرداخت",
        ["OperationsVoucher"] = "سند حسابداری",
        ["FamilySettlement"]  = "تسویه خانواده",
    };

    /// <summary>
    /// Every key maps to itself, so lookups return the stored status text, and unknown statuses
    /// also come back unchanged through the fallback.
    /// </summary>
    private static readonly Dictionary<string, string> StatusLabels = new()
    {
        ["می‌توان ثبت متمرکز کرد"] = "می‌توان ثبت متمرکز کرد",
        ["ثبت متمرکز شده"]         = "ثبت متمرکز شده",
        ["ابطال شده"]              = "ابطال شده",
        ["در دست تهیه"]            = "در دست تهیه",
    };

    /// <summary>
    /// Carries the SQL condition text produced by BuildWhere; it holds only placeholders, never
    /// user values.
    /// </summary>
    private record WhereClause(string Clause);

    /// <summary>
    /// جست‌وجوی صفحه‌بندی‌شده در دفتر بازبینی با فیلترهای تاریخ/نوع/منبع/وضعیت/
    /// شخص/حساب/صندوق/مرکز/کاربر ثبت و متن شرح سند.
    /// </summary>
    public async Task<(IReadOnlyList<VoucherReviewListItem> Items, int Total)>
        SearchAsync(DateTime? from, DateTime? to,
                    int? type, string? source, string? status,
                    int? studentId, int? accountId, int? cashBoxId,
                    int? centerId, int? userId,
                    string? q,
                    int page = 1, int pageSize = 30)
    {
        // Out-of-range paging is corrected rather than rejected: page 0 becomes 1, pageSize 2
        // becomes 5 and pageSize 500 becomes 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 5, 100);

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        // The same condition serves both the count and the page query, so Total counts every
        // matching row while Items holds at most one page.
        var where = BuildWhere(from, to, type, source, status,
                               studentId, accountId, cashBoxId, centerId, userId, q);

        await using var countCmd = new MySqlCommand(@"
            SELECT COUNT(*)
              FROM v_voucher_review_all
             WHERE " + where.Clause, conn);
        // Each command has its own parameter collection, so the filter values are bound again for
        // dataCmd further down.
        AddParams(countCmd, from, to, type, source, status,
                  studentId, accountId, cashBoxId, centerId, userId, q);
        // A null scalar is treated as a count of zero.
        var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

        // Sorting by date then id gives a stable order, so rows sharing a date do not move between
        // pages.
        await using var dataCmd = new MySqlCommand(@"
            SELECT sh_id, sh_factor_number, sh_factor_desc, sh_date, sh_type, tedad_sh_type,
                   menba, tedad_menba, status, rec_bed, rec_bes,
                   moein_id, moein_name, mablagh, toz_comp_name,
                   people_id, people_name, hs_title, hs_no,
                   so_id, so_name,
                   origin_vi_name,
                   confirm_user_name, confirm_date, confirm_desc,
                   cancel_user_name, cancel_date, cancel_reason
              FROM v_voucher_review_all
             WHERE " + where.Clause + @"
             ORDER BY sh_date DESC, sh_id DESC
             LIMIT @lim OFFSET @off", conn);

        AddParams(dataCmd, from, to, type, source, status,
                  studentId, accountId, cashBoxId, centerId, userId, q);
        dataCmd.Parameters.AddWithValue("@lim", pageSize);
        // Offset is derived from the corrected paging values, e.g. page 3 with pageSize 30 skips
        // 60 rows.
        dataCmd.Parameters.AddWithValue("@off", (page - 1) * pageSize);

        var items = new List<VoucherReviewListItem>();
        await using var r = await dataCmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // sh_type, menba and status are read once because each is stored raw and also used to
            // look up its label.
            var sType = r.GetInt32("sh_type");
            var menba = r.GetString("menba");
            var statusSql = r.GetString("status");
            // Only some columns are checked for NULL; rec_bed and rec_bes become 0 and the
            // reviewer, canceller, student and guardian fields become null, while the remaining
            // columns are read directly.
            items.Add(new VoucherReviewListItem(
                ShID: r.GetInt32("sh_id"),
                ShRef: r.GetInt64("sh_factor_number"),
                ShCode: r.GetString("sh_factor_desc"),
                VoucherDate: r.GetDateTime("sh_date"),
                ShType: sType,
                ShTypeName: TypeLabels.GetValueOrDefault(sType, $"نوع {sType}"),
                EntrySource: menba,
                EntrySourceName: SourceLabels.GetValueOrDefault(menba, menba),
                CashBoxAccountID: r.GetInt32("tedad_menba"),
                CashBoxName: r.GetString("tedad_sh_type"),
                TotalAmountFC: r.IsDBNull(r.GetOrdinal("rec_bed")) ? 0m : r.GetDecimal("rec_bed"),
                TotalAmountBC: r.IsDBNull(r.GetOrdinal("rec_bes")) ? 0m : r.GetDecimal("rec_bes"),
                CurrencyID: r.GetInt32("moein_id"),
                CurrencyCode: r.GetString("moein_name"),
                ExchangeRate: r.GetDecimal("mablagh"),
                Notes: r.GetString("toz_comp_name"),
                NoPaper: r.GetString("people_name"),
                ShStatus: statusSql,
                StatusName: StatusLabels.GetValueOrDefault(statusSql, statusSql),
                UserName: r.GetString("hs_title"),
                ParentBatchID: r.IsDBNull(r.GetOrdinal("hs_no")) ? null : r.GetInt32("hs_no"),
                StudentID: r.IsDBNull(r.GetOrdinal("so_id")) ? null : r.GetInt32("so_id"),
                StudentName: r.IsDBNull(r.GetOrdinal("so_name")) ? null : r.GetString("so_name"),
                GuardianName: r.IsDBNull(r.GetOrdinal("origin_vi_name")) ? null : r.GetString("origin_vi_name"),
                ReviewedByUserName: r.IsDBNull(r.GetOrdinal("confirm_user_name")) ? null : r.GetString("confirm_user_name"),
                ReviewedAt: r.IsDBNull(r.GetOrdinal("confirm_date")) ? null : r.GetDateTime("confirm_date"),
                ReviewNotes: r.IsDBNull(r.GetOrdinal("confirm_desc")) ? null : r.GetString("confirm_desc"),
                CancelledByUserName: r.IsDBNull(r.GetOrdinal("cancel_user_name")) ? null : r.GetString("cancel_user_name"),
                CancelledAt: r.IsDBNull(r.GetOrdinal("cancel_date")) ? null : r.GetDateTime("cancel_date"),
                CancelReason: r.IsDBNull(r.GetOrdinal("cancel_reason")) ? null : r.GetString("cancel_reason")));
        }

        return (items, total);
    }

    /// <summary>بازبینی (ثبت متمرکز) یک سند؛ سند ثبت‌متمرکزشده یا ابطال‌شده و سند
    /// سال مالی بسته بازبینی نمی‌شود.</summary>
    public async Task ReviewAsync(int shId, int userId, string? notes)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        // Reads the current status and fiscal year first so a missing, already-reviewed or
        // cancelled voucher gets a specific message before anything is changed.
        await using var chk = new MySqlCommand(@"
            SELECT status, fy_id FROM treasury_sanad_head WHERE sh_id = @id LIMIT 1", conn);
        chk.Parameters.AddWithValue("@id", shId);
        await using var cr = await chk.ExecuteReaderAsync();
        if (!await cr.ReadAsync())
            throw new InvalidOperationException("سند یافت نشد.");
        var status = cr.GetString("status");
        var fyId = cr.GetInt32("fy_id");
        // The reader must be closed before the next command runs on the same connection, because
        // MySqlConnector allows only one open reader per connection.
        await cr.CloseAsync();

        // Statuses other than these two pass this check; a voucher still in draft is rejected
        // later because the UPDATE matches zero rows.
        if (status == "ثبت متمرکز شده")
            throw new InvalidOperationException("این سند قبلاً ثبت متمرکز شده است.");
        if (status == "ابطال شده")
            throw new InvalidOperationException("فقط اسناد «می‌توان ثبت متمرکز کرد» بازبینی می‌شوند.");

        // سال مالی بسته = بازبینی بسته.
        await using var fyCmd = new MySqlCommand(@"
            SELECT is_closed FROM treasury_sanad_fy_con WHERE fy_id = @id LIMIT 1", conn);
        fyCmd.Parameters.AddWithValue("@id", fyId);
        // A missing fiscal-year row yields null, which becomes 0 and counts as open; only
        // is_closed = 1 blocks review.
        if (Convert.ToInt32(await fyCmd.ExecuteScalarAsync() ?? 0) == 1)
            throw new InvalidOperationException("سال مالی سند بسته است و بازبینی امکان‌پذیر نیست.");

        // The status condition in WHERE makes the change conditional, so a voucher whose status
        // changed after the earlier read is not updated.
        await using var cmd = new MySqlCommand(@"
            UPDATE treasury_sanad_head
               SET status = 'ثبت متمرکز شده', confirm_uid = @u, confirm_date = NOW(), confirm_desc = @n
             WHERE sh_id = @id AND status = 'می‌توان ثبت متمرکز کرد'", conn);
        cmd.Parameters.AddWithValue("@id", shId);
        cmd.Parameters.AddWithValue("@u", userId);
        // notes may be null, in which case confirm_desc is set to NULL.
        cmd.Parameters.AddWithValue("@n", notes);
        // Zero affected rows covers both a draft voucher and a status that changed after the
        // check.
        if (await cmd.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException("سند در وضعیت قابل بازبینی نیست.");
    }

    /// <summary>ابطال مرکزی یک سند؛ مسیر ابطال به منشأ سند بستگی دارد:
    /// پرداخت شاگرد → StudentRefundService.CancelAsync، اسناد دریافت و پرداخت و
    /// حسابداری → AccountingVoucherService.CancelAsync، دریافت شاگرد →
    /// ReceiptVoucherService.VoidAsync؛ تسویه خانواده ابطال نمی‌شود.</summary>
    public async Task CancelAsync(int shId, int userId, string reason)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT menba FROM treasury_sanad_head WHERE sh_id = @id LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@id", shId);
        // A missing row and a NULL origin are both reported as a voucher that was not found.
        var scalar = await cmd.ExecuteScalarAsync();
        if (scalar is null || scalar == DBNull.Value)
            throw new InvalidOperationException("سند یافت نشد.");
        // The origin string decides the route; the comparisons below are exact and case-sensitive.
        var menba = scalar.ToString() ?? "";

        if (menba == "StudentRefund")
        {
            await refundService.CancelAsync(shId, userId, reason);
            return;
        }

        // Both the receipt/payment and the accounting origins go through the same accounting
        // cancellation.
        if (menba == "CenterVoucher" || menba == "OperationsVoucher")
        {
            await voucherService.CancelAsync(shId, userId, reason);
            return;
        }

        if (menba == "StudentReceipt")
        {
            // سند دریافت شاگرد از مسیر ابطال سند دریافت باطل می‌شود.
            await studentReceiptService.VoidAsync(shId, reason, userId);
            return;
        }

        // Family settlement vouchers are refused here, and the message points to the family
        // settlement process.
        if (menba == "FamilySettlement")
            throw new InvalidOperationException("اسناد تسویه خانواده در این دفتر قابل ابطال نیستند؛ " +
                                                "باید از فرایند تسویه خانواده اصلاح شوند.");

        // Any origin not listed above, including an empty one, ends in this error and nothing is
        // cancelled.
        throw new InvalidOperationException(
            $"ابطال سند با منشأ «{menba}» در دفاتر بین‌شعبه‌ای پشتیبانی نمی‌شود.");
    }

    /// <summary>
    /// Adds one condition per supplied filter and joins them with AND; with no filters it returns
    /// 1=1 so the fixed WHERE keyword stays valid.
    /// </summary>
    private static WhereClause BuildWhere(DateTime? from, DateTime? to,
                                          int? type, string? source, string? status,
                                          int? studentId, int? accountId, int? cashBoxId,
                                          int? centerId, int? userId, string? q)
    {
        var parts = new List<string>();
        if (from.HasValue) parts.Add("sh_date >= @from");
        if (to.HasValue) parts.Add("sh_date <= @to");
        if (type.HasValue) parts.Add("sh_type = @type");
        // Blank or whitespace-only strings count as no filter, using the same test AddParams uses
        // before binding.
        if (!string.IsNullOrWhiteSpace(source)) parts.Add("menba = @source");
        if (!string.IsNullOrWhiteSpace(status)) parts.Add("status = @status");
        if (studentId.HasValue) parts.Add("people_id = @stu");
        if (accountId.HasValue) parts.Add("moein_id = @acc");
        if (cashBoxId.HasValue) parts.Add("cash_box_id = @cb");
        // The center filter matches either of two columns and reuses one parameter for both
        // placeholders.
        if (centerId.HasValue) parts.Add("(origin_vi_id = @ctr OR cr_sa_in = @ctr)");
        if (userId.HasValue) parts.Add("cr_user = @usr");
        // The text filter searches only sh_factor_desc.
        if (!string.IsNullOrWhiteSpace(q)) parts.Add("sh_factor_desc LIKE @q");
        return new WhereClause(parts.Count == 0 ? "1=1" : string.Join(" AND ", parts));
    }

    /// <summary>
    /// Must add exactly the parameters whose placeholders BuildWhere emitted, using identical
    /// conditions; a placeholder without a bound value would make the query fail.
    /// </summary>
    private static void AddParams(MySqlCommand cmd, DateTime? from, DateTime? to,
                                  int? type, string? source, string? status,
                                  int? studentId, int? accountId, int? cashBoxId,
                                  int? centerId, int? userId, string? q)
    {
        // Both date bounds are cut to midnight, so the time part of the supplied values is
        // ignored.
        if (from.HasValue) cmd.Parameters.AddWithValue("@from", from.Value.Date);
        if (to.HasValue) cmd.Parameters.AddWithValue("@to", to.Value.Date);
        if (type.HasValue) cmd.Parameters.AddWithValue("@type", type.Value);
        if (!string.IsNullOrWhiteSpace(source)) cmd.Parameters.AddWithValue("@source", source.Trim());
        if (!string.IsNullOrWhiteSpace(status)) cmd.Parameters.AddWithValue("@status", status.Trim());
        if (studentId.HasValue) cmd.Parameters.AddWithValue("@stu", studentId.Value);
        if (accountId.HasValue) cmd.Parameters.AddWithValue("@acc", accountId.Value);
        if (cashBoxId.HasValue) cmd.Parameters.AddWithValue("@cb", cashBoxId.Value);
        if (centerId.HasValue) cmd.Parameters.AddWithValue("@ctr", centerId.Value);
        if (userId.HasValue) cmd.Parameters.AddWithValue("@usr", userId.Value);
        // The search text is trimmed and wrapped in wildcards, e.g. " abc " becomes %abc%,
        // matching it anywhere in the description.
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", "%" + q.Trim() + "%");
    }
}

/// <summary>خطای اعتبارسنجی سند: کد خطا + پیام فارسی + اینکه آیا هشدار است
/// یا خطای مانع ثبت.</summary>
public sealed record VoucherValidationError(string Code, string Message, bool IsWarning = false);

/// <summary>نتیجهٔ اعتبارسنجی یک سند همراه با فهرست خطاها و هشدارها.</summary>
public sealed record VoucherValidationResult(bool IsValid,
                                             IReadOnlyList<VoucherValidationError> Errors);
