/*
 * Tracks failed logins in the login_attempts table and decides whether a username is locked out.
 * RecordFailure upserts one counter row per username and address. CheckLockout sums those rows per
 * address and per account and turns the newest failure time into seconds left. ResetAttempts and
 * ClearAccountAsync delete rows to lift a lock. Usernames are trimmed and lowercased before every
 * query, so different casings of one name share counts. The lockout read throws on database
 * errors, writes and resets only log them, and ClearAccountAsync leaves its errors to the caller.
 */
using TeldaLio.Web.Data;
using MySqlConnector;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace TeldaLio.Web.Services.Settings;

/// <summary>Thrown by <see cref="LoginAttemptsTracker.CheckLockout"/> when the attempts table can't be read, so login is refused rather than bypassed.</summary>
public sealed class LoginLockoutUnavailableException : Exception
{
    public LoginLockoutUnavailableException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Keeps no counters in memory; each check and update opens its own connection, so all state lives
/// in the table.
/// </summary>
public sealed class LoginAttemptsTracker
{
    private readonly MelroliaConnectionFactory _db;
    private readonly IHostEnvironment _env;

    // Thresholds are intentionally forgiving: a typo or two shouldn't trip a lockout.
    // The repeated-attempt detection is for actual brute-force, not for catching honest mistakes.
    private const int MaxFailedAttempts = 5;
    // Per-account cap counted across *all* source addresses. Higher than the per-address cap —
    // a few shared addresses can fail honestly.
    private const int MaxFailedAttemptsPerAccount = 15;
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    public LoginAttemptsTracker(MelroliaConnectionFactory db, IHostEnvironment env)
    {
        _db = db;
        _env = env;
    }

    /// <summary>
    /// Returns (true, seconds) when either cap is reached and its 15-minute window, counted from
    /// the latest failure, has not run out. Both caps are checked and the longer wait wins.
    /// Example: 5 failures from this address, the last 3 minutes ago, give 720 seconds; 15 account
    /// failures with the last 1 minute ago give 840, so 840 is returned.
    /// </summary>
    public (bool IsLocked, int RemainingSeconds) CheckLockout(string username, string ipAddress)
    {
        try
        {
            using var conn = _db.CreateConnection();
            conn.Open();
            using var cmd = new MySqlCommand(@"
                SELECT
                    (SELECT COALESCE(SUM(attemptCount), 0) FROM login_attempts WHERE LOWER(username) = @user AND ipAddress = @ip),
                    (SELECT MAX(lastAttempt) FROM login_attempts WHERE LOWER(username) = @user AND ipAddress = @ip),
                    (SELECT COALESCE(SUM(attemptCount), 0) FROM login_attempts WHERE LOWER(username) = @user),
                    (SELECT MAX(lastAttempt) FROM login_attempts WHERE LOWER(username) = @user)", conn);
            cmd.Parameters.AddWithValue("@user", username.Trim().ToLowerInvariant());
            cmd.Parameters.AddWithValue("@ip", ipAddress.Trim());
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // MySQL returns SUM as a decimal type, so Convert.ToInt32 is used instead of a
                // typed getter; COALESCE already turns no rows into 0.
                var ipCount = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                var accountCount = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
                var remaining = 0;
                if (ipCount >= MaxFailedAttempts && !reader.IsDBNull(1))
                    remaining = RemainingSeconds(reader.GetDateTime(1));
                if (accountCount >= MaxFailedAttemptsPerAccount && !reader.IsDBNull(3))
                    remaining = Math.Max(remaining, RemainingSeconds(reader.GetDateTime(3)));
                if (remaining > 0) return (true, remaining);
            }
            return (false, 0);
        }
        catch (Exception ex)
        {
            // Don't fail open on a transient DB error — that disables lockout exactly
            // when the attempts table is under pressure. Log and deny.
            LogToDisk("read-FAILED", username, ex);
            throw new LoginLockoutUnavailableException("Could not evaluate lockout state — login temporarily refused.", ex);
        }
    }

    /// <summary>
    /// Counts down from the last failure, not the first, so each new failure restarts the full 15
    /// minutes. Fractional seconds are dropped, so 0.4 seconds left already reports 0 and the lock
    /// lifts.
    /// </summary>
    private static int RemainingSeconds(DateTime lastAttempt)
    {
        var elapsed = DateTime.UtcNow - lastAttempt.ToUniversalTime();
        if (elapsed >= LockoutDuration) return 0;
        var remaining = (int)(LockoutDuration - elapsed).TotalSeconds;
        return remaining > 0 ? remaining : 0;
    }

    /// <summary>
    /// Errors are logged and swallowed, so a failed write never blocks the login response but
    /// leaves the counter unchanged.
    /// </summary>
    public void RecordFailure(string username, string ipAddress)
    {
        try
        {
            using var conn = _db.CreateConnection();
            conn.Open();
            // One row per username and address pair; a repeat failure bumps the counter, or
            // restarts it and firstAttempt once the gap since the last failure passes 900 seconds,
            // the same 15 minutes as LockoutDuration.
            using var cmd = new MySqlCommand(@"
                INSERT INTO login_attempts (username, ipAddress, attemptCount, firstAttempt, lastAttempt)
                VALUES (@user, @ip, 1, NOW(), NOW())
                ON DUPLICATE KEY UPDATE 
                    attemptCount = CASE WHEN TIMESTAMPDIFF(SECOND, lastAttempt, NOW()) > 900 THEN 1 ELSE attemptCount + 1 END,
                    firstAttempt = CASE WHEN TIMESTAMPDIFF(SECOND, lastAttempt, NOW()) > 900 THEN NOW() ELSE firstAttempt END,
                    lastAttempt = NOW()", conn);
            cmd.Parameters.AddWithValue("@user", username.Trim().ToLowerInvariant());
            cmd.Parameters.AddWithValue("@ip", ipAddress.Trim());
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            LogToDisk("write", username, ex);
        }
    }

    /// <summary>
    /// Rounds up to whole minutes, so any positive wait shows at least 1: 61 seconds gives 2 and
    /// 600 gives 10.
    /// </summary>
    public static string LockoutMessage(int remainingSeconds)
    {
        var minutes = (int)Math.Ceiling(remainingSeconds / 60.0);
        var unit = minutes > 1 ? (minutes != 2 ? (minutes <= 10 ? $"{minutes} minutes" : $"{minutes} دقیقه") : "2 دقیقه") : "1 minute";
        return "Too many failed attempts. Try again in " + unit + ".";
    }

    /// <summary>
    /// Runs on the caller's connection and optional transaction, so the delete commits or rolls
    /// back with the caller's other work. Rows match by userId or by the user's current username,
    /// case-insensitively.
    /// </summary>
    public static async Task ClearAccountAsync(MySqlConnection conn, int userId, MySqlTransaction? tx = null)
    {
        await using var cmd = new MySqlCommand("DELETE FROM login_attempts WHERE userId = @id OR LOWER(username) = (SELECT LOWER(username) FROM users WHERE id = @id)", conn, tx);
        cmd.Parameters.AddWithValue("@id", userId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes every row for the username across all addresses, which clears the per-account count
    /// as well as this address's.
    /// </summary>
    public void ResetAttempts(string username, string ipAddress)
    {
        try
        {
            using var conn = _db.CreateConnection();
            conn.Open();
            using var cmd = new MySqlCommand("DELETE FROM login_attempts WHERE LOWER(username) = @user", conn);
            cmd.Parameters.AddWithValue("@user", username.Trim().ToLowerInvariant());
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            LogToDisk("reset", username, ex);
        }
    }

    /// <summary>
    /// Always writes to the console. The append to a per-day log under storage/diagnostics, named
    /// by local date, is skipped silently if it fails, so logging never throws into the login path.
    /// </summary>
    private void LogToDisk(string step, string username, Exception ex)
    {
        var consoleLine = $"[LoginTracker::{step}] user='{username}' error: {ex.Message}";
        Console.WriteLine(consoleLine);
        try
        {
            var diagDir = Path.Combine(_env.ContentRootPath, "storage", "diagnostics");
            Directory.CreateDirectory(diagDir);
            var logPath = Path.Combine(diagDir, $"lockout-{DateTime.Now:yyyy-MM-dd}.log");
            var block = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [LoginTracker::{step}] user='{username}'{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}";
            File.AppendAllText(logPath, block, Encoding.UTF8);
        }
        catch { /* best-effort */ }
    }
}
