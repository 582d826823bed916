/*
 * Manages equity partner rows in clsPartner, each linked to its own equity sub-account in
 * clsAccount. Listing reads partners joined to their account code. Saving inserts or updates a
 * partner and then calls EnsureAccountAsync in the same transaction, so the partner row and its
 * account are committed or rolled back together. EnsureAccountAsync reuses a stored account ID or
 * creates a child account under the parent found by GetParentAsync, coded by NextChildCodeAsync,
 * and writes its ID back. Deleting removes the partner only when no folTransact row uses its
 * account; otherwise it deactivates the partner and throws.
 */
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Equity partners. Each partner has its own Account row under the
/// balance-sheet parent «سهم سهامداران».
/// </summary>
public sealed class PartnersService
{
    /// <summary>
    /// Each public instance method opens its own connection from this factory; the static helpers
    /// instead use the connection and transaction their caller passes in.
    /// </summary>
    private readonly MelroliaConnectionFactory db;

    /// <summary>Fixed parent account — DB setting CLS_PARTNER_PAYABLE_PARENT (this is its fallback).</summary>
    private const string ParentRuleKey = "CLS_PARTNER_PAYABLE_PARENT";
    /// <summary>
    /// GetParentAsync matches only this code, and it also prefixes every child code, e.g. 2328001.
    /// </summary>
    private const string ParentFallbackCode = "2328";

    public PartnersService(MelroliaConnectionFactory db) => this.db = db;

    /// <summary>
    /// Returns partners ordered by name, by default only active ones. The LEFT JOIN keeps partners
    /// that have no account, and COALESCE turns their missing code into an empty string so
    /// GetString(9) never reads NULL.
    /// </summary>
    public async Task<IReadOnlyList<PartnerDto>> GetAllAsync(bool includeInactive = false)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT p.PartnerID, p.PartnerCode, p.PartnerName, p.SharePercent, p.AccountID, " +
            "p.NationalID, p.Phone, p.Notes, p.IsActive, COALESCE(a.AccountCode,'') " +
            "FROM clsPartner p LEFT JOIN clsAccount a ON a.AccountID = p.AccountID " +
            (includeInactive ? "" : "WHERE p.IsActive = 1 ") +
            "ORDER BY p.PartnerName;", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<PartnerDto>();
        // Columns are read out of SELECT order: the account code (9) follows AccountID, and
        // IsActive (8) comes before Notes (7).
        while (await r.ReadAsync())
            list.Add(new PartnerDto(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetDecimal(3),
                r.IsDBNull(4) ? null : r.GetInt32(4),
                r.GetString(9),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6),
                r.GetBoolean(8),
                r.IsDBNull(7) ? null : r.GetString(7)));
        return list;
    }

    /// <summary>Total share % across <b>active</b> partners.</summary>
    public async Task<decimal> GetTotalShareAsync()
        => (await GetAllAsync()).Sum(p => p.SharePercent);

    // ───────── Add / Update (also ensure the partner's Payable sub-account) ─────────
    public async Task<int> SaveAsync(PartnerSaveRequest req)
    {
        // Both checks run before any connection opens, so invalid input writes nothing; the range
        // is inclusive, so 0 and 100 pass.
        if (string.IsNullOrWhiteSpace(req.PartnerName)) throw new InvalidOperationException("نام شریک الزامی است.");
        if (req.SharePercent < 0m || req.SharePercent > 100m) throw new InvalidOperationException("درصد سهم باید بین ۰ تا ۱۰۰ باشد.");

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // One transaction covers the partner write and the account creation; the catch at the end
        // rolls both back on any exception and rethrows.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            var name = req.PartnerName.Trim();
            int partnerId;
            // A positive PartnerID means edit; null, zero or negative means insert.
            if (req.PartnerID is { } id && id > 0)
            {
                partnerId = id;
                // Edit (name/share/details). The ledger account is found-or-created below, never here.
                await using var upd = new MySqlCommand(
                    "UPDATE clsPartner SET PartnerName=@name, SharePercent=@share, NationalID=@nid, Phone=@ph, " +
                    "IsActive=@act, Notes=@notes WHERE PartnerID=@id;", conn, tx);
                upd.Parameters.AddWithValue("@name", name);
                upd.Parameters.AddWithValue("@share", req.SharePercent);
                upd.Parameters.AddWithValue("@nid", Db(req.NationalID));
                upd.Parameters.AddWithValue("@ph", Db(req.Phone));
                upd.Parameters.AddWithValue("@act", req.IsActive ? 1 : 0);
                upd.Parameters.AddWithValue("@notes", Db(req.Notes));
                upd.Parameters.AddWithValue("@id", partnerId);
                // A count of zero is treated as an unknown ID; the throw reaches the catch and
                // rolls back.
                if (await upd.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("شریک پیدا نشد.");
            }
            else
            {
                // The code is taken inside the same transaction, so a rollback here also covers
                // this sequence call's writes on this connection.
                var code = await NextPartnerCodeAsync(conn, tx);
                // A new partner has no ledger account yet — EnsureAccountAsync below creates and links it.
                await using var ins = new MySqlCommand(
                    "INSERT INTO clsPartner (PartnerCode, PartnerName, SharePercent, NationalID, Phone, IsActive, Notes) " +
                    "VALUES (@code, @name, @share, @nid, @ph, @act, @notes); SELECT LAST_INSERT_ID();", conn, tx);
                ins.Parameters.AddWithValue("@code", code);
                ins.Parameters.AddWithValue("@name", name);
                ins.Parameters.AddWithValue("@share", req.SharePercent);
                ins.Parameters.AddWithValue("@nid", Db(req.NationalID));
                ins.Parameters.AddWithValue("@ph", Db(req.Phone));
                ins.Parameters.AddWithValue("@act", req.IsActive ? 1 : 0);
                ins.Parameters.AddWithValue("@notes", Db(req.Notes));
                // LAST_INSERT_ID on the same connection yields the new PartnerID.
                partnerId = Convert.ToInt32(await ins.ExecuteScalarAsync());
            }

            // Ensure the partner has its own Payable sub-account under the parent.
            await EnsureAccountAsync(conn, tx, partnerId, name);

            // Commit comes after EnsureAccountAsync, so a failure creating the account leaves
            // neither the partner change nor the account.
            await tx.CommitAsync();
            return partnerId;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>Ensure a partner has its balance-sheet account: use the remembered <c>clsPartner.AccountID</c>
    /// if there is one, else create a NEW sub-account under the equity parent and persist <c>AccountID</c>.</summary>
    public static async Task<int> EnsureAccountAsync(MySqlConnection conn, MySqlTransaction tx, int partnerId, string partnerName)
    {
        // 0) The partner already has an account ID remembered in clsPartner — use THAT one, even if the
        //    account has since been moved or renamed.
        await using (var getP = new MySqlCommand(
            "SELECT AccountID FROM clsPartner WHERE PartnerID=@id AND AccountID IS NOT NULL AND AccountID > 0;", conn, tx))
        {
            // A positive stored AccountID is returned at once, so repeated saves don't create a
            // second account; the ID isn't checked against clsAccount.
            getP.Parameters.AddWithValue("@id", partnerId);
            var ex = await getP.ExecuteScalarAsync();
            if (ex is not null and not DBNull)
                return Convert.ToInt32(ex);
        }

        // The parent must exist and be an equity account with DMType 1; otherwise this throws
        // before any write, and a caller like SaveAsync rolls back.
        var parent = await GetParentAsync(conn, tx)
            ?? throw new InvalidOperationException("حساب سهم سهامداران (کد ۲۳۲۸) یافت نشد.");
        if (!parent.AccountType.Equals("حقوق صاحبان سهام", StringComparison.OrdinalIgnoreCase) || parent.DMType != 1)
            throw new InvalidOperationException($"حساب سهم سهامداران ({parent.AccountCode}) یک «حساب سطح» از حقوق صاحبان سهام (بدهکار=۱) نیست.");

        // The code is computed before the insert; the parent's UPDATE_DATE is then stamped with
        // today's date within the same transaction.
        var accountCode = await NextChildCodeAsync(conn, tx, parent);

        await using (var touch = new MySqlCommand(
            "UPDATE clsAccount SET UPDATE_DATE=CURRENT_DATE() WHERE AccountID=@pid;", conn, tx))
        {
            touch.Parameters.AddWithValue("@pid", parent.AccountID);
            await touch.ExecuteNonQueryAsync();
        }

        // 1) Create ONE new sub-account under the parent.
        await using var ins = new MySqlCommand(
            "INSERT INTO clsAccount (AccountCode, ParentID, AccLevel, AccountName, AccountType, DMType, AccountCatID, " +
            "USER_ID, INSERT_DATE, UPDATE_DATE, INSERT_TIME, Note) VALUES " +
            "(@code, @pid, @lvl, @name, 'حقوق صاحبان سهام', 1, @cat, 1, CURRENT_DATE(), CURRENT_DATE(), CURRENT_TIME(), @notes); " +
            "SELECT LAST_INSERT_ID();", conn, tx);
        ins.Parameters.AddWithValue("@code", accountCode);
        ins.Parameters.AddWithValue("@pid", parent.AccountID);
        // The parent is always level 0, so new accounts sit at level 1; type and DMType are fixed
        // to the same values required of the parent above.
        ins.Parameters.AddWithValue("@lvl", parent.AccLevel + 1);
        ins.Parameters.AddWithValue("@name", "شریک: " + partnerName);
        // Category is inherited from the parent; a null category is stored as DB NULL.
        ins.Parameters.AddWithValue("@cat", (object?)parent.AccountCatID ?? DBNull.Value);
        ins.Parameters.AddWithValue("@notes", "حساب شریک — تقسیم سود");
        var created = await ins.ExecuteScalarAsync();
        var accountId = Convert.ToInt32(created);

        // Storing the ID inside the transaction means the next call for this partner takes the
        // early return.
        await using var link = new MySqlCommand("UPDATE clsPartner SET AccountID=@aid WHERE PartnerID=@id;", conn, tx);
        link.Parameters.AddWithValue("@aid", accountId);
        link.Parameters.AddWithValue("@id", partnerId);
        await link.ExecuteNonQueryAsync();
        return accountId;
    }

    /// <summary>
    /// Parent columns used for validation, the code prefix, the child level and the inherited
    /// category.
    /// </summary>
    private sealed record ParentAccount(int AccountID, string AccountCode, int AccLevel, string AccountType, int DMType, int? AccountCatID);

    /// <summary>
    /// Returns null when no row matches; only an open (CloseCode 0), top-level (AccLevel 0) account
    /// with ACC_GROUP_ID &gt; 0 qualifies, and LIMIT 1 picks one if several share the code.
    /// </summary>
    private static async Task<ParentAccount?> GetParentAsync(MySqlConnection conn, MySqlTransaction tx)
    {
        await using var cmd = new MySqlCommand(
            "SELECT AccountID, AccountCode, AccLevel, AccountType, DMType, AccountCatID FROM clsAccount " +
            "WHERE AccountCode=@code AND AccLevel=0 AND CloseCode=0 AND ACC_GROUP_ID > 0 LIMIT 1;", conn, tx);
        cmd.Parameters.AddWithValue("@key", ParentRuleKey);
        cmd.Parameters.AddWithValue("@code", ParentFallbackCode);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new ParentAccount(r.GetInt32(0), r.GetString(1), r.GetInt32(2), r.GetString(3),
            r.GetInt32(4), r.IsDBNull(5) ? null : r.GetInt32(5));
    }

    /// <summary>Next unique sub-account code under the parent: parent code + 3-digit suffix (001…).</summary>
    private static async Task<string> NextChildCodeAsync(MySqlConnection conn, MySqlTransaction tx, ParentAccount parent)
    {
        // Strips the parent code prefix from each child code and takes the highest numeric suffix
        // plus one: children 2328001 and 2328002 give 3, so the result is 2328003; with no
        // children COALESCE gives 0 + 1 = 1, i.e. 2328001.
        await using var cmd = new MySqlCommand(
            "SELECT COALESCE(MAX(CAST(SUBSTRING(AccountCode, LENGTH(@pfx) + 1) AS UNSIGNED)), 0) + 1 FROM clsAccount WHERE ParentID=@pid;", conn, tx);
        cmd.Parameters.AddWithValue("@pfx", parent.AccountCode);
        cmd.Parameters.AddWithValue("@pid", parent.AccountID);
        var next = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        // The suffix has three digits, so 1000 would widen the code; the count is capped at 999
        // instead.
        if (next > 999) throw new InvalidOperationException("تعداد تفکیک سهم سهامداران به حد مجاز (۹۹۹) رسیده است.");
        return $"{parent.AccountCode}{next:D3}";
    }

    /// <summary>Next unique partner code  P-####; numbering continues ACROSS deletions.</summary>
    private static async Task<string> NextPartnerCodeAsync(MySqlConnection conn, MySqlTransaction tx)
    {
        // Numbers come from the shared CLS_PARTNER sequence, not from existing rows. D4 pads to at
        // least four digits: 7 gives P-0007, 12345 gives P-12345.
        var n = await AppSequence.NextIntAsync(conn, tx, "CLS_PARTNER");
        return $"P-{n:D4}";
    }

    /// <summary>
    /// Remove a partner. A partner whose account already has transactions is deactivated
    /// instead, and the caller gets an explanatory error.
    /// </summary>
    public async Task DeleteAsync(int partnerId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // Counts transaction rows posted to the partner's linked account; a partner with no
        // AccountID joins nothing and counts 0. No transaction is used, so the count and the
        // following write are separate statements.
        await using var usageCmd = new MySqlCommand(
            "SELECT COUNT(*) FROM folTransact t JOIN clsPartner p ON p.AccountID = t.AccountID WHERE p.PartnerID=@id;", conn);
        usageCmd.Parameters.AddWithValue("@id", partnerId);
        if (Convert.ToInt32(await usageCmd.ExecuteScalarAsync()) > 0)
        {
            await using var deactivate = new MySqlCommand(
                "UPDATE clsPartner SET IsActive=0 WHERE PartnerID=@id;", conn);
            deactivate.Parameters.AddWithValue("@id", partnerId);
            await deactivate.ExecuteNonQueryAsync();
            // The deactivation is already saved when this is thrown, so the caller gets an error
            // although the partner's state changed.
            throw new InvalidOperationException("این شریک در اسناد مالی استفاده شده و حذف نمی‌شود؛ به‌جای حذف غیرفعال شد.");
        }

        // Only the clsPartner row is deleted; its sub-account in clsAccount stays. An unknown ID
        // deletes nothing and raises no error.
        await using var delP = new MySqlCommand("DELETE FROM clsPartner WHERE PartnerID=@id;", conn);
        delP.Parameters.AddWithValue("@id", partnerId);
        await delP.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Null, empty or whitespace-only strings become DB NULL; any other value is stored trimmed.
    /// </summary>
    private static object Db(string? s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();
}
