/*
 * Provides the database helpers behind the financial regression scenarios and the HTTP entry point
 * that runs them. Each helper opens its own connection from _db and issues parameterized MySQL
 * statements, so the helpers share no state and the scalar readers can run in any order.
 * CleanupTestStudentAsync first reads the student's code, account, guardians and batches. It then
 * deletes dependent rows child-first inside one transaction and removes the student row last,
 * sending most statements through ExecAsync. RunFinancialScenarios checks the hosting environment
 * and system-admin rights before running RunFinancialScenariosInternalAsync and reporting whether
 * every result passed.
 */
using System.Security.Claims;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using MySqlConnector;

namespace TeldaLio.Web.Controllers.Settings;

public sealed partial class RegressionTestsController : ControllerBase
{
    // ══════════════════════════════════════════════════════════════
    //  Financial Regression Tests
    //  Dev-only, system-admin-only.
    // ══════════════════════════════════════════════════════════════

    private async Task<decimal> GetInstallmentPaidAmountAsync(int installmentId)
    {
        // COALESCE turns a NULL amount_paid into 0. ExecuteScalarAsync returns null for an unknown
        // installment id, and the ?? fallback maps that to 0 too, so both cases read as nothing
        // paid.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT COALESCE(amount_paid, 0) FROM installments WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", installmentId);
        var scalar = await cmd.ExecuteScalarAsync();
        return Convert.ToDecimal(scalar ?? decimal.Zero);
    }

    /// <summary>
    /// Reads the balance stored on the student row itself rather than deriving it from
    /// installments. An unknown student id and a NULL balance both come back as 0.
    /// </summary>
    private async Task<decimal> GetStudentHeaderBalanceAsync(int studentId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT COALESCE(balance_amount, 0) FROM students WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", studentId);
        var scalar = await cmd.ExecuteScalarAsync();
        return Convert.ToDecimal(scalar ?? decimal.Zero);
    }

    private async Task<int> GetActiveAccountIdAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id FROM accounts WHERE active = 1 LIMIT 1", conn);
        var scalar = await cmd.ExecuteScalarAsync();
        // The throw inside ?? fires only when no account has active = 1. With several active
        // accounts, LIMIT 1 without ORDER BY returns whichever row the server finds first.
        return Convert.ToInt32(scalar ?? throw new InvalidOperationException("No active account found. Seed an account before running financial regression tests."));
    }

    // Helpers shared across tests

    private async Task<int> GetMainAccountIdAsync()
    {
        // Uses the same pattern as the active-account lookup but keys on is_main. A missing main
        // account raises InvalidOperationException instead of yielding an id.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id FROM accounts WHERE is_main = 1 LIMIT 1", conn);
        var scalar = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(scalar ?? throw new InvalidOperationException("No main account found."));
    }

    private async Task SetAccountActiveStateAsync(int accountId, bool active)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "UPDATE accounts SET active = @a WHERE id = @id", conn);
        // The flag is stored as 1 or 0 to match the active = 1 filter used above. For example, (5,
        // false) stores 0, and account 5 then no longer qualifies in GetActiveAccountIdAsync. An
        // unknown id updates no rows and raises no error.
        cmd.Parameters.AddWithValue("@a", active ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", accountId);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task<bool> GetStudentArchivedStateAsync(int studentId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT COALESCE(archived, 0) FROM students WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", studentId);
        var scalar = await cmd.ExecuteScalarAsync();
        // Only an exact value of 1 counts as archived. A missing student or a NULL column both
        // become 0 and return false.
        return Convert.ToInt32(scalar ?? 0) == 1;
    }

    private async Task<int> GetLoginAttemptsCountAsync(string username, string ip)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT COUNT(*) FROM login_attempts WHERE username = @u AND ip_address = @ip", conn);
        cmd.Parameters.AddWithValue("@u", username);
        cmd.Parameters.AddWithValue("@ip", ip);
        var scalar = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(scalar ?? 0);
    }

    /// <summary>
    /// Closes every fiscal year whose year_code is at or below 1307. CleanupClosedFiscalYearAsync
    /// applies the same filter to reopen them, so callers pair the two calls to keep those years
    /// from staying closed for later scenarios.
    /// </summary>
    private async Task SetupClosedFiscalYearAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "UPDATE fiscal_years SET closed = 1 WHERE year_code <= 1307",
            conn);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task CleanupClosedFiscalYearAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Sets closed = 0 on every matching row, whatever state that row had before the setup ran.
        await using var cmd = new MySqlCommand("UPDATE fiscal_years SET closed = 0 WHERE year_code <= 1307", conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes every row created by a specific test student and all downstream
    /// records (financial, attendance, messages, login attempts) inside a
    /// single transaction.
    /// </summary>
    private async Task CleanupTestStudentAsync(int studentId)
    {
        // The reads below run on this connection before the transaction begins, so they see only
        // committed data.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // ── Collect IDs needed for later deletes ──────────────────
        string? studentCode = null;
        // Both values stay null when the student row is absent or its columns are NULL. A null
        // accountId skips every account-scoped delete further down.
        int? accountId = null;
        await using (var cmd = new MySqlCommand(
            "SELECT student_code, account_id FROM students WHERE id = @id", conn))
        {
            cmd.Parameters.AddWithValue("@id", studentId);
            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                studentCode = reader.IsDBNull(0) ? null : reader.GetString(0);
                accountId = reader.IsDBNull(1) ? null : reader.GetInt32(1);
            }
        }

        // Guardian ids are gathered now because step 5 deletes guardians by guardian_id only after
        // their user links are gone.
        var guardianIds = new List<int>();
        await using (var cmd = new MySqlCommand(
            "SELECT guardian_id FROM guardians WHERE student_id = @id", conn))
        {
            cmd.Parameters.AddWithValue("@id", studentId);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) guardianIds.Add(reader.GetInt32(0));
        }

        // Batch ids are read up front so that step 3 can clear each batch's enrollments and
        // allocations before deleting the batch itself.
        var batchIds = new List<int>();
        if (accountId.HasValue)
        {
            await using var cmd = new MySqlCommand(
                "SELECT id FROM batches WHERE account_id = @aid", conn);
            cmd.Parameters.AddWithValue("@aid", accountId.Value);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) batchIds.Add(reader.GetInt32(0));
        }

        // ── Execute deletes inside a transaction ──────────────────
        await using var tx = await conn.BeginTransactionAsync();
        // Child rows are deleted before their parents: receipt lines before receipts, external fee
        // payments before installments, a batch's rows before the batch, and the student last. A
        // child-to-parent foreign key therefore never blocks a delete.
        try
        {
            // 1. Financial records
            await ExecAsync(conn, tx,
                "DELETE rl FROM receipt_lines rl " +
                "JOIN receipts r ON r.id = rl.receipt_id " +
                "WHERE r.student_id = @id", studentId);

            // This has to run while the installments still exist, because the join through
            // installments is the only link from these payments to the student.
            await ExecAsync(conn, tx,
                "DELETE xfp FROM external_fee_payments xfp " +
                "JOIN installments i ON i.id = xfp.installment_id " +
                "WHERE i.student_id = @id", studentId);

            await ExecAsync(conn, tx,
                "DELETE FROM receipts WHERE student_id = @id", studentId);

            await ExecAsync(conn, tx,
                "DELETE FROM payments WHERE student_id = @id", studentId);

            // Records linked to the student's account
            if (accountId.HasValue)
            {
                // ExecAsync binds its value to both @id and @aid, which is why this query, written
                // with @aid, can pass accountId.Value as its only argument.
                await ExecAsync(conn, tx,
                    "DELETE FROM fund_transfer_allocations " +
                    "WHERE allocation_type = 'account' AND target_account_id = @aid", accountId.Value);
            }

            // 2. Rows left without a batch
            await ExecAsync(conn, tx,
                "DELETE FROM batch_enrollments WHERE batch_id NOT IN (SELECT id FROM batches)");

            // This sweeps allocations from any run whose target batch no longer exists, not only
            // this student's. It runs before step 3, so this account's batches have their
            // allocations removed there.
            await ExecAsync(conn, tx,
                "DELETE FROM fund_transfer_allocations " +
                "WHERE allocation_type = 'batch' AND target_batch_id NOT IN (SELECT id FROM batches)");

            // 3. Batches of the test account
            foreach (var bid in batchIds)
            {
                await ExecAsync(conn, tx,
                    "DELETE FROM batch_enrollments WHERE batch_id = @id", bid);
                await ExecAsync(conn, tx,
                    "DELETE FROM fund_transfer_allocations WHERE allocation_type = 'batch' AND target_batch_id = @id", bid);
                await ExecAsync(conn, tx,
                    "DELETE FROM batches WHERE id = @id", bid);
            }

            if (accountId.HasValue)
            {
                // This matches links through users that belong to the test account. The step 5
                // delete later catches links reached through the student's own guardians.
                await ExecAsync(conn, tx,
                    "DELETE FROM guardian_user_links " +
                    "WHERE user_id IN (SELECT id FROM users WHERE account_id = @aid)",
                    accountId.Value);
            }

            // This removes access logs of any student row already gone. The current student is
            // only deleted in step 7, so its logs are removed by the next statement.
            await ExecAsync(conn, tx,
                "DELETE FROM students_guardians_access_logs WHERE student_id NOT IN (SELECT id FROM students)");

            await ExecAsync(conn, tx,
                "DELETE FROM students_guardians_access_logs WHERE student_id = @id", studentId);

            // 4. Attendance and messages
            await ExecAsync(conn, tx,
                "DELETE FROM attendance WHERE student_id = @id", studentId);

            await ExecAsync(conn, tx,
                "DELETE FROM sms_messages WHERE related_student_id = @id", studentId);

            await ExecAsync(conn, tx,
                "DELETE FROM student_notifications WHERE student_id = @id", studentId);

            // 5. Guardian-user links, then the guardians themselves
            await ExecAsync(conn, tx,
                "DELETE gul FROM guardian_user_links gul " +
                "JOIN guardians g ON g.id = gul.guardian_id " +
                "WHERE g.student_id = @id", studentId);

            foreach (var gid in guardianIds)
            {
                await ExecAsync(conn, tx,
                    "DELETE FROM guardians WHERE guardian_id = @id", gid);
            }

            await ExecAsync(conn, tx,
                "DELETE FROM installments WHERE student_id = @id", studentId);

            if (accountId.HasValue)
            {
                await ExecAsync(conn, tx,
                    "DELETE FROM account_default_events WHERE account_id = @aid", accountId.Value);
            }

            // 6. Login tracking (username = StudentCode)
            if (!string.IsNullOrEmpty(studentCode))
            {
                // Built directly rather than through ExecAsync, because this parameter is a string
                // and ExecAsync binds only an int. The null-or-empty check keeps an empty username
                // from being used as a filter.
                await using var deleteAttempts = new MySqlCommand(
                    "DELETE FROM login_attempts WHERE username = @name", conn, tx);
                deleteAttempts.Parameters.AddWithValue("@name", $"{studentCode}");
                await deleteAttempts.ExecuteNonQueryAsync();
            }

            // 7. Student record itself
            await ExecAsync(conn, tx,
                "DELETE FROM students WHERE id = @id", studentId);

            // Nothing above is committed until step 7 has run, so either every delete takes effect
            // or none does.
            await tx.CommitAsync();
        }
        catch (Exception ex)
        {
            // Rollback discards any partial deletes. The new exception adds the student id to the
            // message and keeps the original exception as its inner exception.
            await tx.RollbackAsync();
            throw new InvalidOperationException(
                $"RegressionTests: cleanup failed for studentId={studentId}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Executes a parameterized SQL command within an active transaction.
    /// Passing a non-null <paramref name="paramVal"/> adds @id and @aid with that value.
    /// </summary>
    private static async Task ExecAsync(
        MySqlConnection conn, MySqlTransaction tx, string sql, int? paramVal = null)
    {
        // The 180-second timeout applies to every statement sent through here, including the NOT
        // IN sweeps that compare against whole tables.
        await using var cmd = new MySqlCommand(sql, conn, tx) { CommandTimeout = 180 };
        // With no value, as in the NOT IN sweeps, the SQL runs without parameters.
        if (paramVal.HasValue)
        {
            // One value is bound under both names, so a single call serves SQL written with either
            // placeholder. For example, passing 42 binds @id = 42 and @aid = 42.
            cmd.Parameters.AddWithValue("@id", paramVal.Value);
            cmd.Parameters.AddWithValue("@aid", paramVal.Value);
        }
        await cmd.ExecuteNonQueryAsync();
    }

    [HttpGet("financial-scenarios")]
    public async Task<IActionResult> RunFinancialScenarios()
    {
        // The environment check runs first, so outside Development the endpoint answers 404
        // without reaching the permission service or the database.
        if (!_env.IsDevelopment())
            return NotFound(new { error = "فقط در محیط توسعه در دسترس است." });

        // The return value is not used, and the handler goes on to run the scenarios once this
        // call completes.
        await _permissions.EnsureSystemAdminAsync(_permissions.GetUserId(HttpContext),
            "دسترسی به تست‌های رگرسیون مالی فقط برای ادمین سیستم مجاز است.");

        var results = await RunFinancialScenariosInternalAsync();
        // All returns true on an empty sequence, so if no scenarios produce results, allPassed
        // reports true.
        var allPassed = results.All(r => r.Passed);
        return Ok(new { allPassed, results });
    }
}
