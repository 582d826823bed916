/*
 * Keeps a MySQL registry of kiosk agents, logical printers and printer assignments, and picks the
 * printer a document should go to. Agents identify themselves with a secret key that is stored
 * only as a SHA-256 hex hash. HelloAsync upserts the agent row and the printers it reports, and
 * ClientIdFromKeyAsync maps a key to an active client ID through a one-minute in-process cache,
 * which UpdateClientAsync and DeleteClientAsync clear. ResolveAsync loads every candidate
 * assignment in one query, walks six fixed steps in order, and falls back to the client's reported
 * default printer. Instance methods open their own connection whenever they query, and the private
 * helpers reuse a connection that is already open.
 */
namespace TeldaLio.Web.Services;

using System.Text.Json;
using TeldaLio.Web.Data;
using MySqlConnector;

/// <summary>
/// کاتالوگ کلاینت‌ها/کیوسک‌ها، پرینترهای منطقی و تخصیص‌ها؛
/// و انتخاب پرینتر مؤثر برای هر سند.
/// </summary>
public sealed class PrinterRegistryService
{
    /// <summary>
    /// Connection factory; each database call creates and opens a fresh connection from it and
    /// disposes it before returning.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Column order matches the ordinals MapClient reads: 0 ClientID, 6 IsActive, 7 FirstSeenAt, 8
    /// LastSeenAt, 9 PrintersJson. Reordering the columns would shift every field.
    /// </summary>
    private const string ClientCols = "ClientID, DisplayName, MachineName, WindowsUser, AgentVersion, DefaultPrinter, IsActive, FirstSeenAt, LastSeenAt, PrintersJson";
    /// <summary>
    /// Column order matches MapPrinter's offsets. PrinterColsAliased splits this list on its
    /// separator and prefixes each column with a table alias for ResolveAsync's joined query.
    /// </summary>
    private const string PrinterCols = "PrinterID, ClientKey, DisplayName, SystemName, PrinterType, ColorMode, PaperSizes, IsActive, Notes";
    public PrinterRegistryService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>هش SHA-256 کلید (متن خام کلید هرگز ذخیره نمی‌شود).</summary>
    public static string HashKey(string agentKey)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(agentKey))).ToLowerInvariant();

    /// <summary>قالب کلید کیوسک: a-z A-Z 0-9 - _ و ۳۲..۱۲۸ کاراکتر.</summary>
    public static bool IsWellFormedKey(string key)
        => key is { Length: >= 32 and <= 128 } && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    // ══════════════════════════════ کلاینت‌ها و کیوسک‌ها ══════════════════════════════

    /// <summary>
    /// Hello کیوسک: اولین تماس با یک کلید ناشناخته رکورد می‌سازد؛
    /// تماس‌های بعدی مشخصات و فهرست پرینترها را به‌روز می‌کنند.
    /// </summary>
    public async Task<PrintClientInfo> HelloAsync(string agentKey, AgentHello hello)
    {
        // The hash, not the raw key, is the value the upsert and the cache are keyed on.
        var hash = HashKey(agentKey);
        // Sanitises the agent's report: it drops printers with blank names, keeps at most 100,
        // trims names to 255 characters, and keeps up to 60 paper names of at most 60 characters
        // each.
        var printers = (hello.Printers ?? Array.Empty<AgentPrinterReport>())
            .Where(p => !string.IsNullOrWhiteSpace(p.Name)).Take(100)
            .Select(p => new AgentPrinterReport(Trim(p.Name, 255), p.IsDefault, p.Papers?.Take(60).Select(x => Trim(x, 60))!.ToList()!, p.Color))
            .ToList();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // When the insert hits a duplicate key, the existing row is updated instead. FirstSeenAt,
        // DisplayName and IsActive are not in the update list, so an admin's name and activation
        // survive repeated hellos.
        await using var cmd = new MySqlCommand(@"
INSERT INTO print_clients (AgentKeyHash, MachineName, WindowsUser, AgentVersion, PrintersJson, DefaultPrinter, FirstSeenAt, LastSeenAt)
VALUES (@hash, @mn, @wu, @ver, @pj, @dp, NOW(), NOW())
ON DUPLICATE KEY UPDATE MachineName=VALUES(MachineName), WindowsUser=VALUES(WindowsUser), AgentVersion=VALUES(AgentVersion),
PrintersJson=VALUES(PrintersJson), DefaultPrinter=VALUES(DefaultPrinter), LastSeenAt=NOW()", conn);
        cmd.Parameters.AddWithValue("@hash", hash);
        // Blank or whitespace-only values are stored as NULL, because Trim returns null for them.
        cmd.Parameters.AddWithValue("@mn", Trim(hello.MachineName, 120) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@wu", Trim(hello.WindowsUser, 120) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ver", Trim(hello.AgentVersion, 30) ?? (object)DBNull.Value);
        // PrintersJson is always a JSON array, and becomes "[]" when the agent reports no usable
        // printers.
        cmd.Parameters.AddWithValue("@pj", JsonSerializer.Serialize(printers));
        cmd.Parameters.AddWithValue("@dp", Trim(hello.DefaultPrinter, 255) ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync();

        // Without this, a cached entry for this hash could keep serving a stale client ID and
        // active flag for up to a minute.
        KeyCache.TryRemove(hash, out _); // کلید تازه هنوز در کش منفی نباشد
        // Rereads the row over the same connection to return its current state. A missing row
        // becomes an InvalidOperationException.
        return await FindClientAsync(conn, daa.hnb.CWm(), hash) ?? throw new InvalidOperationException(daa.hnb.CWN());
    }

    // کلاینتی که در این بازه تماس گرفته باشد، آنلاین شمرده می‌شود.
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(3);

    // هش کلید → (ClientID، فعال، زمان)؛ تا یک دقیقه معتبر. کلید ناشناخته کش نمی‌شود.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (int clientId, bool active, DateTime at)> KeyCache = new();

    /// <summary>
    /// Returns the client ID only for a well-formed key whose client is active. Malformed, unknown
    /// or inactive keys yield null.
    /// </summary>
    public async Task<int?> ClientIdFromKeyAsync(string? agentKey)
    {
        // A null key fails the property pattern in IsWellFormedKey, so it returns here before any
        // hashing.
        if (!IsWellFormedKey(agentKey!)) return null;
        var hash = PrinterRegistryService.HashKey(agentKey!);
        // A cached entry is used while it is younger than one minute: an entry 59 s old is served
        // from memory, one 60 s old is reloaded.
        if (KeyCache.TryGetValue(hash, out var cached) && DateTime.UtcNow - cached.at < TimeSpan.FromMinutes(1))
            return cached.active ? cached.clientId : null;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(daa.hnb.CWh(), conn);
        cmd.Parameters.AddWithValue("@hash", hash);
        await using var r = await cmd.ExecuteReaderAsync();
        // An unknown hash returns null without being cached, so a key registered by HelloAsync is
        // found on the very next call.
        if (!await r.ReadAsync()) return null;
        var cid = r.GetInt32(0);
        // The second column is the active flag, and only the value 1 counts as active. Inactive
        // results are cached too, so the caller gets null until the entry expires or the cache is
        // cleared.
        var act = r.GetInt32(0 + 1) == 1;
        KeyCache[hash] = (cid, act, DateTime.UtcNow);
        return act ? cid : null;
    }

    /// <summary>
    /// Returns null when no client row matches the ID.
    /// </summary>
    public async Task<PrintClientInfo?> GetClientAsync(int clientId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return await FindClientAsync(conn, daa.hnb.CWl(), clientId);
    }

    /// <summary>
    /// Maps every row with MapClient, so the query must return columns in ClientCols order.
    /// </summary>
    public async Task<IReadOnlyList<PrintClientInfo>> ListClientsAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(daa.hnb.CWO(), conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<PrintClientInfo>();
        while (await r.ReadAsync()) list.Add(MapClient(r));
        return list;
    }

    /// <summary>نام نمایشی و فعال/غیرفعال‌سازی کلاینت.</summary>
    public async Task UpdateClientAsync(int clientId, string? displayName, bool isActive)
    {
        // The display name is trimmed to 120 characters, and a blank name is stored as NULL.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(daa.hnb.Cwi(), conn);
        cmd.Parameters.AddWithValue("@dn", Trim(displayName, 120) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ia", isActive);
        cmd.Parameters.AddWithValue("@id", clientId);
        // Zero affected rows is reported as an unknown client.
        if (await cmd.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException(daa.hnb.Cwe());
        // The cache is keyed by hash rather than client ID, so it is cleared in full. This makes a
        // deactivation take effect on the next key lookup.
        KeyCache.Clear();
    }

    public async Task DeleteClientAsync(int clientId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        foreach (var sql in new[] { daa.hnb.CWI(), daa.hnb.CWi(), daa.hnb.CWJ(), daa.hnb.CWj() })
        {
            await using var cmd = new MySqlCommand(sql, conn, tx);
            cmd.Parameters.AddWithValue("@id", clientId);
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
        // Clears the cache so the deleted client's key stops resolving immediately.
        KeyCache.Clear();
    }

    // ══════════════════════════════ کاتالوگ پرینترهای منطقی ══════════════════════════════

    public async Task<IReadOnlyList<LogicalPrinter>> ListPrintersAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(daa.hnb.CWo(), conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<LogicalPrinter>();
        while (await r.ReadAsync()) list.Add(MapPrinter(r));
        return list;
    }

    /// <summary>
    /// Validates the request, then updates the printer when PrinterID is positive and inserts it
    /// otherwise, returning the printer's ID.
    /// </summary>
    public async Task<int> SavePrinterAsync(SavePrinterRequest req, int userId)
    {
        var name = Trim(req.DisplayName, 120);
        var sys = Trim(req.SystemName, 255);
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException(daa.hnb.Cwc());
        if (string.IsNullOrWhiteSpace(sys)) throw new ArgumentException(daa.hnb.CwD());
        // The printer type must appear in the catalog's list of printer types.
        if (!PrintDocumentCatalog.PrinterTypes.All.Contains(req.PrinterType)) throw new ArgumentException(daa.hnb.Cwd());
        // Only an exact match keeps the CwE colour mode; any other value, including null, is
        // stored as the other mode.
        var color = req.ColorMode == daa.hnb.CwE() ? daa.hnb.CwE() : daa.hnb.aGT();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // An owning client is checked only when ClientKey is positive. Values of zero or below
        // skip the check and are stored unchanged; ResolveAsync treats them as not owned by any
        // client.
        if (req.ClientKey > 0 && await FindClientAsync(conn, daa.hnb.CWl(), req.ClientKey) is null)
            throw new ArgumentException(daa.hnb.Cwe());

        // A shared binder, so the update and the insert send identical parameter values.
        void Bind(MySqlCommand c)
        {
            c.Parameters.AddWithValue("@cl", req.ClientKey);
            c.Parameters.AddWithValue("@dn", name);
            c.Parameters.AddWithValue("@sn", sys);
            c.Parameters.AddWithValue("@t", req.PrinterType);
            c.Parameters.AddWithValue("@cm", color);
            c.Parameters.AddWithValue("@pj", Trim(req.PaperSizes, 300) ?? (object)DBNull.Value);
            c.Parameters.AddWithValue("@ia", req.IsActive);
            c.Parameters.AddWithValue("@no", Trim(req.Notes, 300) ?? (object)DBNull.Value);
        }

        try
        {
            // A positive PrinterID means an update; zero affected rows is reported as an unknown
            // printer.
            if (req.PrinterID > 0)
            {
                await using var cmd = new MySqlCommand(daa.hnb.CwF(), conn);
                Bind(cmd);
                cmd.Parameters.AddWithValue("@id", req.PrinterID);
                if (await cmd.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException(daa.hnb.CWk());
                return req.PrinterID;
            }
            await using var insert = new MySqlCommand(daa.hnb.Cwf(), conn);
            Bind(insert);
            insert.Parameters.AddWithValue("@u", userId);
            await insert.ExecuteNonQueryAsync();
            // LastInsertedId is a long and is narrowed to int here.
            return (int)insert.LastInsertedId;
        }
        catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
        {
            // A duplicate-key violation from either statement is turned into an ArgumentException
            // for the caller.
            throw new ArgumentException(daa.hnb.CwG());
        }
    }

    /// <summary>
    /// Throws when no printer row was deleted.
    /// </summary>
    public async Task DeletePrinterAsync(int printerId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(daa.hnb.CWK(), conn);
        cmd.Parameters.AddWithValue("@id", printerId);
        if (await cmd.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException(daa.hnb.CWk());
    }

    // ══════════════════════════════ تخصیص‌ها ══════════════════════════════

    /// <summary>The normalized global and client scope types, as NormalizeScope returns them.</summary>
    public static string ScopeGlobal => daa.hnb.aGN();
    /// <summary>
    /// These hold the same values NormalizeScope returns for its first two recognised inputs. Its
    /// third normalised value has no public property.
    /// </summary>
    public static string ScopeClient => daa.hnb.aGn();

    /// <summary>نوع دامنه ورودی را به شکل استاندارد برمی‌گرداند؛ ناشناخته ⇒ null.</summary>
    public static string? NormalizeScope(string? scope)
    {
        // Lowercases with the invariant culture, so matching ignores case. Null stays null and
        // falls through to return null.
        var s = scope?.ToLowerInvariant();
        if (s == daa.hnb.aGl()) return daa.hnb.aGN();
        if (s == daa.hnb.aGM()) return daa.hnb.aGn();
        if (s == daa.hnb.aGm()) return daa.hnb.aGO();
        return null;
    }

    /// <summary>
    /// The six columns are read by position into PrinterAssignment.
    /// </summary>
    public async Task<IReadOnlyList<PrinterAssignment>> ListAssignmentsAsync(string scopeType, int scopeId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(daa.hnb.CWn(), conn);
        cmd.Parameters.AddWithValue("@t", scopeType);
        cmd.Parameters.AddWithValue("@sn", scopeId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<PrinterAssignment>();
        while (await r.ReadAsync())
            list.Add(new PrinterAssignment(
                r.GetString(0),
                r.GetInt32(0 + 1),
                r.GetString(0 + 2),
                r.GetInt32(0 + 3),
                r.GetString(0 + 4),
                r.GetString(0 + 5)));
        return list;
    }

    /// <summary>
    /// Validates the target key, checks that the printer exists and who owns it, then writes the
    /// assignment.
    /// </summary>
    public async Task SetAssignmentAsync(string scopeType, int scopeId, string targetKey, int printerId, int userId)
    {
        if (!IsValidTarget(targetKey)) throw new ArgumentException(daa.hnb.Cwg());
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // پرینترِ متعلق به کلاینت دیگر را نمی‌توان به این کلاینت تخصیص داد.
        await using (var chk = new MySqlCommand(daa.hnb.CwH(), conn))
        {
            chk.Parameters.AddWithValue("@pj", printerId);
            // An empty scalar result means the printer does not exist, which is reported as an
            // ArgumentException.
            var cl = Convert.ToInt32(await chk.ExecuteScalarAsync() ?? throw new ArgumentException(daa.hnb.CWk()));
            // The ownership rule applies only to client scope. A printer owned by client 7 cannot
            // be assigned in client scope 9, while an unowned printer (owner 0) is allowed
            // anywhere.
            if (scopeType == daa.hnb.aGn() && cl > 0 && cl != scopeId) throw new ArgumentException(daa.hnb.Cwh());
        }

        await using var cmd = new MySqlCommand(daa.hnb.CwI(), conn);
        cmd.Parameters.AddWithValue("@t", scopeType);
        cmd.Parameters.AddWithValue("@sn", scopeId);
        cmd.Parameters.AddWithValue("@k", targetKey);
        cmd.Parameters.AddWithValue("@pj", printerId);
        cmd.Parameters.AddWithValue("@u", userId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Matching nothing is not an error; the method returns without checking affected rows.
    /// </summary>
    public async Task ClearAssignmentAsync(string scopeType, int scopeId, string targetKey)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(daa.hnb.CWH(), conn);
        cmd.Parameters.AddWithValue("@t", scopeType);
        cmd.Parameters.AddWithValue("@sn", scopeId);
        cmd.Parameters.AddWithValue("@k", targetKey);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A target of "@" plus a type must name a catalog type. Any other target must be 1 to 60 ASCII
    /// letters, digits or dots, so "invoice.sale" passes and "invoice-sale" fails.
    /// </summary>
    private static bool IsValidTarget(string key)
        => key.StartsWith('@')
            ? PrintDocumentCatalog.PrinterTypes.All.Contains(key[1..])
            : key.Length is > 0 and <= 60 && key.All(c => char.IsAsciiLetterOrDigit(c) || c == '.');

    // ══════════════════════════════ اجرای تصمیم ══════════════════════════════

    /// <summary>
    /// پرینترِ مؤثرِ یک سند برای یک کلاینت/کیوسک.
    /// شش گام به ترتیب؛ در هر گام اولین تخصیص با پرینتر فعال و مجاز برنده است.
    /// پرینتر غیرفعال یا متعلق به کلاینت دیگر ⇒ کلید بعدی همان گام بررسی می‌شود.
    /// گام کلاینت بدون کلاینت شناخته‌شده نادیده گرفته می‌شود.
    /// بدون تخصیص ⇒ پرینتر پیش‌فرض کلاینت، وگرنه هیچ.
    /// </summary>
    public async Task<ResolvedPrinter> ResolveAsync(string docKey, IReadOnlyList<string> docChain, string printerType, int userId, int? clientId)
    {
        // Deduplicates the keys while keeping first-seen order. For example, the chain [a.b, a]
        // with type "label" gives a.b, a, @label, bound as @t0, @t1, @t2.
        var keys = docChain.Append("@" + printerType).Distinct().ToList();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var assigns = new List<(string Scope, int Id, string Target, LogicalPrinter Printer)>();
        // Only generated placeholder names are spliced into the SQL text; every key value is bound
        // as a parameter.
        await using (var cmd = new MySqlCommand(daa.hnb.CWp() + PrinterColsAliased(daa.hnb.Va()) + daa.hnb.CWQ() + string.Join(daa.hnb.EB(), keys.Select((_, i) => "@t" + i)) + daa.hnb.fb(), conn))
        {
            cmd.Parameters.AddWithValue("@u", userId);
            // Binds -1 when no client ID is given.
            cmd.Parameters.AddWithValue("@cl", clientId.GetValueOrDefault(-1));
            for (var i = 0; i < keys.Count; i++) cmd.Parameters.AddWithValue("@t" + i, keys[i]);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                assigns.Add((r.GetString(0), r.GetInt32(0 + 1), r.GetString(0 + 2), MapPrinter(r, 3)));
        }

        // کلاینت درخواست‌دهنده و پرینترهای گزارش‌شده‌اش.
        PrintClientInfo? client = null;
        // A null or non-positive clientId leaves client null. Client-scope steps are then skipped
        // and queued stays null.
        if (clientId is > 0)
            client = await FindClientAsync(conn, daa.hnb.CWl(), clientId.Value);
        // These are the printer names the agent last reported, used to check whether the chosen
        // SystemName is installed on that machine.
        var clientPrinterNames = client?.Printers.Select(p => p.Name).ToList() ?? new List<string>();

        var trace = new List<ResolveStep>();
        // هر گام: (دامنه، کلیدهای هدف، برچسب کاتالوگ، پله).
        var ws = new (string Scope, string[] Keys, string Cat, string Tier)[]
        {
            (daa.hnb.aGO(), docChain.ToArray(), daa.hnb.CWq(), daa.hnb.CWR()),
            (daa.hnb.aGn(), docChain.ToArray(), daa.hnb.CWr(), daa.hnb.CWS()),
            (daa.hnb.aGO(), ["@" + printerType], daa.hnb.CWs(), daa.hnb.CWT()),
            (daa.hnb.aGn(), ["@" + printerType], daa.hnb.CWt(), daa.hnb.CWU()),
            (daa.hnb.aGN(), docChain.ToArray(), daa.hnb.CWu(), daa.hnb.CWV()),
            (daa.hnb.aGN(), ["@" + printerType], daa.hnb.CWv(), daa.hnb.CWW()),
        };
        // Steps run in order: the third normalised scope by document chain, client by chain, the
        // third scope by type, client by type, then global by chain and global by type. The first
        // acceptable printer in this order wins.
        foreach (var step in ws)
        {
            // A client-scope step without a known client is recorded in the trace as skipped, and
            // resolution moves to the next step.
            if (step.Scope == daa.hnb.aGn() && client is null) { trace.Add(new ResolveStep(step.Cat, step.Tier, null, daa.hnb.CWw())); continue; }
            foreach (var target in step.Keys)
            {
                // Targets are tried in chain order. For each one, the first loaded assignment with
                // the same scope and a case-insensitively equal target is taken.
                var a = assigns.FirstOrDefault(x => x.Scope == step.Scope && string.Equals(x.Target, target, StringComparison.OrdinalIgnoreCase));
                // When nothing matches, the default tuple has a null Printer, so the next target
                // is tried.
                if (a.Printer is null) continue;
                if (!a.Printer.IsActive) { trace.Add(new ResolveStep(step.Cat, step.Tier, a.Printer.DisplayName, daa.hnb.CWX())); continue; }
                // When clientId is null, any owned printer is skipped, since for example ClientKey
                // 5 != null is true.
                if (a.Printer.ClientKey > 0 && a.Printer.ClientKey != clientId) { trace.Add(new ResolveStep(step.Cat, step.Tier, a.Printer.DisplayName, daa.hnb.CWx())); continue; }
                // True if the client reported a printer with this system name (ignoring case),
                // false if it did not, null without a client. A false result still returns the
                // printer, only with a different trace note.
                bool? queued = client is not null ? clientPrinterNames.Contains(a.Printer.SystemName, StringComparer.OrdinalIgnoreCase) : null;
                trace.Add(new ResolveStep(step.Cat, step.Tier, a.Printer.DisplayName, queued == false ? daa.hnb.CWy() : daa.hnb.CWY()));
                // The method label appends one suffix when the match was the exact docKey or a
                // type key, and another when it came from another chain entry.
                var method = step.Tier + (Same(target, docKey) || target.StartsWith('@') ? daa.hnb.cr() : daa.hnb.CWZ());
                return new ResolvedPrinter(a.Printer.PrinterID, a.Printer.DisplayName, a.Printer.SystemName, a.Printer.PrinterType, step.Cat, method, queued, clientPrinterNames, clientId, trace);
            }
            trace.Add(new ResolveStep(step.Cat, step.Tier, null, daa.hnb.CWz()));
        }

        // بدون تخصیص: پرینتر پیش‌فرض کلاینت
        var def = client?.DefaultPrinter;
        // Falls back to the default printer the agent reported. There is no PrinterID, and both
        // the display and system names are that default.
        if (!string.IsNullOrEmpty(def))
        {
            trace.Add(new ResolveStep(daa.hnb.CwA(), daa.hnb.Cwa(), def, daa.hnb.CWY()));
            return new ResolvedPrinter(null, def, def, printerType, daa.hnb.CwA(), daa.hnb.Cwa(), true, clientPrinterNames, clientId, trace);
        }
        // Nothing matched and there is no default printer. The trace note differs depending on
        // whether a client was known.
        trace.Add(new ResolveStep(daa.hnb.acY(), daa.hnb.CwB(), null, client is null ? daa.hnb.CwC() : daa.hnb.Cwb()));
        return new ResolvedPrinter(null, null, null, printerType, daa.hnb.acY(), daa.hnb.CwB(), null, clientPrinterNames, clientId, trace);
    }

    // ══════════════════════════════ کمک‌ها ══════════════════════════════

    private static string PrinterColsAliased(string a) => string.Join(daa.hnb.aGo(), PrinterCols.Split(daa.hnb.aGo()).Select(c => a + daa.hnb.iF() + c));

    private static async Task<PrintClientInfo?> FindClientAsync(MySqlConnection conn, string where, object value)
    {
        await using var cmd = new MySqlCommand(daa.hnb.CWL() + @where, conn);
        cmd.Parameters.AddWithValue("@v", value);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapClient(r) : null;
    }

    private static PrintClientInfo MapClient(MySqlDataReader r)
    {
        // LastSeenAt may be NULL, and then the client is never shown as online.
        var last = r.IsDBNull(8) ? (DateTime?)null : r.GetDateTime(8);
        IReadOnlyList<AgentPrinterReport> printers = Array.Empty<AgentPrinterReport>();
        if (!r.IsDBNull(9))
        {
            // Malformed JSON, or a JSON null, yields an empty printer list instead of failing the
            // whole read.
            try { printers = JsonSerializer.Deserialize<List<AgentPrinterReport>>(r.GetString(9)) ?? new(); }
            catch (JsonException) { printers = Array.Empty<AgentPrinterReport>(); }
        }
        // A client is online when LastSeenAt is within three minutes of the local DateTime.Now:
        // seen 2 minutes ago is online, 3 minutes ago is not.
        return new PrintClientInfo(r.GetInt32(0), Str(r, 1), Str(r, 2), Str(r, 3), Str(r, 4), Str(r, 5),
            r.GetInt32(6) == 1, r.GetDateTime(7), last,
            last.HasValue && DateTime.Now - last.Value < OnlineWindow, printers);
    }

    private static string? Str(MySqlDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// The offset lets the printer columns be read after other columns. Relative to it: 0 ID, 1
    /// ClientKey, 6 PaperSizes (nullable), 7 IsActive (1 means active), 8 Notes (nullable).
    /// </summary>
    private static LogicalPrinter MapPrinter(MySqlDataReader r, int o = 0)
        => new(r.GetInt32(o), r.GetInt32(o + 1), r.GetString(o + 2), r.GetString(o + 3), r.GetString(o + 4), r.GetString(o + 5),
            r.IsDBNull(o + 6) ? null : r.GetString(o + 6), r.GetInt32(o + 7) == 1, r.IsDBNull(o + 8) ? null : r.GetString(o + 8));

    /// <summary>
    /// Null or whitespace-only input becomes null. Otherwise the value is trimmed and then cut to
    /// max characters, so "  abcd " with max 3 gives "abc".
    /// </summary>
    private static string? Trim(string? v, int max)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim();
        return v.Length <= max ? v : v[..max];
    }

    /// <summary>
    /// Ordinal, case-insensitive comparison; two nulls count as equal.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
