/*
 * Records audit rows in audit_logs, serves filtered and paged reads of them, and runs and checks
 * an administrator-only purge of sensitive records. Writes go through BuildInsert: the safe path
 * opens its own connection and swallows any error, the strict path throws, and the transactional
 * path uses the caller's connection. Before insert, BuildInsert takes the user, IP and user agent
 * from the current HTTP request and serialises and screens the before/after payloads. The purge
 * flow is preview (read-only counts), then execution after phrase, password and role checks, then
 * ledger verification of the signed audit_purges chain.
 */
using System.Data.Common;
using System.Security.Claims;
using System.Text.Json;
using MySqlConnector;
using BCrypt.Net;
using TeldaLio.Web.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TeldaLio.Web.Services.Settings
{
    /// <summary>
    /// Writes to audit_logs, the SQL-level audit circle.
    ///
    /// Two design rules:
    ///
    ///   * **Best-effort by default.** A failure to write the audit row must
    ///     never roll back the business action that triggered it. That is why
    ///     the primary API is <see cref="SafeLogAsync"/>, which swallows
    ///     exceptions and just prints them to stderr.
    ///
    ///   * **Resilient to a missing table.** Until the audit_logs table exists,
    ///     writes through <see cref="SafeLogAsync"/> fail quietly, so the
    ///     audit circle starts populating itself once the table is created.
    /// </summary>
    public sealed class AuditLogService
    {
        /// <summary>
        /// Action and module names that callers can pass as actionName; nothing in this class
        /// checks that a value comes from this set.
        /// </summary>
        public const string ActionAdd = "Add", ActionEdit = "Edit", ActionDelete = "Delete";
        public const string ActionReceiptEdit = "ReceiptEdit", ActionReceiptEditBlocked = "ReceiptEditBlocked";
        public const string ModuleFinance = "Finance";
        /// <summary>Entity names of audit rows.</summary>
        public static class EntityTypes
        {
            public const string Advance = "StaffAdvance";
        }

        /// <summary>
        /// Source of new connections. Every public method except the transactional LogAsync
        /// overload opens and disposes its own connection from here.
        /// </summary>
        private readonly MelroliaConnectionFactory _db;
        /// <summary>
        /// Used only to read the current request. Outside a request HttpContext is null, so audit
        /// rows carry no user, IP or user agent.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        public AuditLogService(
            MelroliaConnectionFactory db,
            IHttpContextAccessor httpContextAccessor)
        {
            _db = db;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Fire-and-log variant. Never throws — if the table is missing or any
        /// other error occurs, the failure is logged to stderr and the call
        /// returns normally so the caller's business flow is unaffected.
        /// </summary>
        public async Task SafeLogAsync(
            string actionName,
            string entityName,
            string? entityId,
            string? referenceNo = null,
            object? oldValues = null,
            object? newValues = null,
            string severity = "Info",
            string? notes = null)
        {
            try
            {
                // Both SafeLogAsync overloads end here. The labelled overload passes entityLabel
                // as referenceNo and builds notes as "reason: description", so a null description
                // still stores "reason: ".
                await LogAsync(actionName, entityName, entityId, referenceNo, oldValues, newValues, severity, notes);
            }
            catch (Exception ex)
            {
                // Only the message goes to stderr. The caller gets a completed task either way, so
                // it cannot tell whether the row was written.
                Console.Error.WriteLine(
                    $"[AuditLog] write failed for action='{actionName}' entity='{entityName}:{entityId}' — {ex.Message}");
            }
        }

        /// <summary>The form the settings controllers log in: a labelled entity, its before and after
        /// values, and the reason with a description.</summary>
        public Task SafeLogAsync(string actionName, string entityName, string? entityId, string? entityLabel,
            object? before, object? after, string reason, string? description, string severity = "Info") =>
            SafeLogAsync(actionName, entityName, entityId, entityLabel, before, after, severity, $"{reason}: {description}");

        /// <summary>Strict-mode write. Throws on failure. Use only when the caller has its own try/catch or genuinely needs to know.</summary>
        public async Task LogAsync(
            string actionName,
            string entityName,
            string? entityId,
            string? referenceNo = null,
            object? oldValues = null,
            object? newValues = null,
            string severity = "Info",
            string? notes = null)
        {
            // Runs on its own connection with no transaction, so the row commits on its own,
            // whatever the caller's unit of work does later.
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // A null transaction makes the insert autocommit on the new connection.
            await using var cmd = BuildInsert(conn, null, actionName, entityName, entityId, referenceNo, oldValues, newValues, severity, notes);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Use inside an existing transaction — caller's commit/rollback decides whether the audit row survives.</summary>
        public async Task LogAsync(
            DbConnection conn,
            DbTransaction? tx,
            string actionName,
            string entityName,
            string? entityId,
            string? referenceNo = null,
            object? oldValues = null,
            object? newValues = null,
            string severity = "Info",
            string? notes = null)
        {
            // The caller must pass an open MySqlConnector connection and transaction. Any other
            // DbConnection type makes the cast throw InvalidCastException before anything is
            // written.
            await using var cmd = BuildInsert((MySqlConnection)conn, (MySqlTransaction?)tx,
                actionName, entityName, entityId, referenceNo, oldValues, newValues, severity, notes);
            await cmd.ExecuteNonQueryAsync();
        }

        private MySqlCommand BuildInsert(
            MySqlConnection conn,
            MySqlTransaction? tx,
            string actionName,
            string entityName,
            string? entityId,
            string? referenceNo,
            object? oldValues,
            object? newValues,
            string severity,
            string? notes)
        {
            // Request context is read at build time, so the transactional overload takes user and
            // IP from whichever request is running when it is called.
            var h = _httpContextAccessor.HttpContext;

            int? userId = null;
            string? userName = null;
            string? ipAddress = null;
            string? userAgent = null;
            if (h is not null)
            {
                var user = h.User;
                if ((user.Identity?.IsAuthenticated ?? false))
                {
                    // Tries "userId" first, then "user_id". A claim whose value is not an integer
                    // leaves userId null, and user_name is still stored.
                    var uidClaim = user.FindFirst("userId") ?? user.FindFirst("user_id");
                    if (uidClaim is not null && int.TryParse(uidClaim.Value, out var u)) userId = u;
                    userName = user.Identity.Name;
                }
                // IP and user agent are captured even for anonymous requests; only the user fields
                // need authentication.
                ipAddress = h.Connection.RemoteIpAddress?.ToString();
                userAgent = h.Request.Headers.UserAgent.ToString();
            }

            // Serialise rich objects to JSON. Strings are persisted verbatim.
            string? oldJson = oldValues is null ? null : (oldValues is string os ? os : JsonSerializer.Serialize(oldValues));
            string? newJson = newValues is null ? null : (newValues is string ns ? ns : JsonSerializer.Serialize(newValues));

            // Never persist secrets that might appear inside an arbitrary object's serialisation.
            // Belt-and-suspenders: even if a caller passes a Password-bearing object, the whole
            // payload is replaced with a marker before insert.
            oldJson = SanitizeJson(oldJson);
            // Screening runs after serialisation and on plain strings too. For example,
            // {"Name":"a","Password":"b"} is stored as {"sanitized":true}.
            newJson = SanitizeJson(newJson);

            // All values go in as parameters. The statement is bound to the given transaction (or
            // none) so it joins the caller's unit of work.
            var cmd = new MySqlCommand(@"
INSERT INTO audit_logs
    (user_id, user_name, action_name, entity_name, entity_id, reference_no,
     old_values, new_values, ip_address, user_agent, severity, notes)
VALUES
    (@id, @userName, @action, @entity, @eid, @ref,
     @old, @new, @ip, @ua, @severity, @notes)", conn, tx);

            // userId is boxed to object first so the null-coalescing can fall back to DBNull.
            cmd.Parameters.AddWithValue("@id",  (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@userName", string.IsNullOrEmpty(userName)   ? DBNull.Value : userName);
            cmd.Parameters.AddWithValue("@action",  actionName);
            cmd.Parameters.AddWithValue("@entity",  entityName);
            cmd.Parameters.AddWithValue("@eid",string.IsNullOrEmpty(entityId)   ? DBNull.Value : entityId);
            cmd.Parameters.AddWithValue("@ref",string.IsNullOrEmpty(referenceNo)? DBNull.Value : referenceNo);
            cmd.Parameters.AddWithValue("@old",string.IsNullOrEmpty(oldJson)    ? DBNull.Value : oldJson);
            cmd.Parameters.AddWithValue("@new",string.IsNullOrEmpty(newJson)    ? DBNull.Value : newJson);
            cmd.Parameters.AddWithValue("@ip", string.IsNullOrEmpty(ipAddress)  ? DBNull.Value : ipAddress);
            // A user agent longer than 500 characters is cut to its first 500. An empty header
            // becomes NULL, not an empty string.
            cmd.Parameters.AddWithValue("@ua", string.IsNullOrEmpty(userAgent)  ? DBNull.Value : userAgent.Length > 500 ? userAgent[..500] : userAgent);
            // Severity never goes in as NULL: an empty value is stored as "Info", which matches
            // the default GetLogsAsync uses when reading.
            cmd.Parameters.AddWithValue("@severity",string.IsNullOrEmpty(severity)   ? "Info" : severity);
            // Notes are cut to 1000 characters. For example, a 1200-character notes string loses
            // its last 200 characters.
            cmd.Parameters.AddWithValue("@notes", string.IsNullOrEmpty(notes)   ? DBNull.Value : notes.Length > 1000 ? notes[..1000] : notes);

            return cmd;
        }

        // ==================== Search / Read ====================

        public async Task<AuditLogPage> GetLogsAsync(
            DateOnly? fromDate,
            DateOnly? toDate,
            string? userName,
            string? actionName,
            string? entityName,
            string? severity,
            int page = 1,
            int pageSize = 50)
        {
            // page below 1 becomes 1, and pageSize is forced into 10–100. For example, page 3 with
            // pageSize 5 gives pageSize 10, skip 20, and LIMIT 20, 10.
            page = Math.Max(1, page);
            pageSize = Math.Clamp(pageSize, 10, 100);
            var skip = (page - 1) * pageSize;

            var where = new List<string>();
            // Each filter adds a placeholder here only under the same condition BindParams uses to
            // bind it. The two lists must change together or the query will reference an unbound
            // parameter.
            if (fromDate.HasValue) where.Add("created_at >= @from");
            // toDate binds as a yyyy-MM-dd string, and the comparison runs up to midnight of the
            // following day, so every row on that same day falls inside the range.
            if (toDate.HasValue)   where.Add("created_at < DATE_ADD(@to, INTERVAL 1 DAY)");
            // These three are substring matches. BindParams wraps the term in %...%, and % or _
            // typed by the user also act as wildcards.
            if (!string.IsNullOrWhiteSpace(userName))   where.Add("user_name LIKE @userName");
            if (!string.IsNullOrWhiteSpace(actionName)) where.Add("action_name LIKE @action");
            if (!string.IsNullOrWhiteSpace(entityName)) where.Add("entity_name LIKE @entity");
            if (!string.IsNullOrWhiteSpace(severity))   where.Add("severity = @severity");

            // With no filters the clause is empty, and both queries cover the whole table.
            var whereClause = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            await using var countCmd = new MySqlCommand($"SELECT COUNT(*) FROM audit_logs {whereClause}", conn);
            // The count and page queries need separate parameter sets, because a MySqlCommand's
            // parameters belong to that command.
            BindParams(countCmd, fromDate, toDate, userName, actionName, entityName, severity);
            // total counts every matching row, ignoring paging, so the UI can compute the page
            // count.
            var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

            await using var cmd = new MySqlCommand($@"
SELECT id, user_id, user_name, action_name, entity_name, entity_id, reference_no,
       ip_address, severity, notes, created_at
FROM audit_logs
{whereClause}
ORDER BY created_at DESC, id DESC
LIMIT @offset, @size", conn);
            BindParams(cmd, fromDate, toDate, userName, actionName, entityName, severity);
            // Offset and size are bound as integers, so the MySQL LIMIT clause receives numbers
            // and never quoted strings.
            cmd.Parameters.AddWithValue("@offset", skip);
            cmd.Parameters.AddWithValue("@size", pageSize);

            var rows = new List<AuditLogRow>();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // Nullable columns are mapped to null. action_name and entity_name are cast
                // directly, so a NULL in either would throw here.
                rows.Add(new AuditLogRow(
                    rdr.GetInt32(rdr.GetOrdinal("id")),
                    rdr["user_id"] is DBNull ? null : rdr.GetInt32(rdr.GetOrdinal("user_id")),
                    Col(rdr, "user_name"),
                    (string)rdr["action_name"],
                    (string)rdr["entity_name"],
                    Col(rdr, "entity_id"),
                    Col(rdr, "reference_no"),
                    Col(rdr, "ip_address"),
                    rdr["severity"] is DBNull ? "Info" : (string)rdr["severity"],
                    Col(rdr, "notes"),
                    rdr.GetDateTime(rdr.GetOrdinal("created_at"))
                ));
            }
            // Returns the clamped page and pageSize, not the values requested, so the UI shows
            // what was actually queried.
            return new AuditLogPage(total, page, pageSize, rows);
        }

        /// <summary>Distinct values for the filter dropdowns.</summary>
        public async Task<IReadOnlyList<string>> GetDistinctValuesAsync(string column)
        {
            // Allowlist exactly the columns the UI exposes — never accept arbitrary SQL.
            var allowed = new HashSet<string> { "action_name", "entity_name", "severity", "user_name" };
            // An unknown column yields an empty list rather than an error; the column name is
            // interpolated only after passing this check.
            if (!allowed.Contains(column)) return Array.Empty<string>();

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // ORDER BY uses the column's collation, so the dropdown order follows the database's
            // sorting.
            await using var cmd = new MySqlCommand(
                $"SELECT DISTINCT {column} FROM audit_logs WHERE {column} IS NOT NULL ORDER BY {column}", conn);
            var list = new List<string>();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync()) list.Add(rdr.GetString(0));
            return list;
        }

        /// <summary>
        /// Binds exactly the parameters the WHERE builder emitted, using the same null and
        /// whitespace guards.
        /// </summary>
        private static void BindParams(
            MySqlCommand cmd,
            DateOnly? fromDate, DateOnly? toDate,
            string? userName, string? actionName, string? entityName, string? severity)
        {
            // Dates bind as yyyy-MM-dd strings, which MySQL converts when comparing against
            // created_at.
            if (fromDate.HasValue) cmd.Parameters.AddWithValue("@from", fromDate.Value.ToString("yyyy-MM-dd"));
            if (toDate.HasValue)   cmd.Parameters.AddWithValue("@to",   toDate.Value.ToString("yyyy-MM-dd"));
            // The term is not trimmed, so leading or trailing spaces become part of the pattern.
            if (!string.IsNullOrWhiteSpace(userName))   cmd.Parameters.AddWithValue("@userName", "%" + userName + "%");
            if (!string.IsNullOrWhiteSpace(actionName)) cmd.Parameters.AddWithValue("@action",   "%" + actionName + "%");
            if (!string.IsNullOrWhiteSpace(entityName)) cmd.Parameters.AddWithValue("@entity",   "%" + entityName + "%");
            if (!string.IsNullOrWhiteSpace(severity))   cmd.Parameters.AddWithValue("@severity", severity);
        }

        // ==================== Sensitive-record purge ====================

        /// <summary>
        /// Scope codes are kept tiny and pinned to fixed SQL literals — never
        /// interpolated from caller strings — so the purge statements are
        /// safe from injection regardless of what gets typed into the UI.
        /// </summary>
        private static (string WhereClause, string DescriptionKey) BuildScope(string? scope, DateOnly? beforeDate) =>
            scope?.Trim().ToLowerInvariant() switch
            {
                "audit"   => ("source_table = 'audit_logs'",                          "audit"),
                "bank"    => ("source_table = 'bank_transactions'",                   "bank"),
                "matched" => ("source_table = 'bank_transactions' AND is_matched = 1", "matched"),
                "before" when beforeDate.HasValue
                          => ("created_at < @cutoff",    $"before:{beforeDate.Value:yyyy-MM-dd}"),
                "voided"  => ("source_table = 'bank_transactions' AND is_voided = 1",  "voided"),
                _         => ("1=1",                                                   "all")
            };

        /// <summary>
        /// Counts how many rows would be moved — no writes. Called before the
        /// admin confirms so they can see the exact scope of the destructive
        /// action, together with a per-source financial-impact summary.
        /// </summary>
        public async Task<PurgePreviewResult> PreviewPurgeAsync(string? scope, DateOnly? beforeDate)
        {
            // Only the WHERE fragment is used. An unknown scope, or "before" without a date,
            // previews as "1=1", which counts every candidate row.
            var (scopeClause, _) = BuildScope(scope, beforeDate);

            // One round-trip: per-source row counts and date range of the rows the scope covers.
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            var sql = @"
SELECT source_table, COUNT(*), MIN(created_at), MAX(created_at)
FROM audit_purge_candidates
WHERE " + scopeClause + @"
GROUP BY source_table";

            await using var cmd = new MySqlCommand(sql, conn);
            // @cutoff is bound only when the chosen clause contains it, because the other scopes
            // have no such placeholder.
            if (beforeDate.HasValue && scopeClause.Contains("@cutoff")) cmd.Parameters.AddWithValue("@cutoff", beforeDate.Value.ToString("yyyy-MM-dd"));

            // One row per source_table comes back; the dictionary keys them by exact (ordinal)
            // name.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            DateTime? oldest = null, newest = null;
            await using (var rdr = await cmd.ExecuteReaderAsync())
            {
                while (await rdr.ReadAsync())
                {
                    var key = rdr.GetString(0);
                    counts[key] = Convert.ToInt32(rdr.GetValue(1));
                    var o = rdr.GetDateTime(2);
                    var n = rdr.GetDateTime(3);
                    // oldest and newest span all groups. With no matching rows, both stay null and
                    // total is 0.
                    if (!oldest.HasValue || o < oldest) oldest = o;
                    if (!newest.HasValue || n > newest) newest = n;
                }
            }

            var total = counts.Values.Sum();
            // Everything outside audit_logs counts as financial. For example, 40 audit rows plus
            // 12 bank rows gives total 52 and financialTotal 12.
            var financialTotal = total - FinCount("audit_logs");

            // Sample first 6 description values of the about-to-be-hidden bank_transactions
            // so the admin can sanity-check that they're not about to purge an unrelated row.
            var samples = new List<string>();
            if (financialTotal > 0)
            {
                // Reuses the scope fragment against bank_transactions, renaming created_at to
                // transaction_date. Blank descriptions and one fixed literal are excluded, and at
                // most six of the newest come back.
                await using var sampleCmd = new MySqlCommand(@"
SELECT description FROM bank_transactions
WHERE " + scopeClause.Replace("created_at", "transaction_date") + @" AND description IS NOT NULL AND TRIM(description) <> '' AND description <> 'تسویه خودکار'
ORDER BY transaction_date DESC LIMIT 6", conn);
                if (beforeDate.HasValue && scopeClause.Contains("@cutoff")) sampleCmd.Parameters.AddWithValue("@cutoff", beforeDate.Value.ToString("yyyy-MM-dd"));
                await using var rdr = await sampleCmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // The SQL already filters out NULL descriptions; this check also keeps
                    // GetString from throwing.
                    if (!rdr.IsDBNull(0)) samples.Add(rdr.GetString(0));
                }
            }

            // Per-source counts come from the same dictionary. A source absent from the result
            // reads as 0 through FinCount.
            var financial = new PurgeFinancialSummary(
                FinCount("bank_transactions"),
                FinCount("account_transactions"),
                FinCount("profit_contracts"),
                FinCount("contract_settlements"),
                FinCount("student_distributions"),
                FinCount("student_use_reports"),
                FinCount("audit_login_logs"),
                FinCount("user_sessions"),
                FinCount("bank_matches"),
                FinCount("system_matches"),
                samples);

            return new PurgePreviewResult(total, oldest, newest, financialTotal, financial);

            // Local function over counts, callable above its declaration; any key not returned by
            // the query gives 0.
            int FinCount(string k) => counts.TryGetValue(k, out var v) ? v : 0;
        }

        /// <summary>
        /// Admin path. Checks the literal confirmation phrase and the
        /// SuperAdmin's password against <c>users</c> before letting
        /// <c>audit_purge_execute</c> actually move rows.
        /// </summary>
        public async Task<PurgeExecutionResult> ExecuteAdminPurgeAsync(
            int adminUserId,
            string adminPassword,
            string confirmationPhrase,
            string? scope,
            DateOnly? beforeDate,
            string? reason)
        {
            // 1) We don't trust the caller: the literal must match exactly.
            if (string.IsNullOrWhiteSpace(confirmationPhrase) || confirmationPhrase.Trim() != "حذف دائمی")
                throw new ArgumentException("عبارت تأیید نادرست است. لطفاً دقیقاً «حذف دائمی» را تایپ کنید.");
            // Both input checks run before any connection is opened, so a bad request makes no
            // database round-trip.
            if (string.IsNullOrWhiteSpace(adminPassword))
                throw new ArgumentException("گذرواژه مدیر اجباری است.");

            // Unlike the preview, an unknown or empty scope runs as "audit" here, and "before"
            // without a date throws before anything executes.
            var scopeCode = NormalizeScope(scope, beforeDate);
            var ipAddress = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString();
            var userAgent = _httpContextAccessor.HttpContext?.Request.Headers.UserAgent.ToString();

            // The role check and the stored procedure share this connection, one after the other.
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // 2) Verify admin identity & role. Password is bcrypt.
            await using (var userCmd = new MySqlCommand(
                "SELECT u.username, u.password_hash FROM users u JOIN roles r ON r.id = u.role_id WHERE u.id = @id AND u.is_active = 1 AND r.name = 'SuperAdmin'", conn))
            {
                // The query matches only an active user whose role is named SuperAdmin, so an
                // inactive or non-SuperAdmin id returns no row and is refused.
                userCmd.Parameters.AddWithValue("@id", adminUserId);
                await using var uRdr = await userCmd.ExecuteReaderAsync();
                if (!await uRdr.ReadAsync()) throw new UnauthorizedAccessException("فقط ادمین مدیر می‌تواند تاریخچه را پاک کند.");
                // A NULL password hash becomes empty, and an empty hash is always rejected below.
                var hash = uRdr.IsDBNull(1) ? "" : uRdr.GetString(1);
                var userName = uRdr.GetString(0);
                // The reader is closed explicitly because this connection runs the CALL next, and
                // MySqlConnector allows one open reader per connection.
                await uRdr.CloseAsync();
                // BCrypt.Verify compares the typed password against the stored bcrypt hash, which
                // carries its own salt and cost.
                if (string.IsNullOrEmpty(hash) || !BCrypt.Net.BCrypt.Verify(adminPassword, hash))
                {
                    // The rejection is audited through the safe path on a separate connection, so
                    // it is recorded even though the method then throws.
                    await SafeLogAsync("adminPurgeRejected", "PurgeHistory", null, severity: "Warning", notes: "عدم تطابق گذرواژه برای " + userName);
                    throw new UnauthorizedAccessException("گذرواژه مدیر اشتباه است. درج تراکنش در تاریخچه تأیید و اجرا نشد.");
                }
            }

            // 3) Execute the stored proc. Its results come back as a single-row SELECT.
            await using var execCmd = new MySqlCommand(@"
CALL audit_purge_execute(@adminId, @scope, @cutoffDate, @reason, @ipAddress, @userAgent);", conn);

            // adminUserId is passed again so the procedure makes its own decision, which it can
            // refuse with PURGE_ADMIN_REFUSED.
            execCmd.Parameters.AddWithValue("@adminId",  adminUserId);
            execCmd.Parameters.AddWithValue("@scope",    scopeCode);
            // The cutoff is sent as midnight of the chosen date, or NULL when no date is given,
            // whatever the scope.
            execCmd.Parameters.AddWithValue("@cutoffDate", (object?)beforeDate?.ToDateTime(TimeOnly.MinValue) ?? DBNull.Value);
            execCmd.Parameters.AddWithValue("@reason",   string.IsNullOrWhiteSpace(reason) ? DBNull.Value : reason.Trim());
            execCmd.Parameters.AddWithValue("@ipAddress", string.IsNullOrEmpty(ipAddress) ? DBNull.Value : ipAddress);
            // User agent is limited to 500 characters, as in BuildInsert.
            execCmd.Parameters.AddWithValue("@userAgent", string.IsNullOrEmpty(userAgent) ? DBNull.Value : userAgent.Length > 500 ? userAgent[..500] : userAgent);

            try
            {
                // The procedure reports its outcome as one result row; the columns below are read
                // by name from that row.
                await using var reader = await execCmd.ExecuteReaderAsync();
                // An empty result set is an error here, not a zero-row success.
                if (!await reader.ReadAsync()) throw new InvalidOperationException("پروسیجر بدون نتیجه بازگشت.");
                var purgeId    = Convert.ToInt32(reader["id"]);
                var movedAudit = Convert.ToInt32(reader["purged_audit_count"]);
                var movedBank  = Convert.ToInt32(reader["purged_bank_count"]);
                var resultMsg  = Convert.ToString(reader["result_message"]) ?? "";
                var ranAt      = Convert.ToDateTime(reader["ran_at"]);
                return new PurgeExecutionResult(purgeId, movedAudit, movedBank, resultMsg, ranAt,
                    $"تعداد رکوردهای منتقل‌شده: {movedAudit:N0}، شناسه رکورد پاکسازی: {purgeId}.");
            }
            catch (MySqlException ex) when (ex.Message.StartsWith("PURGE_", StringComparison.Ordinal))
            {
                // Only messages starting with PURGE_ reach this switch; other MySqlExceptions
                // propagate unchanged. Known codes become Unauthorized, InvalidOperation or
                // Argument exceptions, and any other PURGE_ code becomes InvalidOperationException
                // with the raw message appended.
                Exception error = ex.Message switch
                {
                    "PURGE_ADMIN_REFUSED"    => new UnauthorizedAccessException("فقط ادمین مدیر می‌تواند تاریخچه را پاک کند."),
                    "PURGE_NO_MATCH"         => new InvalidOperationException("هیچ سطری با این محدودهٔ انتخاب‌شده پیدا نشد."),
                    "PURGE_CONFIRM_MISMATCH" => new InvalidOperationException("عبارت تأیید نادرست است."),
                    "PURGE_BAD_SCOPE"        => new ArgumentException("محدوده نادرست است. لطفاً یکی از حالت‌های موجود را انتخاب کنید."),
                    _                        => new InvalidOperationException("خطای دیتابیس: " + ex.Message)
                };
                // Throwing a new exception drops the MySqlException; its message survives only in
                // the fallback branch.
                throw error;
            }
        }

        /// <summary>
        /// Produces the scope code sent to audit_purge_execute. Input is trimmed and lower-cased,
        /// so " Bank " becomes "bank".
        /// </summary>
        private static string NormalizeScope(string? scope, DateOnly? beforeDate)
        {
            var key = (scope ?? "").Trim().ToLowerInvariant();
            return key switch
            {
                "audit" or "bank" or "matched" or "voided" => key,
                "before" => beforeDate.HasValue ? key : throw new ArgumentException("بازهٔ تاریخی 'قدیمی‌تر از' نیاز به تعیین تاریخ دارد."),
                _ => "audit"
            };
        }

        // ==================== Purge ledger ====================

        /// <summary>
        /// Walk the purge ledger and check each signed entry: its stored
        /// signature must equal the recomputed one, and its previous-signature
        /// link must equal the signature of the entry before it (or 64 zeros
        /// for the first entry). A mismatch means a row was edited directly
        /// in the database. Entries written before signing are reported as legacy.
        /// </summary>
        public async Task<PurgeLedgerVerification> VerifyPurgeLedgerAsync()
        {
            // Each verification reads the whole audit_purges table in one query, ordered by id.
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // LAG supplies each row's predecessor signature by id, and ROW_NUMBER marks the first
            // row; recomputed_signature is read as a column of the table.
            await using var cmd = new MySqlCommand(@"
SELECT id, hash_version, ran_at, user_id,
       signature_sha256, previous_signature, recomputed_signature,
       LAG(signature_sha256) OVER (ORDER BY id) AS expected_previous,
       IF(ROW_NUMBER() OVER (ORDER BY id) = 1, 1, 0) AS is_genesis
FROM audit_purges
ORDER BY id ASC", conn);

            var rows = new List<PurgeLedgerCheck>();
            await using (var r = await cmd.ExecuteReaderAsync())
            {
                // Converts any non-NULL column to string, so a numeric or binary value is compared
                // in its string form.
                string? Str(int i) => !r.IsDBNull(i) ? Convert.ToString(r.GetValue(i)) : null;

                while (await r.ReadAsync())
                {
                    var id = r.GetInt32(0);
                    var version = Convert.ToInt32(r.GetValue(1));
                    var ranAt = r.GetDateTime(2);
                    var adminId = r.GetInt32(3);
                    var signature = Str(4);
                    var storedPrev = Str(5);
                    var recomputed = Str(6);
                    var expectedPrev = Str(7);
                    // isGenesis reflects position in id order only; it does not depend on
                    // hash_version.
                    var isGenesis = Convert.ToInt32(r.GetValue(8)) == 1;

                    // Rows below version 2 get the legacy status and skip both checks. A later
                    // signed row still compares against the legacy row's signature through LAG.
                    if (version < 2)
                    {
                        rows.Add(new PurgeLedgerCheck(id, ranAt, adminId, "پیشینهٔ قدیمی (بدون امضا)", "برای این رکورد امضای زنجیره‌ای ثبت نشده است.", isGenesis));
                        continue;
                    }

                    var issues = new List<string>();

                    // The comparison ignores case, so upper- and lower-case hex digests match. A
                    // missing stored signature always fails.
                    if (signature is null || !string.Equals(signature, recomputed, StringComparison.OrdinalIgnoreCase))
                    {
                        issues.Add("امضای ذخیره‌شده با امضای محاسبه‌شده مطابقت ندارد");
                    }
                    // Only the first row has no predecessor; it must hold 64 zero characters as
                    // its previous signature.
                    var expected = expectedPrev ?? new string('0', 64);
                    if (!string.Equals(storedPrev, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        issues.Add("پیوند زنجیره با رکورد قبلی گسسته است");
                    }

                    // Each row gets one of two status strings, for zero issues or for one or more.
                    // Its detail text joins the issues with a dash.
                    rows.Add(new PurgeLedgerCheck(id, ranAt, adminId,
                        issues.Count == 0 ? "دستخوانی ایمن" : "کدورتشکست خورده",
                        issues.Count == 0 ? "امضا و زنجیره معتبر است." : string.Join(" — ", issues),
                        isGenesis));
                }
            }

            var tampered = rows.Count(x => x.Status == "کدورتشکست خورده");
            // The chain counts as intact only when no row failed; legacy rows do not count against
            // it. The three counts come from matching status strings.
            return new PurgeLedgerVerification(tampered == 0, rows.Count, rows.Count(x => x.Status == "دستخوانی ایمن"), rows.Count(x => x.Status == "پیشینهٔ قدیمی (بدون امضا)"), tampered, rows);
        }

        /// <summary>Paginated read of the admin ledger for the UI table. No mutation.</summary>
        public async Task<PurgeLedgerPage> GetPurgeLedgerAsync(int page = 1, int pageSize = 50)
        {
            // Same clamping as GetLogsAsync: page at least 1 and pageSize 10–100.
            page = Math.Max(1, page);
            pageSize = Math.Clamp(pageSize, 10, 100);
            var skip = (page - 1) * pageSize;

            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var countCmd = new MySqlCommand("SELECT COUNT(*) FROM audit_purges", conn);
            // The total covers the whole ledger, since this view has no filters.
            var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

            await using var cmd = new MySqlCommand(@"
SELECT id, ran_at, user_id, user_name, ip_address, purged_audit_count, scope, cutoff_date, result_at,
       purged_bank_count, signature_sha256, previous_signature, reason
FROM audit_purges
ORDER BY ran_at DESC, id DESC
LIMIT @offset, @size", conn);
            cmd.Parameters.AddWithValue("@offset", skip);
            cmd.Parameters.AddWithValue("@size", pageSize);

            var list = new List<PurgeLedgerRow>();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // user_name, scope, the two signatures and the counts are read without NULL
                // checks, so a NULL in any of them throws during mapping.
                list.Add(new PurgeLedgerRow(
                    rdr.GetInt32(rdr.GetOrdinal("id")),
                    rdr.GetDateTime(rdr.GetOrdinal("ran_at")),
                    rdr.GetInt32(rdr.GetOrdinal("user_id")),
                    rdr.GetString(rdr.GetOrdinal("user_name")),
                    rdr["ip_address"] is DBNull ? null : rdr.GetString(rdr.GetOrdinal("ip_address")),
                    rdr.GetInt32(rdr.GetOrdinal("purged_audit_count")),
                    rdr.GetString(rdr.GetOrdinal("scope")),
                    rdr["cutoff_date"] is DBNull ? null : rdr.GetDateTime(rdr.GetOrdinal("cutoff_date")),
                    rdr["result_at"] is DBNull ? null : rdr.GetDateTime(rdr.GetOrdinal("result_at")),
                    rdr.GetInt32(rdr.GetOrdinal("purged_bank_count")),
                    rdr.GetString(rdr.GetOrdinal("signature_sha256")),
                    rdr.GetString(rdr.GetOrdinal("previous_signature")),
                    rdr["reason"] is DBNull ? null : rdr.GetString(rdr.GetOrdinal("reason"))));
            }
            return new PurgeLedgerPage(total, page, pageSize, list);
        }

        // ==================== Helpers ====================

        /// <summary>Replace any JSON that even LOOKS like it carries a password with a marker before we persist it.</summary>
        private static string? SanitizeJson(string? json)
        {
            // Null and empty payloads pass through unchanged and later become SQL NULL.
            if (string.IsNullOrEmpty(json)) return json;
            // The audit service never receives a User entity directly — DTOs only.
            // We still belt-and-suspender in case someone passes raw model objects.
            if (json.Contains("PasswordHash",       StringComparison.OrdinalIgnoreCase) ||
                json.Contains("password_hash",      StringComparison.OrdinalIgnoreCase) ||
                json.Contains("password",           StringComparison.OrdinalIgnoreCase))
            {
                // The whole payload is replaced, not just the matching field. The "password" check
                // alone already covers both hash spellings, and a match inside a value also
                // triggers it.
                return "{\"sanitized\":true}";
            }
            return json;
        }

        internal static T? Col<T>(DbDataReader r, string col, Func<string, T> getter) where T : struct
            => r[col] is DBNull ? null : getter(col);
        /// <summary>
        /// Returns null for DBNull, otherwise casts directly; a non-string column throws
        /// InvalidCastException.
        /// </summary>
        internal static string? Col(DbDataReader r, string col)
            => r[col] is DBNull ? null : (string)r[col];
    }
}
