/*
 * Removes an account row inside one transaction, or only deactivates it when other data still
 * points at it. DeleteAccountAsync opens a connection and a transaction and passes both to every
 * helper query, so all reads and writes see the same state. It loads the account, refuses system
 * accounts, then counts references and children. A nonzero total sets is_active to 0; otherwise
 * the parent id is read, the row is deleted and AccountTreeFlags is refreshed for that parent. Any
 * exception rolls back and is rethrown, so callers see the failure and no partial change is kept.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed class SafeAccountDeleteService
{
    private readonly MelroliaConnectionFactory db;

    public SafeAccountDeleteService(MelroliaConnectionFactory db)
    {
        this.db = db;
    }

    /// <summary>
    /// Returns the code account_disabled or account_deleted along with a message. Missing and
    /// system accounts surface as InvalidOperationException rather than as a result.
    /// </summary>
    public async Task<DeleteAccountResult> DeleteAccountAsync(int id)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            var account = await GetExistingAccountAsync(connection, transaction, id)
                ?? throw new InvalidOperationException("حساب پیدا نشد.");

            if (account.IsSystem)
            {
                throw new InvalidOperationException("حساب‌های سیستمی حذف نمی‌شوند.");
            }

            var usageCount = await GetAccountUsageCountAsync(connection, transaction, id);
            var childCount = await GetChildCountAsync(connection, transaction, id);

            // Either kind of dependency blocks removal; for example, 0 usages but 2 children still
            // only disables the account. The early commit and return skip the parent lookup and
            // tree refresh below.
            if (usageCount > 0 || childCount > 0)
            {
                await using var disableCommand = new MySqlCommand("""
                    UPDATE acc_accounts
                    SET is_active = 0
                    WHERE AccountID = @id
                    """, connection, transaction);
                disableCommand.Parameters.AddWithValue("@id", id);
                await disableCommand.ExecuteNonQueryAsync();
                await transaction.CommitAsync();

                return new DeleteAccountResult("account_disabled", "حساب استفاده شده یا دارای زیرمجموعه است؛ فقط غیرفعال شد.");
            }

            // Read before the DELETE, because afterwards the row holding the parent link is gone.
            var parentId = await AccountTreeFlags.GetParentAsync(connection, transaction, id);

            // The IsSystem = 0 condition repeats the earlier system-account check at the database
            // level.
            await using var deleteCommand = new MySqlCommand("""
                DELETE FROM acc_accounts
                WHERE AccountID = @id
                  AND IsSystem = 0
                """, connection, transaction);
            deleteCommand.Parameters.AddWithValue("@id", id);
            await deleteCommand.ExecuteNonQueryAsync();
            await AccountTreeFlags.RefreshAsync(connection, transaction, parentId);
            await transaction.CommitAsync();

            return new DeleteAccountResult("account_deleted", "حساب حذف شد.");
        }
        catch
        {
            // Rollback runs before rethrowing for every exception, including the not-found and
            // system-account ones thrown above.
            await transaction.RollbackAsync();
            throw;
        }
    }

    private static async Task<AccountState?> GetExistingAccountAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        int id)
    {
        await using var command = new MySqlCommand("""
            SELECT AccountID, AccountType, IsSystem
            FROM acc_accounts
            WHERE AccountID = @id
            LIMIT 1
            """, connection, transaction);
        command.Parameters.AddWithValue("@id", id);

        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        // IsSystem becomes true only for a stored 1; any other value reads as false.
        return new AccountState(
            DbRows.Int(reader, "AccountID"),
            DbRows.Text(reader, "AccountType"),
            DbRows.Int(reader, "IsSystem") == 1);
    }

    /// <summary>
    /// Counts only direct children, matched by ParentID.
    /// </summary>
    private static async Task<int> GetChildCountAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        int id)
    {
        await using var command = new MySqlCommand("""
            SELECT COUNT(*)
            FROM acc_accounts
            WHERE ParentID = @id
            """, connection, transaction);
        command.Parameters.AddWithValue("@id", id);

        var value = await command.ExecuteScalarAsync();
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Adds twelve per-table counts into one scalar. Posting rule lines are counted twice, once as
    /// AccountID and once as OppAccountID. For example, 2 document lines plus 1 cash balance give
    /// 3, which routes the caller to disabling.
    /// </summary>
    private static async Task<int> GetAccountUsageCountAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        int id)
    {
        await using var command = new MySqlCommand("""
            SELECT (
                (SELECT COUNT(*) FROM acc_posting_slots s WHERE s.AccountID = @id) +
                (SELECT COUNT(*) FROM acc_fee_profile_lines fpl WHERE fpl.AccountID = @id) +
                (SELECT COUNT(*) FROM acc_fee_profile_cash_lines fpcl WHERE fpcl.AccountID = @id) +
                (SELECT COUNT(*) FROM acc_printer_buttons pb WHERE pb.AccountID = @id) +
                (SELECT COUNT(*) FROM acc_product_cash_lines pcl WHERE pcl.ProfitAccountID = @id) +
                (SELECT COUNT(*) FROM acc_device_cash_lines dcl WHERE dcl.ProfitAccountID = @id) +
                (SELECT COUNT(*) FROM acc_posting_rule_lines prl WHERE prl.AccountID = @id) +
                (SELECT COUNT(*) FROM acc_posting_rule_lines prl2 WHERE prl2.OppAccountID = @id) +
                (SELECT COUNT(*) FROM acc_document_lines dl WHERE dl.AccountID = @id) +
                (SELECT COUNT(*) FROM acc_cash_balances cb WHERE cb.AccountID = @id) +
                (SELECT COUNT(*) FROM acc_treasury_drawers td WHERE td.AccountID = @id) +
                (SELECT COUNT(*) FROM acc_treasury_totals tt WHERE tt.TreasuryAccountID = @id)
            )
            """, connection, transaction);
        command.Parameters.AddWithValue("@id", id);

        var value = await command.ExecuteScalarAsync();
        return Convert.ToInt32(value);
    }

    private sealed record AccountState(int AccountID, string AccountType, bool IsSystem);
}
