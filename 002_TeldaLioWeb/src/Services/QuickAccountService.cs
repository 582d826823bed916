/*
 * Creates detail accounts on the fly under a fixed parent account for each kind, and lists them.
 * Every public entry point maps a kind key to a fixed definition through Resolve. It then finds
 * the parent through GetParentAsync, which prefers the first valid rule row and otherwise falls
 * back to a fixed account code. EnsureParentSound checks that parent before any work.
 * GetContextAsync previews the next code and child count; CreateAsync runs the insert in its own
 * transaction; the public CreateCoreAsync overload runs it on the caller's connection and
 * transaction; ListAsync returns the children with their ledger balances.
 */
using System.Data.Common;
using System.Text;
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// سرویس «سریع‌ثبت» — ساخت حساب تفصیلی زیر والدِ هر پسوند از هر نقطهٔ برنامه
/// بدون خروج از صفحه.
///
/// والد هر پسوند از جدول قواعد («سند والد شناور») خوانده می‌شود. اگر برای یک
/// پسوند رکوردی ثبت نشده باشد، به ریشهٔ پیش‌فرضِ همان پسوند برمی‌گردیم.
/// </summary>
public sealed class QuickAccountService
{
    /// <summary>
    /// Keys are matched case-insensitively, so "Shobe" resolves like "shobe". Each definition fixes
    /// the rule key read from the rules table, the fallback parent code, the account type and
    /// DMType the parent must have, and the prefix used for default notes.
    /// </summary>
    private static readonly Dictionary<string, QuickKindDef> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tanzim"] = new QuickKindDef("tanzim", "تنظیم کننده", "تنظیم کنندگان",
            "حساب_والد_تنظیم_کننده", "2060002", "حساب‌های تفصیلی", 0, "تنظیم کننده"),
        ["shobe"] = new QuickKindDef("shobe", "شعبه", "شعبه‌ها",
            "حساب_والد_شعبه", "2050000", "حساب‌های تفصیلی", 1, "شعبه"),
        ["عملاء POS"] = new QuickKindDef("عملاء POS", "عملاء POS", "عملاء POS",
            "حساب_والد_عملاء_POS", "", "حساب‌های تفصیلی", 0, "عملاء POS"),
    };

    private readonly MelroliaConnectionFactory _db;

    public QuickAccountService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// Built anew on every read and exposes only key, label and plural, never rule keys or fallback
    /// codes.
    /// </summary>
    public static IReadOnlyList<object> AvailableKinds =>
        Kinds.Values.Select(k => new { kind = k.Key, label = k.Label, plural = k.Plural }).Cast<object>().ToList();

    public async Task<QuickAccountContext> GetContextAsync(string kind)
    {
        var def = Resolve(kind);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Unlike ListAsync, a missing parent is an error here; the message names both the rule key
        // and the fallback code so either can be set up.
        var parent = await GetParentAsync(conn, null, def) ??
                     throw new InvalidOperationException(
                         $"حساب مرجع «{def.Label}» تنظیم نشده است (قاعدهٔ «{def.RuleKey}» در جدول قواعد، یا حساب «{def.FallbackCode}» در دفتر حساب‌ها).");
        // Rejects a parent whose type or DMType differs from the kind's definition before any code
        // is previewed.
        EnsureParentSound(parent, def);

        // The preview runs outside any transaction and skips the 9999 limit check, so it may
        // differ from the code CreateAsync finally assigns.
        var nextCode = await PeekNextChildCodeAsync(conn, null, parent);
        // Counts every direct child by ParentAccountID, whatever its level.
        var count = await CountChildrenAsync(conn, null, parent.AccountID);

        // DMType 0 gets the first balance-side label; any other value gets the second.
        return new QuickAccountContext(def.Key, def.Label, def.Plural,
            parent.AccountID, parent.AccountCode, parent.AccountName,
            def.AccountType, def.DMType == 0 ? "بدهکار" : "بستانکار",
            nextCode, count);
    }

    /// <summary>
    /// ثبت یک شناورِ تازه در یک تراکنش.
    /// </summary>
    public async Task<QuickAccountResult> CreateAsync(QuickAccountRequest req, int userId)
    {
        var def = Resolve(req.Kind);
        // Null becomes empty, so a missing name fails the length check instead of raising a null
        // error; limits apply to the trimmed text, so " a " counts as length 1 and is rejected.
        var name = (req.Name ?? "").Trim();
        if (name.Length < 2)
            throw new InvalidOperationException($"نام {def.Label} کوتاه است.");
        if (name.Length > 150)
            throw new InvalidOperationException("نام بیش از حد طولانی است.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The duplicate check, code calculation, counter update and insert all share this
        // transaction, so a failure in any step undoes the earlier ones.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            var result = await CreateCoreAsync(conn, tx, def, name, req, userId);
            await tx.CommitAsync();
            return result;
        }
        catch
        {
            // Rolls back on any exception, including validation errors thrown inside
            // CreateCoreAsync, then rethrows the original exception.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// درج هستهٔ یک شناورِ جدید روی اتصال/تراکنشِ فعال.
    /// والد پسوند همه‌جا از قاعدهٔ «سند والد شناور» خوانده می‌شود.
    /// تراکنش با فراخواننده است و Commit/Rollback در فراخواننده انجام می‌شود.
    /// </summary>
    public async Task<QuickAccountResult> CreateCoreAsync(
        MySqlConnection conn, MySqlTransaction? tx, QuickAccountRequest req, int userId)
    {
        // The name is trimmed here, but the 2–150 length limits of CreateAsync are not applied.
        // The caller owns the transaction, which may be null.
        return await CreateCoreAsync(conn, tx, Resolve(req.Kind), (req.Name ?? "").Trim(), req, userId);
    }

    private static async Task<QuickAccountResult> CreateCoreAsync(
        MySqlConnection conn, MySqlTransaction? tx, QuickKindDef def, string name, QuickAccountRequest req, int userId)
    {
        // The parent is looked up again on the given connection and transaction rather than taken
        // from an earlier preview.
        var parent = await GetParentAsync(conn, tx, def) ??
                     throw new InvalidOperationException(
                         $"حساب مرجع «{def.Label}» تنظیم نشده است (قاعدهٔ «{def.RuleKey}»).");
        EnsureParentSound(parent, def);

        // تکراری نبودن نام زیر همین والد (همان چک PersistAsync)
        await using (var dup = new MySqlCommand("""
            SELECT AccountID FROM tblhesabdaricheh
             WHERE ParentAccountID = @pid AND AccountName = @name LIMIT 1
            """, conn, tx))
        {
            dup.Parameters.AddWithValue("@pid", parent.AccountID);
            dup.Parameters.AddWithValue("@name", name);
            var existing = await dup.ExecuteScalarAsync();
            // Any returned row, even an AccountID of 0, blocks the insert; only no row or NULL
            // lets it through. Only siblings under the same parent are compared.
            if (existing != null && existing is not DBNull)
                throw new InvalidOperationException(
                    $"{def.Label} با نام «{name}» قبلاً ثبت شده (شناسه {existing}).");
        }

        // کدگذاری پشت‌سرهم (هم‌خوان با مهندسی دفتر حساب‌ها و GetNextChildAccountCodeAsync)
        var code = await NextChildCodeAsync(conn, tx, parent);

        // Adds one to the parent's counter, treating NULL as 0; if no row exists for the parent,
        // nothing changes and no error is raised.
        await using (var seq = new MySqlCommand("""
            UPDATE tblhesabdariaccountstafsili
               SET sarsary = COALESCE(sarsary, 0) + 1
             WHERE accaccountid = @pid
            """, conn, tx))
        {
            seq.Parameters.AddWithValue("@pid", parent.AccountID);
            await seq.ExecuteNonQueryAsync();
        }

        // درج با همان پارامترهای PersistAsync.
        await using var ins = new MySqlCommand("""
            INSERT INTO tblhesabdaricheh
              (AccountCode, AccLevel, AccountName, ParentAccountID,
               AccountType, DMType, AccountCatID, AccountStatus, StatusChangedAt,
               mainok, Notes, Phone, Address, ContactPerson, CreatedAt, UpdatedAt)
            VALUES
              (@code, @level, @name, @pid, @at, @dm, @acc, 0, NULL,
               1, @notes, @phone, @addr, @contact, NOW(), NOW());
            SELECT LAST_INSERT_ID();
            """, conn, tx);
        // AccountCatID: هر والدی که نوع کد حسابداری دارد آن نوع را به ارث
        // می‌دهد؛ والد بی‌نوع → خالی.
        ins.Parameters.AddWithValue("@code", code);
        // The child sits one level below its parent and copies its type and DMType, which
        // EnsureParentSound has already matched to the kind.
        ins.Parameters.AddWithValue("@level", parent.AccLevel + 1);
        ins.Parameters.AddWithValue("@name", name);
        ins.Parameters.AddWithValue("@pid", parent.AccountID);
        ins.Parameters.AddWithValue("@at", parent.AccountType);
        ins.Parameters.AddWithValue("@dm", parent.DMType);
        ins.Parameters.AddWithValue("@acc", (object?)parent.AccountCatID ?? DBNull.Value);
        // Blank or whitespace notes fall back to the kind's NamePrefix plus a fixed suffix;
        // otherwise the trimmed notes are stored.
        ins.Parameters.AddWithValue("@notes", Db(req.Notes) is DBNull ? def.NamePrefix + " — ثبت سریع" : req.Notes!.Trim());
        // Blank phone, address and contact values are stored as NULL through Db.
        ins.Parameters.AddWithValue("@phone", Db(req.Phone));
        ins.Parameters.AddWithValue("@addr", Db(req.Address));
        ins.Parameters.AddWithValue("@contact", Db(req.ContactPerson));

        // The INSERT yields no rows, so ExecuteScalar reads the trailing SELECT LAST_INSERT_ID(),
        // the new row's ID on this connection.
        var newId = Convert.ToInt32(await ins.ExecuteScalarAsync());
        return new QuickAccountResult(newId, code, name, parent.AccountCode, parent.AccountName, def.Label);
    }

    private static QuickKindDef Resolve(string? kind)
    {
        // A null kind is looked up as an empty string; any key outside the three definitions
        // throws.
        if (!Kinds.TryGetValue(kind ?? "", out var def))
            throw new InvalidOperationException("نوع ثبت سریع نامعتبر است.");
        return def;
    }

    /// <summary>
    /// حساب والدِ یک پسوند: قاعدهٔ «سند والد شناور» حساب مرجع دلخواه را می‌دهد؛
    /// اگر ثبت نشده باشد، ریشهٔ پیش‌فرض همان پسوند برمی‌گردد.
    /// </summary>
    private static async Task<ParentAccount?> GetParentAsync(
        MySqlConnection conn, MySqlTransaction? tx, QuickKindDef def)
    {
        // COALESCE tries the rule first: the lowest-ID rule row of this SanadType that is not
        // invalid and whose TamarkodSanad, cast to a number, names an existing level-3 account.
        // Only when no such row exists is the account with the fallback code used. If neither
        // matches, no row returns and the method gives null.
        await using var cmd = new MySqlCommand("""
            SELECT a.AccountID, a.AccountCode, a.AccountName, a.AccLevel,
                   a.AccountType, a.DMType, a.AccountCatID
              FROM tblhesabdaricheh a
             WHERE a.AccountID = COALESCE(
                       (SELECT CAST(ts.TamarkodSanad AS UNSIGNED)
                          FROM tblsanadhesabdari ts
                          JOIN tblhesabdaricheh h ON h.AccountID = CAST(ts.TamarkodSanad AS UNSIGNED)
                         WHERE ts.SanadType = @stype AND ts.IsSanadInvalid = 0
                           AND ts.TamarkodSanad IS NOT NULL AND h.AccLevel = 3
                         ORDER BY ts.ID LIMIT 1),
                       (SELECT AccountID FROM tblhesabdaricheh
                         WHERE AccountCode = @code LIMIT 1))
             LIMIT 1
            """, conn, tx);
        cmd.Parameters.AddWithValue("@stype", def.RuleKey);
        cmd.Parameters.AddWithValue("@code", def.FallbackCode);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // AccountCatID is the only column read as nullable; the others use non-null getters.
        return new ParentAccount(
            r.GetInt32(0),
            r.GetString(1),
            r.GetString(2),
            r.GetInt32(3),
            r.GetString(4),
            r.GetInt32(5),
            r.IsDBNull(6) ? null : r.GetInt32(6));
    }

    private static void EnsureParentSound(ParentAccount parent, QuickKindDef def)
    {
        // Type is compared ignoring case, DMType exactly; either mismatch stops both preview and
        // creation.
        if (!parent.AccountType.Equals(def.AccountType, StringComparison.OrdinalIgnoreCase)
            || parent.DMType != def.DMType)
        {
            var other = def.AccountType == "حساب‌های تفصیلی" ? "تفصیلی" : "کل";
            throw new InvalidOperationException(
                $"حساب مرجع «{def.Label}» به کد {parent.AccountCode} ({parent.AccountName}) " +
                $"از نوع مورد انتظار نیست و به اشتباه روی یک {other} تنظیم شده — " +
                "از منوی ابزارهای توسعهٔ حسابداری، قاعده را روی یک حساب تفصیلی درست تنظیم کنید.");
        }
    }

    /// <summary>
    /// کد بعدی یک شناورِ جدید زیر والد؛ شمارهٔ زیرحساب تا ۴ رقم (حداکثر ۹۹۹۹).
    /// </summary>
    private static async Task<string> NextChildCodeAsync(
        MySqlConnection conn, MySqlTransaction? tx, ParentAccount parent)
    {
        // Counts codes that start with the parent's code and are exactly four characters longer,
        // then adds one. The bound on the last digit depends on n, the parent's child count. With
        // n=0 it is 10*(1-1)=0, so only codes ending in 0 count. With n=1 it is 90 and with n=2 it
        // is 990, both admitting any digit. With n≥3 it reaches at least 9990, so the CASE gives
        // 9999.
        await using var cmd = new MySqlCommand("""
            SELECT COUNT(*) + 1 FROM tblhesabdaricheh
             WHERE AccountCode LIKE CONCAT(@prefix, '%')
               AND CHAR_LENGTH(AccountCode) = CHAR_LENGTH(@prefix) + 4
               AND CAST(RIGHT(AccountCode, 1) AS UNSIGNED)
                     BETWEEN 0 AND (CASE WHEN LEAST(9999, 10 * (SELECT POW(10, COUNT(*)) - 1 FROM tblhesabdaricheh
                                           WHERE ParentAccountID = @pid))
                                           >= 999 THEN 9999
                                           ELSE LEAST(9999, 10 * (SELECT POW(10, COUNT(*)) - 1 FROM tblhesabdaricheh
                                           WHERE ParentAccountID = @pid)) END)
            """, conn, tx);
        cmd.Parameters.AddWithValue("@prefix", parent.AccountCode);
        cmd.Parameters.AddWithValue("@pid", parent.AccountID);
        var next = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        // The check follows the count, so 9999 counted codes give 10000 and abort the creation.
        if (next > 9999)
            throw new InvalidOperationException("حداکثر شمارهٔ زیرحساب (۹۹۹۹) این والد پر شده است.");
        // Example: parent code 2050000 with 12 counted codes gives 13 and the code 20500000013.
        return parent.AccountCode + next.ToString("D4");
    }

    /// <summary>کد حدسی بعدی با همان منطق NextChildCodeAsync.</summary>
    private static async Task<string> PeekNextChildCodeAsync(
        MySqlConnection conn, MySqlTransaction? tx, ParentAccount parent)
    {
        await using var cmd = new MySqlCommand("""
            SELECT COUNT(*) + 1 FROM tblhesabdaricheh
             WHERE AccountCode LIKE CONCAT(@prefix, '%')
               AND CHAR_LENGTH(AccountCode) = CHAR_LENGTH(@prefix) + 4
               AND CAST(RIGHT(AccountCode, 1) AS UNSIGNED)
                     BETWEEN 0 AND (CASE WHEN LEAST(9999, 10 * (SELECT POW(10, COUNT(*)) - 1 FROM tblhesabdaricheh
                                           WHERE ParentAccountID = @pid))
                                           >= 999 THEN 9999
                                           ELSE LEAST(9999, 10 * (SELECT POW(10, COUNT(*)) - 1 FROM tblhesabdaricheh
                                           WHERE ParentAccountID = @pid)) END)
            """, conn, tx);
        cmd.Parameters.AddWithValue("@prefix", parent.AccountCode);
        cmd.Parameters.AddWithValue("@pid", parent.AccountID);
        var next = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        // Formats like NextChildCodeAsync but has no upper limit: a count result of 10000 comes
        // back as five digits.
        return $"{parent.AccountCode}{next:D4}";
    }

    private static async Task<int> CountChildrenAsync(MySqlConnection conn, MySqlTransaction? tx, int parentId)
    {
        await using var cmd = new MySqlCommand(
            "SELECT COUNT(*) FROM tblhesabdaricheh WHERE ParentAccountID = @pid", conn, tx);
        cmd.Parameters.AddWithValue("@pid", parentId);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// صفحهٔ «فهرست» هر والد: همهٔ شناورهای ثبت‌شدهٔ آن والد با جستجوی اختیاری در نام و کد.
    /// </summary>
    public async Task<IReadOnlyList<QuickAccountRow>> ListAsync(string kind, string? search)
    {
        var def = Resolve(kind);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var parent = await GetParentAsync(conn, null, def);
        // A missing parent yields an empty list here, and the parent's type is not checked with
        // EnsureParentSound.
        if (parent == null) return Array.Empty<QuickAccountRow>();

        // اسناد افتتاحیه در مانده حساب نمی‌شوند.
        var where = string.IsNullOrWhiteSpace(search) ? "" : @"
               AND (a.AccountName LIKE CONCAT('%', @q, '%') OR a.AccountCode LIKE CONCAT('%', @q, '%'))";
        // Lists only direct children exactly one level below the parent, sorted by code and capped
        // at 300 rows. The balance subquery adds Amount when DebitOrCredit is 0 and subtracts it
        // otherwise, skipping deleted documents. Accounts without entries get 0 through COALESCE.
        // Search text is bound as @q, not placed in the SQL.
        await using var cmd = new MySqlCommand($"""
            SELECT a.AccountID, a.AccountCode, a.AccountName,
                   COALESCE(a.Phone, '') AS Phone,
                   COALESCE(a.Address, '') AS Address,
                   COALESCE(b.Balance, 0) AS Net
              FROM tblhesabdaricheh a
              LEFT JOIN (
                    SELECT TafsiliHesabID,
                           SUM(CASE WHEN DebitOrCredit = 0 THEN Amount ELSE -Amount END) AS Balance
                      FROM view_takrif_booksanad
                     WHERE TafsiliHesabID IS NOT NULL AND IsSanadDeleted = 0 AND {LedgerDocTypes.NotIn("COALESCE(DocType, '')", LedgerDocTypes.Opening)}
                     GROUP BY TafsiliHesabID
              ) b ON b.TafsiliHesabID = a.AccountID
             WHERE a.ParentAccountID = @pid AND a.AccLevel = (SELECT AccLevel + 1 FROM tblhesabdaricheh WHERE AccountID = @pid){where}
             ORDER BY a.AccountCode
            LIMIT 300
            """, conn);
        cmd.Parameters.AddWithValue("@pid", parent.AccountID);
        // @q is added only when the search clause was appended, so the SQL and its parameters stay
        // in step.
        if (!string.IsNullOrWhiteSpace(search))
            cmd.Parameters.AddWithValue("@q", search.Trim());

        var list = new List<QuickAccountRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var net = Convert.ToDecimal(r["Net"]);
            // For kinds with a DMType other than 0 the sign is flipped: debits 500 and credits 200
            // give a net of 300, shown as -300.
            list.Add(new QuickAccountRow(
                r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                def.DMType == 0 ? net : -net));
        }
        return list;
    }

    /// <summary>
    /// Null, empty or whitespace text becomes DBNull; other text is trimmed.
    /// </summary>
    private static object Db(string? s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();

    private sealed record QuickKindDef(
        string Key, string Label, string Plural, string RuleKey, string FallbackCode,
        string AccountType, int DMType, string NamePrefix);

    /// <summary>
    /// A snapshot of the parent row that supplies the code prefix, level, type, DMType and category
    /// copied into new children.
    /// </summary>
    private sealed record ParentAccount(
        int AccountID, string AccountCode, string AccountName, int AccLevel,
        string AccountType, int DMType, int? AccountCatID);
}
