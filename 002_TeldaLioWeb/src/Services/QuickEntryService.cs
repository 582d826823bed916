/*
 * Records quick daily expense or revenue entries as one-line accounting vouchers, and manages the
 * "quick types" that supply each line's account. Resolve turns a route segment into a kind, a
 * voucher type number and a permission form. The kind string then reaches every query, so types,
 * accounts and vouchers of the other kind are rejected or filtered out. Create and update validate
 * the request, load an active type of that kind, build a voucher in the base currency at rate 1,
 * and pass it to AccountingVoucherService to store. Update and cancel first confirm that the
 * voucher's quick type has the same kind. Each method opens its own connection, and no state is
 * kept between calls beyond the two injected services.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;
namespace TeldaLio.Web.Services;
/// <summary>
/// سند سریع: یک فرم ساده برای ثبت هزینه یا درآمد روزانه. هر ثبت همان سند
/// حسابداری معمول است، با یک سطر. به جای دریافت شماره حساب، کاربر یک «نوع»
/// انتخاب می‌کند که حساب سطر سند را به‌صورت خودکار پر می‌کند.
/// </summary>
public sealed class QuickEntryService
{
    /// <summary>
    /// Connection source; every public and helper method opens its own connection from it rather
    /// than sharing one.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Does the actual voucher create, update and cancel; this class only validates, checks kinds
    /// and shapes the request.
    /// </summary>
    private readonly AccountingVoucherService _vouchers;
    /// <summary>
    /// Permission form names, returned by Resolve for the caller to check access with.
    /// </summary>
    public const string ExpenseForm = "Accounting.QuickExpenses";
    public const string RevenueForm = "Accounting.QuickRevenues";
    /// <summary>The kind whose entries receive money.</summary>
    public const string ReceiptKind = "Revenue";
    /// <summary>
    /// Both dependencies are injected and held read-only; the service keeps no other per-instance
    /// state.
    /// </summary>
    public QuickEntryService(MelroliaConnectionFactory db, AccountingVoucherService vouchers)
    {
        _db = db;
        _vouchers = vouchers;
    }
    /// <summary>
    /// Maps the route segment to the kind, the voucher type number and the permission form; any
    /// other segment, or null, throws.
    /// </summary>
    public static (string Kind, int ShType, string Form) Resolve(string route)
    {
        // Matching is case-insensitive through ToLowerInvariant; a null route yields null, which
        // falls to the discard arm and throws like any unknown segment.
        return route?.ToLowerInvariant() switch
        {
            "expenses" => ("Expense", 1, ExpenseForm),
            "revenues" => (ReceiptKind, 2, RevenueForm),
            _ => throw new ArgumentException(nameof(route)),
        };
    }
    /// <summary>
    /// Lists the quick types of one kind with their linked account and a count of their
    /// non-cancelled vouchers. The inner join returns only types whose AccountID matches an
    /// ac_account row.
    /// </summary>
    public async Task<IReadOnlyList<QuickType>> GetTypesAsync(string kind, bool includeInactive)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Only a fixed literal is interpolated into the SQL, chosen by includeInactive; the kind
        // itself is bound as a parameter.
        await using var cmd = new MySqlCommand($"""
            SELECT t.TypeID, t.Kind, t.TypeCode, t.NameAr, t.AccountID, a.AccountCode, a.AccountName,
                   t.Icon, t.SortOrder, t.IsActive, t.IsSystem,
                   (SELECT COUNT(*) FROM ac_voucher v WHERE v.QuickTypeID = t.TypeID
                    AND v.Status <> 'Cancelled') AS UsageCount
            FROM ac_quick_type t
            JOIN ac_account a ON a.AccountID = t.AccountID
            WHERE t.Kind = @kind {(includeInactive ? "" : "AND t.IsActive = 1")}
            ORDER BY t.SortOrder, t.NameAr;
            """, conn);
        cmd.Parameters.AddWithValue("@kind", kind);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<QuickType>();
        while (await r.ReadAsync())
        {
            list.Add(new QuickType(
                DbRows.Int(r, "TypeID"),
                DbRows.Text(r, "Kind"),
                DbRows.Text(r, "TypeCode"),
                DbRows.Text(r, "NameAr"),
                r.IsDBNull(r.GetOrdinal("AccountID")) ? null : DbRows.Int(r, "AccountID"),
                DbRows.TextOrNull(r, "AccountCode"),
                DbRows.TextOrNull(r, "AccountName"),
                DbRows.TextOrNull(r, "Icon"),
                DbRows.Int(r, "SortOrder"),
                DbRows.Int(r, "IsActive") == 1,
                DbRows.Int(r, "IsSystem") == 1,
                DbRows.Int(r, "UsageCount")));
        }
        return list;
    }
    /// <summary>
    /// Inserts a type when req.TypeID is null, otherwise updates it; returns the type id either
    /// way.
    /// </summary>
    public async Task<int> SaveTypeAsync(string kind, SaveTypeRequest req)
    {
        // The name is trimmed before the length check, so "  a  " counts as 1 character and is
        // rejected; a null name becomes empty and is rejected too.
        var name = (req.NameAr ?? "").Trim();
        if (name.Length is < 2 or > 120)
            throw new ArgumentException(nameof(name));
        // A blank icon is stored as NULL; a non-blank one is trimmed and may be at most 16
        // characters.
        var icon = string.IsNullOrWhiteSpace(req.Icon) ? null : req.Icon.Trim();
        if (icon is { Length: > 16 })
            throw new ArgumentException(nameof(icon));

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // حساب باید وجود داشته باشد، سطح آخر و مطابق با نوع باشد.
        await EnsurePostableAccountAsync(conn, req.AccountID, kind);
        // The update is limited to a row of the same kind with IsSystem=0, so system types and
        // types of the other kind cannot be changed here.
        if (req.TypeID is { } tid)
        {
            await using var cmd = new MySqlCommand("""
                UPDATE ac_quick_type SET NameAr=@name, AccountID=@acc, Icon=@icon, SortOrder=@order,
                       IsActive=@active
                WHERE TypeID=@id AND Kind=@kind AND IsSystem=0;
                """, conn);
            cmd.Parameters.AddWithValue("@id", tid);
            AddTypeParams(cmd, kind, name, req, icon);
            // A zero count, which covers an unknown id, a type of the other kind or a system type,
            // is reported as an error rather than a silent no-op.
            if (await cmd.ExecuteNonQueryAsync() == 0)
                throw new InvalidOperationException(nameof(SaveTypeAsync));
            return tid;
        }
        else
        {
            // The generated TypeCode is "CUST_" plus the UTC time to the second plus a random
            // integer from 0 to 999. IsSystem is fixed at 0, so user-created types stay editable.
            // LAST_INSERT_ID in the same batch returns the new key.
            await using var cmd = new MySqlCommand("""
                INSERT INTO ac_quick_type (Kind, TypeCode, NameAr, AccountID, Icon, SortOrder, IsActive, IsSystem)
                VALUES (@kind, CONCAT('CUST_', DATE_FORMAT(UTC_TIMESTAMP(),'%Y%m%d%H%i%s'), FLOOR(RAND()*1000)),
                        @name, @acc, @icon, @order, @active, 0);
                SELECT LAST_INSERT_ID();
                """, conn);
            AddTypeParams(cmd, kind, name, req, icon);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }
    }

    /// <summary>
    /// Shared by the insert and update commands so both bind the same parameter names. SortOrder is
    /// clamped, for example -5 becomes 0 and 12000 becomes 9999. A null icon is sent as DBNull.
    /// </summary>
    private static void AddTypeParams(MySqlCommand cmd, string kind, string name, SaveTypeRequest req, string? icon)
    {
        cmd.Parameters.AddWithValue("@kind", kind);
        cmd.Parameters.AddWithValue("@name", name);
        cmd.Parameters.AddWithValue("@acc", req.AccountID);
        cmd.Parameters.AddWithValue("@icon", icon ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@order", Math.Clamp(req.SortOrder, 0, 9999));
        cmd.Parameters.AddWithValue("@active", req.IsActive);
    }
    /// <summary>
    /// Rejects an account that does not exist, whose Nature differs from the kind, that is a group
    /// or cash-box account, or that is inactive. Only the nature mismatch carries a readable
    /// message; the other cases throw with the method name.
    /// </summary>
    private static async Task EnsurePostableAccountAsync(MySqlConnection conn, int accountId, string kind)
    {
        await using var cmd = new MySqlCommand("""
            SELECT Nature, IsGroup, IsCashBox, IsActive FROM ac_account WHERE AccountID=@id;
            """, conn);
        cmd.Parameters.AddWithValue("@id", accountId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            throw new ArgumentException(nameof(EnsurePostableAccountAsync));
        if (DbRows.Text(r, "Nature") != kind)
            throw new ArgumentException(kind == "Expense" ? "حساب انتخاب‌شده از نوع هزینه نیست." : "حساب انتخاب‌شده از نوع درآمد نیست.");
        if (DbRows.Int(r, "IsGroup") == 1 || DbRows.Int(r, "IsCashBox") == 1)
            throw new ArgumentException(nameof(EnsurePostableAccountAsync));
        if (DbRows.Int(r, "IsActive") != 1)
            throw new ArgumentException(nameof(EnsurePostableAccountAsync));
    }
    /// <summary>
    /// Offers the same accounts EnsurePostableAccountAsync would accept: matching nature, active,
    /// not a group and not a cash box. This keeps picker results saveable. A non-blank q is trimmed
    /// and wrapped as %q% to match anywhere in the code or the name.
    /// </summary>
    public async Task<IReadOnlyList<object>> SearchAccountsAsync(string kind, string? q)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand("""
            SELECT AccountID, AccountCode, AccountName FROM ac_account
            WHERE Nature=@kind AND IsActive=1 AND IsGroup=0 AND IsCashBox=0
              AND (@q IS NULL OR AccountCode LIKE @q OR AccountName LIKE @q)
            ORDER BY AccountCode;
            """, conn);
        cmd.Parameters.AddWithValue("@kind", kind);
        cmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : "%" + q.Trim() + "%");
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<object>();
        while (await r.ReadAsync())
            list.Add(new
            {
                AccountID = DbRows.Int(r, "AccountID"),
                AccountCode = DbRows.Text(r, "AccountCode"),
                AccountName = DbRows.Text(r, "AccountName"),
            });
        return list;
    }
    /// <summary>
    /// Order matters: the request is validated before any database work. The type is then loaded
    /// and checked for kind, activity and a linked account before the voucher is built. The
    /// returned id is the header ShID of the voucher created by AccountingVoucherService.
    /// </summary>
    public async Task<int> CreateAsync(string kind, int shType, SaveEntryRequest req, int userId, UserAccountingContext ctx)
    {
        Validate(req);
        var type = await LoadUsableTypeAsync(kind, req.TypeID);
        // The base currency is read fresh on each call; BuildVoucher always pairs it with an
        // exchange rate of 1.
        var voucher = BuildVoucher(shType, type, req, await GetBaseCurrencyIdAsync());
        var created = await _vouchers.CreateAsync(voucher, userId, ctx);
        return created.Header.ShID;
    }
    /// <summary>
    /// The kind check on the existing voucher runs before the type lookup. An entry of the other
    /// kind, or a voucher with no quick type, is refused even when the new TypeID is valid.
    /// </summary>
    public async Task UpdateAsync(string kind, int shType, int shId, SaveEntryRequest req, int userId, UserAccountingContext ctx)
    {
        Validate(req);
        await EnsureEntryOfKindAsync(kind, shId);
        var type = await LoadUsableTypeAsync(kind, req.TypeID);
        var voucher = BuildVoucher(shType, type, req, await GetBaseCurrencyIdAsync());
        await _vouchers.UpdateAsync(shId, voucher, userId, ctx);
    }
    /// <summary>
    /// The reason must have at least 3 characters after trimming; the trimmed text is what gets
    /// stored.
    /// </summary>
    public async Task CancelAsync(string kind, int shId, int userId, string reason)
    {
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
            throw new ArgumentException(nameof(reason));
        await EnsureEntryOfKindAsync(kind, shId);
        await _vouchers.CancelAsync(shId, userId, reason.Trim());
    }
    /// <summary>
    /// Amount must be strictly positive, and EntryDate must not be default(DateTime). Description
    /// may be null, but it is limited to 400 characters before trimming.
    /// </summary>
    private static void Validate(SaveEntryRequest req)
    {
        if (req.Amount <= 0)
            throw new ArgumentException(nameof(req.Amount));
        if (req.EntryDate == default)
            throw new ArgumentException(nameof(req.EntryDate));
        if ((req.Description ?? "").Length > 400)
            throw new ArgumentException(nameof(req.Description));
    }
    /// <summary>
    /// Builds a single-line voucher. The header Notes join the type name and description, so type
    /// "Rent" with description "Office" gives "Rent - Office"; the line Notes get just "Office", or
    /// "Rent" when the description is blank. CenterID fills both the header center and the line
    /// cost center.
    /// </summary>
    private static SaveAccountingVoucherRequest BuildVoucher(int shType, (int TypeID, string NameAr, int AccountID) type, SaveEntryRequest req, int baseCurrencyId)
    {
        var desc = string.IsNullOrWhiteSpace(req.Description) ? null : req.Description.Trim();
        return new SaveAccountingVoucherRequest
        {
            VoucherDate = req.EntryDate.Date,
            ShType = shType,
            CashBoxAccountID = req.CashBoxAccountID,
            CurrencyID = baseCurrencyId,
            ExchangeRate = 1m,
            CenterID = req.CenterID,
            Notes = desc is null ? type.NameAr : type.NameAr + " - " + desc,
            NoPaper = string.IsNullOrWhiteSpace(req.ReferenceNo) ? null : req.ReferenceNo.Trim(),
            QuickTypeID = type.TypeID,
            Lines = [new AccountingVoucherLineRequest
            {
                // The line account always comes from the quick type, never from the request; this
                // is how choosing a type fills in the account.
                AccountID = type.AccountID,
                Amount = req.Amount,
                CostCenterID = req.CenterID,
                Notes = desc ?? type.NameAr,
            }],
        };
    }
    /// <summary>
    /// A missing type and a type of the other kind throw the same error, so the caller cannot tell
    /// them apart. A type with no account gets a message naming it.
    /// </summary>
    private async Task<(int TypeID, string NameAr, int AccountID)> LoadUsableTypeAsync(string kind, int typeId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand("""
            SELECT TypeID, Kind, IsActive, AccountID, NameAr FROM ac_quick_type WHERE TypeID=@id;
            """, conn);
        cmd.Parameters.AddWithValue("@id", typeId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync() || DbRows.Text(r, "Kind") != kind)
            throw new ArgumentException(nameof(LoadUsableTypeAsync));
        if (DbRows.Int(r, "IsActive") != 1)
            throw new ArgumentException(nameof(LoadUsableTypeAsync));
        if (r.IsDBNull(r.GetOrdinal("AccountID")))
            throw new ArgumentException("نوع «" + DbRows.Text(r, "NameAr") + "» به هیچ حسابی متصل نیست.");
        return (DbRows.Int(r, "TypeID"), DbRows.Text(r, "NameAr"), DbRows.Int(r, "AccountID"));
    }
    /// <summary>
    /// Reads the kind of the voucher's quick type. An unknown ShID, or a voucher with no matching
    /// quick type, gives no row and therefore null, and is refused like a kind mismatch.
    /// </summary>
    private async Task EnsureEntryOfKindAsync(string kind, int shId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand("""
            SELECT qt.Kind FROM ac_voucher v
            JOIN ac_quick_type qt ON qt.TypeID = v.QuickTypeID
            WHERE v.ShID=@id;
            """, conn);
        cmd.Parameters.AddWithValue("@id", shId);
        var actual = await cmd.ExecuteScalarAsync() as string;
        if (actual is null || actual != kind)
            throw new InvalidOperationException(kind == "Expense" ? "این سند، سند هزینهٔ سریع نیست." : "این سند، سند درآمد سریع نیست.");
    }
    // واحد پول پایه؛ سند سریع همیشه در این واحد و با نرخ ۱ ثبت می‌شود.
    private async Task<int> GetBaseCurrencyIdAsync()
    {
        // Takes the first base currency row; if there is none the scalar is null and the call
        // throws, which blocks create and update.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand("SELECT CurrencyID FROM ac_currency WHERE IsBase = 1 LIMIT 1;", conn);
        var scalar = await cmd.ExecuteScalarAsync() ?? throw new InvalidOperationException(nameof(GetBaseCurrencyIdAsync));
        return Convert.ToInt32(scalar);
    }
    /// <summary>
    /// جستجوی سند سريع (هزینه یا درآمد به‌صورت جداگانه) همراه با خلاصهٔ مبلغ و تعداد
    /// هر نوع. خلاصه، شمارش و فهرست از یک WHERE مشترک ساخته می‌شوند تا فیلترها
    /// هم‌خوان بمانند.
    /// </summary>
    public async Task<object> SearchAsync(string kind, DateTime? from, DateTime? to, int? typeId, int? userId, int? cashBoxId, string? q, bool includeCancelled, int page, int pageSize)
    {
        // Page is at least 1 and pageSize is held between 10 and 200. For example, page 3 with
        // size 50 gives offset 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 200);
        // One filter text is shared by the summary, count and list queries so they all select the
        // same vouchers. Each null filter disables its own condition through the "@x IS NULL OR"
        // form.
        var where = """
            WHERE qt.Kind = @kind
              AND (@from IS NULL OR v.VoucherDate >= @from)
              AND (@to IS NULL OR v.VoucherDate <= @to)
              AND (@typeId IS NULL OR v.QuickTypeID = @typeId)
              AND (@userId IS NULL OR v.CreatedBy = @userId)
              AND (@boxId IS NULL OR v.CashBoxAccountID = @boxId)
              AND (@q IS NULL OR v.ShCode LIKE @q OR v.Notes LIKE @q OR v.NoPaper LIKE @q)
            """;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var byType = new List<object>();
        decimal total = 0;
        int count = 0;
        {
            // The summary always excludes cancelled vouchers, whatever includeCancelled says. So
            // sumAmount and sumCount can be lower than the list total when cancelled entries are
            // included. Rows come ordered by per-type amount, largest first.
            await using var sum = new MySqlCommand(
                "SELECT qt.TypeID, qt.NameAr, qt.Icon, COUNT(*) AS RowsCount, SUM(v.Amount) AS TotalAmount\n" +
                "FROM ac_voucher v JOIN ac_quick_type qt ON qt.TypeID = v.QuickTypeID\n" +
                where +
                "\nAND v.Status <> 'Cancelled'\nGROUP BY qt.TypeID, qt.NameAr, qt.Icon\nORDER BY TotalAmount DESC;", conn);
            BindFilters(sum);
            // The reader sits in its own block so it is disposed before the next command runs. A
            // MySQL connection cannot run a command while another reader is still open on it.
            await using var r = await sum.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var amount = DbRows.Decimal(r, "TotalAmount");
                var typeRows = DbRows.Int(r, "RowsCount");
                total += amount;
                // sumCount is built by adding the per-type counts, so it equals the number of
                // non-cancelled vouchers that match.
                count += typeRows;
                byType.Add(new
                {
                    TypeID = DbRows.Int(r, "TypeID"),
                    NameAr = DbRows.Text(r, "NameAr"),
                    Icon = DbRows.TextOrNull(r, "Icon"),
                    Rows = typeRows,
                    Amount = amount,
                });
            }
        }

        // This count uses includeCancelled, unlike the summary; it becomes the "total" the client
        // pages against.
        await using var cmd = new MySqlCommand(
            $"SELECT COUNT(*) FROM ac_voucher v JOIN ac_quick_type qt ON qt.TypeID = v.QuickTypeID\n{where}\n{(includeCancelled ? "" : "AND v.Status <> 'Cancelled'")}",
            conn);
        BindFilters(cmd);
        var result = await cmd.ExecuteScalarAsync();
        var rows = Convert.ToInt32(result);

        var items = new List<EntryRow>();
        await using var listCmd = new MySqlCommand(
            $"""
            SELECT v.ShID, v.ShCode, v.VoucherDate AS EntryDate, v.Status, v.NoPaper AS ReferenceNo,
                   qt.TypeID, qt.NameAr AS TypeName, qt.Icon,
                   v.CashBoxAccountID, cb.AccountName AS CashBoxName, v.CenterID,
                   v.Amount, v.Notes AS Description, v.CreatedBy AS UserID, u.FullName AS UserName,
                   v.CancelReason
            FROM ac_voucher v
            JOIN ac_quick_type qt ON qt.TypeID = v.QuickTypeID
            LEFT JOIN ac_account cb ON cb.AccountID = v.CashBoxAccountID
            LEFT JOIN sys_user u ON u.UserID = v.CreatedBy
            {where}
            {(includeCancelled ? "" : "AND v.Status <> 'Cancelled'")}
            ORDER BY v.VoucherDate DESC, v.ShID DESC
            LIMIT @limit OFFSET @offset;
            """,
            conn);
        BindFilters(listCmd);
        listCmd.Parameters.AddWithValue("@limit", pageSize);
        // @limit and @offset are bound only on the list command, since the other two queries have
        // no paging.
        listCmd.Parameters.AddWithValue("@offset", (page - 1) * pageSize);
        await using var rr = await listCmd.ExecuteReaderAsync();
        while (await rr.ReadAsync())
            items.Add(new EntryRow(
                DbRows.Int(rr, "ShID"),
                DbRows.Text(rr, "ShCode"),
                DbRows.DateVal(rr, "EntryDate"),
                DbRows.Text(rr, "Status"),
                DbRows.TextOrNull(rr, "ReferenceNo"),
                DbRows.Int(rr, "TypeID"),
                DbRows.Text(rr, "TypeName"),
                DbRows.TextOrNull(rr, "Icon"),
                DbRows.Int(rr, "CashBoxAccountID"),
                DbRows.Text(rr, "CashBoxName"),
                rr.IsDBNull(rr.GetOrdinal("CenterID")) ? null : DbRows.Int(rr, "CenterID"),
                DbRows.Decimal(rr, "Amount"),
                DbRows.TextOrNull(rr, "Description"),
                DbRows.Int(rr, "UserID"),
                DbRows.Text(rr, "UserName"),
                DbRows.TextOrNull(rr, "CancelReason")));

        return new
        {
            items,
            total = rows,
            page,
            pageSize,
            sumAmount = total,
            sumCount = count,
            byType,
        };

        // Each command gets its own fresh parameters, because a parameter collection belongs to
        // one command. Dates are cut to their date part, and a non-blank q becomes %q% for
        // matching on code, notes or reference number.
        void BindFilters(MySqlCommand c)
        {
            c.Parameters.AddWithValue("@kind", kind);
            c.Parameters.AddWithValue("@from", (object?)from?.Date ?? DBNull.Value);
            c.Parameters.AddWithValue("@to", (object?)to?.Date ?? DBNull.Value);
            c.Parameters.AddWithValue("@typeId", (object?)typeId ?? DBNull.Value);
            c.Parameters.AddWithValue("@userId", (object?)userId ?? DBNull.Value);
            c.Parameters.AddWithValue("@boxId", (object?)cashBoxId ?? DBNull.Value);
            c.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q)
                ? DBNull.Value
                : "%" + q.Trim() + "%");
        }
    }
    /// <summary>
    /// Gathers the form's dropdown data on one connection, each reader disposed before the next
    /// query. It covers active cash boxes, active cost centers, the user's default cash box and
    /// base currency display details.
    /// </summary>
    public async Task<object> GetLookupsAsync(int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var boxes = new List<object>();
        await using (var cmd = new MySqlCommand("SELECT AccountID, AccountCode, AccountName FROM ac_account WHERE IsCashBox = 1 AND IsActive = 1 ORDER BY AccountCode;", conn))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                boxes.Add(new
                {
                    AccountID = DbRows.Int(r, "AccountID"),
                    AccountCode = DbRows.Text(r, "AccountCode"),
                    AccountName = DbRows.Text(r, "AccountName"),
                });
        var centers = new List<object>();
        await using (var cmd = new MySqlCommand("SELECT CenterID, CenterCode, CenterName FROM ac_cost_center WHERE IsActive = 1 ORDER BY CenterCode;", conn))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                centers.Add(new
                {
                    CenterID = DbRows.Int(r, "CenterID"),
                    CenterCode = DbRows.Text(r, "CenterCode"),
                    CenterName = DbRows.Text(r, "CenterName"),
                });
        int? myBox = null;
        {
            await using var cmd = new MySqlCommand("SELECT CashBoxAccountID FROM sys_user WHERE UserID = @uid;", conn);
            cmd.Parameters.AddWithValue("@uid", userId);
            // myBoxId stays null both when the user row is missing and when its CashBoxAccountID
            // is NULL.
            if (await cmd.ExecuteScalarAsync() is { } a && a != DBNull.Value)
                myBox = Convert.ToInt32(a);
        }
        // These defaults are returned as they are when no base currency row exists.
        var currencyName = "ریال";
        var decimals = 0;
        await using (var cmd = new MySqlCommand("SELECT CurrencyName, Decimals FROM ac_currency WHERE IsBase = 1 LIMIT 1;", conn))
        await using (var r = await cmd.ExecuteReaderAsync())
            if (await r.ReadAsync())
            {
                currencyName = DbRows.Text(r, "CurrencyName");
                decimals = DbRows.Int(r, "Decimals");
            }
        return new
        {
            cashBoxes = boxes,
            costCenters = centers,
            myBoxId = myBox,
            currencyName,
            decimals,
        };
    }
    /// <summary>
    /// One quick type as listed by GetTypesAsync; UsageCount counts only its non-cancelled
    /// vouchers.
    /// </summary>
    public sealed record QuickType(
        int TypeID, string Kind, string TypeCode, string NameAr, int? AccountID,
        string? AccountCode, string? AccountName, string? Icon, int SortOrder,
        bool IsActive, bool IsSystem, int UsageCount);

    /// <summary>
    /// A null TypeID makes SaveTypeAsync insert; a value makes it update that type.
    /// </summary>
    public sealed record SaveTypeRequest(
        int? TypeID, string? NameAr, int AccountID, string? Icon, int SortOrder,
        bool IsActive);

    /// <summary>
    /// Input for both create and update; TypeID selects the quick type whose account fills the
    /// voucher line.
    /// </summary>
    public sealed record SaveEntryRequest(
        int TypeID, DateTime EntryDate, decimal Amount, int CashBoxAccountID,
        int? CenterID, string? Description, string? ReferenceNo);

    /// <summary>
    /// One search result row; Description holds the voucher header Notes, which include the type
    /// name.
    /// </summary>
    public sealed record EntryRow(
        int ShID, string ShCode, DateTime EntryDate, string Status, string? ReferenceNo,
        int TypeID, string TypeName, string? Icon, int CashBoxAccountID, string CashBoxName,
        int? CenterID, decimal Amount, string? Description, int UserID, string UserName,
        string? CancelReason);
}
