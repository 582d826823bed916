/*
 * Reads fiscal years and active accounts for an opening-balance screen, and saves per-account
 * opening balances for a fiscal year as opening_balance rows plus one opening journal entry. The
 * read methods each open their own connection. SaveOpeningBalancesAsync checks the amounts first.
 * It then runs one transaction that resolves and locks the year, checks the accounts, upserts or
 * deletes each line, mirrors the net onto account, re-totals the whole year, and either rebuilds
 * the opening journal or removes its lines. Every private helper takes the caller's connection and
 * transaction, so any exception rolls back all of these writes together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed class AccountOpeningService
{
    private readonly MelroliaConnectionFactory _db;

    public AccountOpeningService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// Lists the current year first, then newer start dates first; a year counts as closed only
    /// when IsClosed converts to exactly 1.
    /// </summary>
    public async Task<IReadOnlyList<FiscalYearSummary>> GetFiscalYearsAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand("""
            SELECT FiscalYearID, FiscalYearName, StartDate, EndDate, IsReadOnly, IsClosed, IsCurrent
            FROM fiscal_year
            ORDER BY IsCurrent DESC, StartDate DESC
            """, conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<FiscalYearSummary>();
        while (await r.ReadAsync())
        {
            list.Add(new FiscalYearSummary(
                r.GetInt32(r.GetOrdinal("FiscalYearID")),
                r.GetString(r.GetOrdinal("FiscalYearName")),
                r.GetDateTime(r.GetOrdinal("StartDate")),
                r.GetDateTime(r.GetOrdinal("EndDate")),
                Convert.ToInt32(r["IsClosed"]) == 1));
        }
        return list;
    }

    public async Task<IReadOnlyList<AccountOpeningItem>> GetAccountsForOpeningAsync(int? fiscalYearId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        fiscalYearId ??= await ResolveOpeningYearAsync(conn);

        // OpenDebitBase and OpenCreditBase net the account's non-voided base and party lines for
        // the year and keep only the positive side. Debits of 700 and credits of 400 give 300
        // debit and 0 credit. (Scalar subqueries: MariaDB lets no derived table see the outer row.)
        await using var cmd = new MySqlCommand("""
            SELECT AccountID, AccountCode, AccountName, AccountType, DmType, AccLevel, IsActive,
                   COALESCE(IsPostable, 1) AS IsPostable, COALESCE(OpeningBalance, 0) AS OpeningBalance,
                   CASE WHEN @fy IS NULL THEN 0
                        ELSE GREATEST(0,
                             (SELECT COALESCE(SUM(AmountDebitBase) - SUM(AmountCreditBase), 0)
                              FROM journal_line_base WHERE AccountID = a.AccountID
                                AND FiscalYearID = @fy AND COALESCE(IsVoided,0) = 0)
                           + (SELECT COALESCE(SUM(AmountDr) - SUM(AmountCr), 0)
                              FROM journal_line_party
                              WHERE AccountID = a.AccountID
                                AND FiscalYearID = @fy AND COALESCE(IsVoided,0) = 0))
                   END AS OpenDebitBase,
                   CASE WHEN @fy IS NULL THEN 0
                        ELSE GREATEST(0,
                             (SELECT COALESCE(SUM(AmountCreditBase) - SUM(AmountDebitBase), 0)
                              FROM journal_line_base WHERE AccountID = a.AccountID
                                AND FiscalYearID = @fy AND COALESCE(IsVoided,0) = 0)
                           + (SELECT COALESCE(SUM(AmountCr) - SUM(AmountDr), 0)
                              FROM journal_line_party
                              WHERE AccountID = a.AccountID
                                AND FiscalYearID = @fy AND COALESCE(IsVoided,0) = 0))
                   END AS OpenCreditBase
            FROM account a
            WHERE IsActive = 1
              AND (COALESCE(MetaKey,'') IN ('','group','regular')) 
            ORDER BY AccountCode
            """, conn);
        cmd.Parameters.AddWithValue("@fy", (object?)fiscalYearId ?? DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AccountOpeningItem>();
        while (await r.ReadAsync())
        {
            // The signed account.OpeningBalance (NULL read as 0 through COALESCE) is split into
            // sides: a net of -250 gives dr 0 and cr 250, and a net of 400 gives dr 400 and cr 0.
            var net = Convert.ToDecimal(r["OpeningBalance"]);
            var dr = net > 0m ? net : 0m;
            var cr = net < 0m ? -net : 0m;
            // The last argument is true when the account takes no postings; a NULL IsPostable
            // counts as postable.
            list.Add(new AccountOpeningItem(
                r.GetInt32(r.GetOrdinal("AccountID")),
                r.GetString(r.GetOrdinal("AccountCode")),
                r.GetString(r.GetOrdinal("AccountName")),
                r.GetString(r.GetOrdinal("AccountType")),
                Convert.ToInt32(r["DmType"]),
                Convert.ToInt32(r["AccLevel"]),
                net,
                dr,
                cr,
                Convert.ToInt32(r["IsPostable"]) == 0));
        }
        return list;
    }

    /// <summary>
    /// Checks run in this order: an empty or null line list, then each amount against MoneyLimits
    /// before any connection opens, then each amount against the base currency's decimal places.
    /// All of them happen before the transaction starts, and the messages name the row 1-based, so
    /// the third line is reported as row 3.
    /// </summary>
    public async Task<AccountOpeningSaveResult> SaveOpeningBalancesAsync(AccountOpeningRequest request, int userId)
    {
        if (request.Lines == null || request.Lines.Count == 0)
            throw new InvalidOperationException("ردیفی برای ثبت وجود ندارد.");
        for (var i = 0; i < request.Lines.Count; i++)
        {
            if (MoneyLimits.ExceedsAmount(request.Lines[i].NetAmount))
                throw new InvalidOperationException(
                    MoneyLimits.AmountMessage($"ردیف {i + 1}"));
        }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var decimals = await BaseCurrency.DecimalsAsync(conn);
        for (var i = 0; i < request.Lines.Count; i++)
        {
            if (!BaseCurrency.FitsDecimals(request.Lines[i].NetAmount, decimals))
                throw new InvalidOperationException(
                    BaseCurrency.DecimalsMessage($"ردیف {i + 1}", decimals));
        }

        // Every step from resolving the year to posting the journal shares this transaction; the
        // catch rolls back and rethrows, so a failed balance check leaves no partial rows or
        // mirrored balances.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // An explicit FiscalYearID wins; otherwise the open year is found from OpeningDate.
            var fiscalYearId = request.FiscalYearID ?? await GetFiscalYearIdAsync(conn, tx, request.OpeningDate);
            // Locks the year row and refuses read-only, closed or archived years before anything
            // is written.
            await EnsureBooksBeginYearAsync(conn, tx, fiscalYearId);
            // Repeated account ids are harmless here, because the helper queries each id once.
            await EnsurePostableAccountsAsync(conn, tx, request.Lines.Select(l => l.AccountID).ToList());

            var saved = 0;
            foreach (var line in request.Lines)
            {
                // A zero net removes the account's row for the year instead of storing 0/0, so the
                // year totals and hasNet only see non-zero rows.
                if (line.NetAmount == 0m)
                {
                    await using var del = new MySqlCommand(
                        "DELETE FROM opening_balance WHERE FiscalYearID=@fy AND AccountID=@a", conn, tx);
                    del.Parameters.AddWithValue("@fy", fiscalYearId);
                    del.Parameters.AddWithValue("@a", line.AccountID);
                    await del.ExecuteNonQueryAsync();
                }
                else
                {
                    // On a duplicate key the existing amounts, user and time are overwritten, so
                    // saving an account again replaces its balance rather than adding to it.
                    await using var up = new MySqlCommand("""
                        INSERT INTO opening_balance (FiscalYearID, AccountID, AmountDr, AmountCr, EnteredByUserID, EnteredAt)
                        VALUES (@fy,@a,@dr,@cr,@u,NOW())
                        ON DUPLICATE KEY UPDATE AmountDr=VALUES(AmountDr), AmountCr=VALUES(AmountCr),
                            EnteredByUserID=VALUES(EnteredByUserID), EnteredAt=NOW()
                        """, conn, tx);
                    up.Parameters.AddWithValue("@fy", fiscalYearId);
                    up.Parameters.AddWithValue("@a", line.AccountID);
                    // The signed net is stored as one positive side: 500 becomes Dr 500 / Cr 0,
                    // and -500 becomes Dr 0 / Cr 500.
                    up.Parameters.AddWithValue("@dr", line.NetAmount > 0 ? line.NetAmount : 0m);
                    up.Parameters.AddWithValue("@cr", line.NetAmount < 0 ? -line.NetAmount : 0m);
                    up.Parameters.AddWithValue("@u", userId);
                    await up.ExecuteNonQueryAsync();
                }

                // Copies the net onto account.OpeningBalance, which GetAccountsForOpeningAsync
                // reads back; zero is stored as NULL and also clears EnteredAt. saved sums the row
                // counts reported for these updates.
                await using var mirror = new MySqlCommand("""
                    UPDATE account SET OpeningBalance = NULLIF(@net,0), EnteredAt = CASE WHEN @net=0 THEN NULL ELSE NOW() END
                    WHERE AccountID=@a
                    """, conn, tx);
                mirror.Parameters.AddWithValue("@net", line.NetAmount);
                mirror.Parameters.AddWithValue("@a", line.AccountID);
                saved += await mirror.ExecuteNonQueryAsync();
            }

            // The totals cover every opening_balance row of the year, including accounts not in
            // this request, so even a partial save must leave the whole year balanced.
            var (totalDr, totalCr, yearRows) = await LoadYearRowsAsync(conn, tx, fiscalYearId);
            // Differences up to 0.01 are accepted. Dr 1000.005 against Cr 1000 passes, while Dr
            // 1000.02 against Cr 1000 throws and rolls everything back.
            if (Math.Abs(totalDr - totalCr) > 0.01m)
                throw new InvalidOperationException(
                    $"مجموع اسناد افتتاحی بدهکار ({BaseCurrency.Format(totalDr, decimals)}) با بستانکار ({BaseCurrency.Format(totalCr, decimals)}) برابر نیست. اختلاف: {BaseCurrency.Format(Math.Abs(totalDr - totalCr), decimals)}");

            // If any row is non-zero, the journal is rebuilt from all year rows. Otherwise the
            // removal path runs, and its 0 becomes the reported entry id.
            var hasNet = yearRows.Any(x => x.Net != 0m);
            int entryId;
            if (hasNet)
            {
                entryId = await PostOpeningJournalAsync(conn, tx, request, userId, fiscalYearId, yearRows);
            }
            else
            {
                entryId = await DeleteOpeningJournalAsync(conn, tx, fiscalYearId);
            }

            await tx.CommitAsync();
            return new AccountOpeningSaveResult(saved, totalDr, totalCr, entryId);
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Deletes the lines of the year's ACCOUNT_OPENING entries through a join on the header, then
    /// returns 0 as the entry id for a year with nothing to post.
    /// </summary>
    private static async Task<int> DeleteOpeningJournalAsync(
        MySqlConnection conn, MySqlTransaction tx, int fiscalYearId)
    {
        await using var del = new MySqlCommand(@"
            DELETE jlb FROM journal_line_base jlb
            JOIN journal_entry e ON e.EntryID = jlb.EntryID
            WHERE e.FiscalYearID=@fy AND e.SourceType='" + LedgerDocTypes.AccountOpening + "'", conn, tx);
        del.Parameters.AddWithValue("@fy", fiscalYearId);
        await del.ExecuteNonQueryAsync();
        return 0;
    }

    /// <summary>
    /// The FOR UPDATE read keeps the fiscal year row locked until the surrounding transaction
    /// commits or rolls back, so the checks stay valid while the balances are written.
    /// </summary>
    private static async Task EnsureBooksBeginYearAsync(MySqlConnection conn, MySqlTransaction tx, int fiscalYearId)
    {
        await using var cmd = new MySqlCommand("""
            SELECT FiscalYearName, IsReadOnly, IsClosed, ArchivedBackupFile, StartDate
            FROM fiscal_year WHERE FiscalYearID=@fy FOR UPDATE
            """, conn, tx);
        cmd.Parameters.AddWithValue("@fy", fiscalYearId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            throw new InvalidOperationException("سال مالی یافت نشد.");
        var name = r.GetString("FiscalYearName");
        if (Convert.ToInt32(r["IsReadOnly"]) == 1)
            throw new InvalidOperationException($"سال مالی «{name}» فقط‌خواندنی است و اسناد افتتاحی قابل ثبت نیست.");
        if (Convert.ToInt32(r["IsClosed"]) == 1)
            throw new InvalidOperationException($"سال مالی «{name}» بسته است.");
        // The as-cast turns DBNull into null, so a year with no backup file passes this check.
        var backup = r["ArchivedBackupFile"] as string;
        if (!string.IsNullOrEmpty(backup))
            throw new InvalidOperationException(
                $"سال مالی بایگانی شده است (نسخهٔ پشتیبان: {backup}). ثبت سند افتتاحی در بایگانی مجاز نیست.");
        var start = Convert.ToDateTime(r["StartDate"]);
        // The reader must be closed here, because the same connection cannot run the next command
        // while a reader is still open on it.
        await r.CloseAsync();
        // The shared writability check runs last, using the year's start date.
        await FiscalYearScope.EnsureWritableAsync(conn, tx, fiscalYearId, start, "ثبت سند افتتاحی");
    }

    /// <summary>
    /// An empty list returns early, since "IN ()" is not valid SQL. Ids that match no account row
    /// produce nothing here and raise no error.
    /// </summary>
    private static async Task EnsurePostableAccountsAsync(
        MySqlConnection conn, MySqlTransaction tx, List<int> ids)
    {
        if (ids.Count == 0) return;
        await using var cmd = new MySqlCommand(
            "SELECT AccountID, AccountCode, AccountName, COALESCE(IsPostable,1) AS IsPostable FROM account WHERE AccountID IN ("
            + string.Join(',', ids.Distinct())
            + ")", conn, tx);
        await using var r = await cmd.ExecuteReaderAsync();
        var bad = new List<string>();
        while (await r.ReadAsync())
        {
            // Only accounts that take no postings are refused.
            if (Convert.ToInt32(r["IsPostable"]) == 0)
                bad.Add(r.GetString("AccountCode") + " — " + r.GetString("AccountName"));
        }
        if (bad.Count > 0)
            throw new InvalidOperationException(
                "فقط حساب‌های تفصیلی قابل‌انتقال: " + string.Join("؛", bad));
    }

    /// <summary>
    /// Each row's Net is Dr - Cr. A positive net adds to the debit total, and a zero or negative
    /// net adds its absolute value to the credit total. Rows of +300, -200 and -100 give totals of
    /// 300 and 300 plus all three rows.
    /// </summary>
    private static async Task<(decimal TotalDr, decimal TotalCr, List<(int AccountID, decimal Net)> Rows)>
        LoadYearRowsAsync(MySqlConnection conn, MySqlTransaction tx, int fiscalYearId)
    {
        await using var cmd = new MySqlCommand(
            "SELECT AccountID, AmountDr - AmountCr AS Net FROM opening_balance WHERE FiscalYearID=@fy",
            conn, tx);
        cmd.Parameters.AddWithValue("@fy", fiscalYearId);
        var rows = new List<(int, decimal)>();
        decimal dr = 0, cr = 0;
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var net = Convert.ToDecimal(r["Net"]);
            if (net > 0m)
                dr += net;
            else
                cr += -net;
            rows.Add((Convert.ToInt32(r["AccountID"]), net));
        }
        return (dr, cr, rows);
    }

    /// <summary>
    /// Picks only a current year that is not read-only and not archived. The year must also be
    /// open, or closed with a non-blank ClosedPostingReason. The newest StartDate wins, and null is
    /// returned when none qualifies.
    /// </summary>
    private static async Task<int?> ResolveOpeningYearAsync(MySqlConnection conn, MySqlTransaction? tx = null)
    {
        await using var cmd = new MySqlCommand("""
            SELECT FiscalYearID FROM fiscal_year
            WHERE IsCurrent = 1 AND COALESCE(IsReadOnly,0) = 0
              AND ArchivedBackupFile IS NULL
              AND (IsClosed = 0 OR NULLIF(TRIM(ClosedPostingReason),'') IS NOT NULL)
            ORDER BY StartDate DESC LIMIT 1
            """, conn, tx);
        var o = await cmd.ExecuteScalarAsync();
        return o == null || o is DBNull ? null : Convert.ToInt32(o);
    }

    /// <summary>
    /// Rewrites the year's opening entry. regRef from the journal_entry sequence becomes EntryCode,
    /// and the monthly "OP" code dated by OpeningDate becomes ReferenceNo.
    /// </summary>
    private static async Task<int> PostOpeningJournalAsync(
        MySqlConnection conn, MySqlTransaction tx,
        AccountOpeningRequest request, int userId, int fiscalYearId,
        List<(int AccountID, decimal Net)> rows)
    {
        var regRef = await AppSequence.NextLongAsync(conn, tx, "journal_entry");
        var regCode = await AppSequence.NextMonthlyCodeAsync(conn, tx, "OP", request.OpeningDate);
        var baseCurrencyId = await GetBaseCurrencyIdAsync(conn, tx);

        // Any earlier opening entry for the year is removed before the new one is written, so each
        // fiscal year keeps at most one entry with SourceType ACCOUNT_OPENING. Lines go first because
        // they reference the header through EntryID.
        await using var delLines = new MySqlCommand(@"
            DELETE jlb FROM journal_line_base jlb
            JOIN journal_entry e ON e.EntryID = jlb.EntryID
            WHERE e.FiscalYearID=@fy AND e.SourceType='" + LedgerDocTypes.AccountOpening + "'", conn, tx);
        delLines.Parameters.AddWithValue("@fy", fiscalYearId);
        await delLines.ExecuteNonQueryAsync();
        await using var delHead = new MySqlCommand(
            "DELETE FROM journal_entry WHERE FiscalYearID=@fy AND SourceType='" + LedgerDocTypes.AccountOpening + "'", conn, tx);
        delHead.Parameters.AddWithValue("@fy", fiscalYearId);
        await delHead.ExecuteNonQueryAsync();

        // The insert and LAST_INSERT_ID run as one batch on the same connection, so the scalar
        // result is the new EntryID. SourceID is always 0 for opening entries.
        await using var hCmd = new MySqlCommand("""
            INSERT INTO journal_entry (
                EntryCode, EntryDate, ReferenceNo, Description, BaseCurrencyID,
                SourceType, SourceID, PostedByUserID, PostedAt, FiscalYearID)
            VALUES (@no,@d,@ref,@desc,@baseCur,'ACCOUNT_OPENING',0,@u,NOW(),@fy);
            SELECT LAST_INSERT_ID();
            """, conn, tx);
        hCmd.Parameters.AddWithValue("@no", regRef);
        hCmd.Parameters.AddWithValue("@ref", regCode);
        hCmd.Parameters.AddWithValue("@d", request.OpeningDate);
        // Blank or whitespace notes fall back to a default description carrying OpeningDate as
        // yyyy/MM/dd; otherwise the trimmed notes are used.
        hCmd.Parameters.AddWithValue("@desc", string.IsNullOrWhiteSpace(request.Notes)
            ? $"سند افتتاحی تراز تاریخ {request.OpeningDate:yyyy/MM/dd}"
            : request.Notes.Trim());
        hCmd.Parameters.AddWithValue("@baseCur", baseCurrencyId);
        hCmd.Parameters.AddWithValue("@u", userId);
        hCmd.Parameters.AddWithValue("@fy", fiscalYearId);
        var headId = Convert.ToInt32(await hCmd.ExecuteScalarAsync());

        var lineNo = 1;
        // Writes one line per non-zero row, numbered from 1 in the order the rows were read. Each
        // line is in base currency at rate 1.0 with no contra account, using the same side split
        // as opening_balance, so the entry carries the totals already checked by the caller.
        foreach (var (accountId, net) in rows.Where(x => x.Net != 0m))
        {
            var dr = net > 0m ? net : 0m;
            var cr = net < 0m ? -net : 0m;
            await using var bCmd = new MySqlCommand("""
                INSERT INTO journal_line_base (
                    EntryID, AccountID, CurrencyID, AmountDebitBase, AmountCreditBase, LineNo,
                    DeclaredRate, ContraAccountID)
                VALUES (@e,@acc,@baseCur,@dr,@cr,@ln,1.0,NULL)
                """, conn, tx);
            bCmd.Parameters.AddWithValue("@e", headId);
            bCmd.Parameters.AddWithValue("@acc", accountId);
            bCmd.Parameters.AddWithValue("@desc", "سند افتتاحی");
            bCmd.Parameters.AddWithValue("@baseCur", baseCurrencyId);
            bCmd.Parameters.AddWithValue("@dr", dr);
            bCmd.Parameters.AddWithValue("@cr", cr);
            bCmd.Parameters.AddWithValue("@ln", lineNo++);
            await bCmd.ExecuteNonQueryAsync();
        }
        return headId;
    }

    /// <summary>
    /// Delegates to BaseCurrency; PostOpeningJournalAsync uses the result both as the header's
    /// BaseCurrencyID and as each line's CurrencyID.
    /// </summary>
    private static Task<int> GetBaseCurrencyIdAsync(MySqlConnection conn, MySqlTransaction? tx = null) =>
        BaseCurrency.ResolveIdAsync(conn, tx);

    /// <summary>
    /// Delegates to FiscalYearScope with the operation label used in its messages, and is only
    /// called when the request gives no FiscalYearID.
    /// </summary>
    private static Task<int> GetFiscalYearIdAsync(MySqlConnection conn, MySqlTransaction? tx,
        DateTime date) =>
        FiscalYearScope.ResolveOpenAsync(conn, tx, date, "ثبت سند افتتاحی");
}
