/*
 * Manages the fee items in fin_fee_item: it lists them with their linked chart accounts, and it
 * creates, updates and deletes them. Create and update first validate the request. Inside one
 * transaction they check that the code is unique and that the chosen accounts are posting
 * accounts, then write the row through FillParams. After commit they read the row back through
 * GetFeeItemsAsync, so callers get the same joined shape as the list. Delete refuses any item that
 * invoice lines or posting rules still reference.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Institutions;
using System.Data.Common;

namespace TeldaLio.Web.Services;

/// <summary>
/// The connection factory is the only state held. Each public method opens and disposes its own
/// connection.
/// </summary>
public sealed class FeeItemService(MelroliaConnectionFactory db)
{
    /// <summary>
    /// A blank or whitespace q and a null active each become NULL, which turns that filter off.
    /// Results come back ordered by code and mapped through Read.
    /// </summary>
    public async Task<IReadOnlyList<FeeItemListItem>> GetFeeItemsAsync(string? q, bool? active)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // The five LEFT JOINs keep items that have no linked account; their code and name columns
        // come back NULL. The literal "WHERE 1 AND" lets the scope fragment be appended with plain
        // AND clauses.
        await using var cmd = conn.CreateCommand("""
            SELECT fi.FeeItemID, fi.FeeCode, fi.FeeName, fi.FeeType, fi.DefaultAmount, fi.IsActive,
                   fi.RevenueAccountID, ar.AccountCode rev_code, ar.AccountName rev_name,
                   fi.DeferredRevenueAccountID, ad.AccountCode def_code, ad.AccountName def_name,
                   fi.ReceivableAccountID, ac.AccountCode rec_code, ac.AccountName rec_name,
                   fi.DiscountAccountID, adis.AccountCode dis_code, adis.AccountName dis_name,
                   fi.FineRevenueAccountID, af.AccountCode fin_code, af.AccountName fin_name,
                   fi.UpdatedAt, fi.UpdatedByUserID
            FROM fin_fee_item fi
            LEFT JOIN fin_chart_account ar ON ar.AccountID = fi.RevenueAccountID
            LEFT JOIN fin_chart_account ad ON ad.AccountID = fi.DeferredRevenueAccountID
            LEFT JOIN fin_chart_account ac ON ac.AccountID = fi.ReceivableAccountID
            LEFT JOIN fin_chart_account adis ON adis.AccountID = fi.DiscountAccountID
            LEFT JOIN fin_chart_account af ON af.AccountID = fi.FineRevenueAccountID
            WHERE 1 AND
            """ + InstitutionScope.Sql(InstitutionScope.FeeItem) + """
              AND (@q IS NULL OR fi.FeeCode LIKE CONCAT('%',@q,'%') OR fi.FeeName LIKE CONCAT('%',@q,'%'))
              AND (@active IS NULL OR fi.IsActive=@active)
            ORDER BY fi.FeeCode
            """);
        // The search text is trimmed before matching. For example, "  TU " becomes "TU", which
        // matches any code or name that contains TU anywhere.
        cmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        // The flag is sent as 1 or 0 to match the IsActive column. A null active leaves both
        // active and inactive items in the list.
        cmd.Parameters.AddWithValue("@active", active.HasValue ? (active.Value ? 1 : 0) : DBNull.Value);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<FeeItemListItem>();
        while (await r.ReadAsync()) list.Add(Read(r));
        return list;
    }

    /// <summary>
    /// On success it returns the new row as the list query shows it. If anything fails before
    /// commit, it rolls back and rethrows.
    /// </summary>
    public async Task<FeeItemListItem> CreateAsync(SaveFeeItemRequest req, int userId)
    {
        // Validation runs before any connection is opened, so a bad request costs no database
        // round trip.
        Validate(req);
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            await using (var check = conn.CreateCommand("SELECT COUNT(*) FROM fin_fee_item WHERE FeeCode=@code", tx))
            {
                // The code is trimmed and upper-cased here just as FillParams does, so "ab1 " is
                // matched against a stored "AB1".
                check.Parameters.AddWithValue("@code", req.FeeCode.Trim().ToUpperInvariant());
                if (Convert.ToInt32(await check.ExecuteScalarAsync()) > 0)
                    throw new InvalidOperationException("کد بند <" + req.FeeCode + "> قبلاً ثبت شده است.");
            }
            // Receivable is not among the accounts this checks, so a receivable id is stored
            // without the posting check.
            await EnsurePostableAccountsAsync(conn, tx, req);
            // The institution id and code columns are taken from InstitutionScope and written into
            // the SQL text, not passed as parameters. The trailing SELECT LAST_INSERT_ID() makes
            // ExecuteScalar return the new key.
            await using var ins = conn.CreateCommand($"""
                INSERT INTO fin_fee_item (FeeCode, FeeName, FeeType, DefaultAmount, IsActive,
                    RevenueAccountID, DeferredRevenueAccountID, ReceivableAccountID, DiscountAccountID, FineRevenueAccountID,
                    UpdatedByUserID, InstitutionID, OrgCode)
                VALUES (@code, @name, @ftype, @amt, @act,
                        @rev, @def, @rec, @discount, @fine, @uid,
                        {InstitutionScope.LinkedId}, {InstitutionScope.LinkedCode});
                SELECT LAST_INSERT_ID();
                """, tx);
            FillParams(ins, req, userId);
            var newId = Convert.ToInt32(await ins.ExecuteScalarAsync());
            // This runs inside the same transaction, so a failure in the procedure also undoes the
            // insert.
            await FillDefaultAccountsAsync(conn, tx, newId);
            await tx.CommitAsync();
            // The full list is reloaded after commit. First throws if the new id is not among the
            // rows the scoped query returns.
            var created = await GetFeeItemsAsync(null, null);
            return created.First(x => x.FeeItemID == newId);
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns null when no row has this id. The existence check comes before the code check, so an
    /// unknown id gives null rather than a duplicate-code error.
    /// </summary>
    public async Task<FeeItemListItem?> UpdateAsync(int id, SaveFeeItemRequest req, int userId)
    {
        Validate(req);
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            await using (var chkExist = conn.CreateCommand("SELECT COUNT(*) FROM fin_fee_item WHERE FeeItemID=@id", tx))
            {
                chkExist.Parameters.AddWithValue("@id", id);
                if (Convert.ToInt32(await chkExist.ExecuteScalarAsync()) == 0) return null;
            }
            // Excluding the item's own id lets an update keep its current code.
            await using (var chkCode = conn.CreateCommand("SELECT COUNT(*) FROM fin_fee_item WHERE FeeCode=@code AND FeeItemID<>@id", tx))
            {
                chkCode.Parameters.AddWithValue("@code", req.FeeCode.Trim().ToUpperInvariant());
                chkCode.Parameters.AddWithValue("@id", id);
                if (Convert.ToInt32(await chkCode.ExecuteScalarAsync()) > 0)
                    throw new InvalidOperationException("کد بند <" + req.FeeCode + "> برای بند دیگری استفاده شده است.");
            }
            await EnsurePostableAccountsAsync(conn, tx, req);
            // Every editable column is overwritten, so a null account id in the request clears
            // that link. Institution columns are left unchanged.
            await using var upd = conn.CreateCommand("""
                UPDATE fin_fee_item SET FeeCode=@code,FeeName=@name,FeeType=@ftype,DefaultAmount=@amt,IsActive=@act,
                    RevenueAccountID=@rev,DeferredRevenueAccountID=@def,ReceivableAccountID=@rec,DiscountAccountID=@discount,FineRevenueAccountID=@fine,UpdatedByUserID=@uid
                WHERE FeeItemID=@id;
                """, tx);
            FillParams(upd, req, userId);
            upd.Parameters.AddWithValue("@id", id);
            await upd.ExecuteNonQueryAsync();
            await tx.CommitAsync();
            var all = await GetFeeItemsAsync(null, null);
            // FirstOrDefault yields null if the updated row is not in the scoped list.
            return all.FirstOrDefault(x => x.FeeItemID == id);
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Runs without a transaction. The row count of the delete is not checked, so an id with no row
    /// still gets the same result.
    /// </summary>
    public async Task<FeeItemDeleteResult> DeleteAsync(int id)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // The two counts are added together. For example, 2 invoice lines plus 1 posting rule
        // gives 3, and any total above 0 blocks the delete.
        await using (var chkUsage = conn.CreateCommand("""
            SELECT (SELECT COUNT(*) FROM fin_invoice_line WHERE FeeItemID=@id)
                 + (SELECT COUNT(*) FROM fin_posting_rule WHERE FeeItemID=@id)
            """))
        {
            chkUsage.Parameters.AddWithValue("@id", id);
            var uses = Convert.ToInt32(await chkUsage.ExecuteScalarAsync());
            if (uses > 0) throw new InvalidOperationException($"این بند در {uses} فاکتور یا رول حسابداری استفاده شده و قابل حذف نیست. به‌جای حذف می‌توانید آن را غیرفعال کنید.");
        }
        await using (var del = conn.CreateCommand("DELETE FROM fin_fee_item WHERE FeeItemID=@id"))
        {
            del.Parameters.AddWithValue("@id", id);
            await del.ExecuteNonQueryAsync();
        }
        return new FeeItemDeleteResult("حذف شد", "بند حذف شد.");
    }

    /// <summary>
    /// Each non-empty account id costs one lookup. The label in each pair only names the account in
    /// error messages.
    /// </summary>
    private static async Task EnsurePostableAccountsAsync(DbConnection conn, DbTransaction? tx, SaveFeeItemRequest r)
    {
        var pairs = new[]
        {
            (r.RevenueAccountID, "حساب درآمد"),
            (r.DeferredRevenueAccountID, "حساب درآمد انتظامی"),
            (r.DiscountAccountID, "حساب تخفیف"),
            (r.FineRevenueAccountID, "حساب درآمد جریمه")
        };
        foreach (var (id, label) in pairs)
        {
            // A null, zero or negative id counts as "not set" and is skipped rather than rejected.
            if (id is null or <= 0) continue;
            await using var cmd = conn.CreateCommand("SELECT IsPosting,AccountCode,AccountName FROM fin_chart_account WHERE AccountID=@id", tx);
            cmd.Parameters.AddWithValue("@id", id.Value);
            // The reader is disposed at the end of each iteration, before the next command runs on
            // the same connection.
            await using var rd = await cmd.ExecuteReaderAsync();
            if (!await rd.ReadAsync()) throw new InvalidOperationException(label + " انتخاب‌شده در جدول حساب‌ها وجود ندارد.");
            // An account not flagged IsPosting = 1 is rejected, so only accounts with IsPosting
            // equal to 1 can be linked here.
            if (Convert.ToInt32(rd["IsPosting"]) != 1)
                throw new InvalidOperationException(label + " «" + rd["AccountCode"] + " - " + rd["AccountName"] + "» یک حساب تفصیلی نیست. حساب‌های تفصیلی با کد پنج رقمی (از ۱۰۰۰۴۹ به بالا) را انتخاب کنید.");
        }
    }

    /// <summary>
    /// Enforces a required code of at most 30 characters after trimming ("  AB  " counts as 2), a
    /// required name and a non-negative default amount; zero is allowed.
    /// </summary>
    private static void Validate(SaveFeeItemRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.FeeCode))
            throw new InvalidOperationException("کد بند الزامی است.");
        if (r.FeeCode.Trim().Length > 30)
            throw new InvalidOperationException("کد بند نباید بیشتر از ۳۰ نویسه باشد.");
        if (string.IsNullOrWhiteSpace(r.FeeName))
            throw new InvalidOperationException("نام بند الزامی است.");
        if (r.DefaultAmount < 0)
            throw new InvalidOperationException("مبلغ پیش‌فرض معتبر نیست.");
    }

    private static readonly HashSet<string> AllowedTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "شهریه", "ثبت‌نام", "کتاب", "بارکی", "تکمیل ظرفیت", "باش مدرسه", "جریمه غیبت", "جریمه دیر آمد", "سایر"
    };

    /// <summary>
    /// Shared by insert and update, so both store codes trimmed and upper-cased and names trimmed.
    /// </summary>
    private static void FillParams(DbCommand cmd, SaveFeeItemRequest r, int userId)
    {
        cmd.Parameters.AddWithValue("@code", r.FeeCode.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("@name", r.FeeName.Trim());
        // A blank fee type falls back to the same string as the last entry of AllowedTypes. A
        // non-blank type is only trimmed.
        cmd.Parameters.AddWithValue("@ftype", string.IsNullOrWhiteSpace(r.FeeType) ? "سایر" : r.FeeType.Trim());
        cmd.Parameters.AddWithValue("@amt", r.DefaultAmount);
        cmd.Parameters.AddWithValue("@act", r.IsActive ? 1 : 0);
        // Null account ids are sent as DBNull, so the column is stored as NULL.
        cmd.Parameters.AddWithValue("@rev", r.RevenueAccountID is null ? DBNull.Value : r.RevenueAccountID);
        cmd.Parameters.AddWithValue("@def", r.DeferredRevenueAccountID is null ? DBNull.Value : r.DeferredRevenueAccountID);
        cmd.Parameters.AddWithValue("@rec", r.ReceivableAccountID is null ? DBNull.Value : r.ReceivableAccountID);
        cmd.Parameters.AddWithValue("@discount", r.DiscountAccountID is null ? DBNull.Value : r.DiscountAccountID);
        cmd.Parameters.AddWithValue("@fine", r.FineRevenueAccountID is null ? DBNull.Value : r.FineRevenueAccountID);
        cmd.Parameters.AddWithValue("@uid", userId);
    }

    /// <summary>
    /// Argument order must match the FeeItemListItem constructor.
    /// </summary>
    private static FeeItemListItem Read(DbDataReader r) => new(
        DbRows.Int(r, "FeeItemID"), DbRows.Text(r, "FeeCode"), DbRows.Text(r, "FeeName"), DbRows.Text(r, "FeeType"), DbRows.Decimal(r, "DefaultAmount"),
        DbRows.Int(r, "IsActive") == 1,
        r.IsDBNull(r.GetOrdinal("RevenueAccountID")) ? null : DbRows.Int(r, "RevenueAccountID"),
        NullableStr(r, "rev_code"), NullableStr(r, "rev_name"),
        r.IsDBNull(r.GetOrdinal("ReceivableAccountID")) ? null : DbRows.Int(r, "ReceivableAccountID"),
        NullableStr(r, "rec_code"), NullableStr(r, "rec_name"),
        r.IsDBNull(r.GetOrdinal("DiscountAccountID")) ? null : DbRows.Int(r, "DiscountAccountID"),
        NullableStr(r, "dis_code"), NullableStr(r, "dis_name"),
        r.IsDBNull(r.GetOrdinal("DeferredRevenueAccountID")) ? null : DbRows.Int(r, "DeferredRevenueAccountID"),
        NullableStr(r, "def_code"),
        r.IsDBNull(r.GetOrdinal("FineRevenueAccountID")) ? null : DbRows.Int(r, "FineRevenueAccountID"),
        NullableStr(r, "fin_code"),
        DbRows.Int(r, "UpdatedByUserID"));

    /// <summary>
    /// Turns an empty or missing text value into null. DbRows.Text is read twice, once to test the
    /// value and once to return it.
    /// </summary>
    private static string? NullableStr(DbDataReader r, string col) => string.IsNullOrEmpty(DbRows.Text(r, col)) ? null : DbRows.Text(r, col);

    /// <summary>
    /// Calls the stored procedure to set up default accounts for one fee item. When tx is given,
    /// the command joins it, so the work commits or rolls back with the caller's transaction.
    /// </summary>
    public static async Task FillDefaultAccountsAsync(DbConnection conn, DbTransaction? tx, int feeItemId)
    {
        await using var cmd = tx is null
            ? conn.CreateCommand("CALL sp_fee_item_init_default_accounts(@id)")
            : conn.CreateCommand("CALL sp_fee_item_init_default_accounts(@id)", tx);
        cmd.Parameters.AddWithValue("@id", feeItemId);
        await cmd.ExecuteNonQueryAsync();
    }
}
