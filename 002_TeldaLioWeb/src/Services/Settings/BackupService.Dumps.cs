/*
 * Creates database dump files with an external dump tool, then lists, serves, deletes and prunes
 * them in a configured folder. A dump runs under a process-wide semaphore, in this order: name the
 * file from a timestamp and a cleaned label, check the tool version against the server, build the
 * command line, run the tool, confirm that a known user name appears in the users table of the
 * dump, strip DEFINER clauses, then purge old files. Retention counts are read from a key/value
 * table and fall back to configured defaults. A separate static timestamp limits session backups
 * to one per window.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// Both gates are static, so the session throttle and the one-dump-at-a-time rule apply across
/// every instance in the process.
/// </summary>
public sealed class BackupService
{
    private readonly IConfiguration _config;
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<BackupService> _logger;
    /// <summary>
    /// Only the retention queries use this factory; the other queries open their own connections
    /// from the DefaultConnection string.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Path of the temporary options file that holds the password. BuildDumpArgsAsync sets it, and
    /// CreateBackupCoreAsync deletes it once the tool exits. It stays null when the password is
    /// empty.
    /// </summary>
    private string? _dumpOptionsFile;

    private static readonly object SessionGate = new();
    /// <summary>
    /// Starts at MinValue, so the first TryBeginSessionBackup call in a process always succeeds.
    /// </summary>
    private static DateTime _lastSessionBackupUtc = DateTime.MinValue;
    public static readonly TimeSpan SessionBackupWindow = TimeSpan.FromMinutes(10);

    public BackupService(
        IConfiguration config,
        IWebHostEnvironment env,
        ILogger<BackupService> logger,
        MelroliaConnectionFactory db)
    {
        _config = config;
        _env = env;
        _logger = logger;
        _db = db;
    }

    /// <summary>
    /// Binds the section again on every access, so each use sees the current configuration; a
    /// missing section yields a default BackupOptions.
    /// </summary>
    private BackupOptions Options =>
        _config.GetSection(BackupOptions.SectionName).Get<BackupOptions>() ?? new BackupOptions();

    /// <summary>
    /// Has a single permit, so concurrent CreateBackupAsync callers queue and run one after another
    /// instead of failing.
    /// </summary>
    private static readonly SemaphoreSlim DumpGate = new(1, 1);

    public const string KindDaily   = "daily";
    public const string KindSession = "session";
    public const string KindManual  = "manual";
    public const string KindSafety  = "safety";

    /// <summary>
    /// These key strings are also written literally in the GetRetentionAsync query, so a rename
    /// must change both places.
    /// </summary>
    public const string KeyDaily   = "Backup.Keep.Daily";
    public const string KeySession = "Backup.Keep.Session";
    public const string KeyManual  = "Backup.Keep.Manual";
    public const string KeySafety  = "Backup.Keep.Safety";

    /// <summary>Where the daily schedule is configured: <c>Backup:AutoDailyAt</c> (HH:mm), 02:00 by default.</summary>
    public const string BackupConfigSection = BackupOptions.SectionName;
    public const string KeyAutoDailyAt = "AutoDailyAt";
    public const string DefaultAutoDailyAt = "02:00";

    /// <summary>
    /// Matches prefixes case-insensitively after trimming, and the order of checks decides the
    /// result: "Session-login" becomes "session-login" and is classed as session, not safety. Null
    /// or empty input falls through to manual.
    /// </summary>
    public static string ClassifyLabel(string? rawLabel)
    {
        var l = (rawLabel ?? string.Empty).Trim().ToLowerInvariant();
        // Labels starting with "before-restore" or "restore" are counted in the daily group with
        // the automatic daily backups, so they share the daily retention count.
        if (l.StartsWith("before-restore") || l.StartsWith("restore") || l.StartsWith(KindDaily))
            return KindDaily;
        if (l.StartsWith(KindSession)) return KindSession;
        if (l.StartsWith("login") || l.StartsWith("open") || l.StartsWith("close") ||
            l.StartsWith("trust")  || l.StartsWith("logout") || l.StartsWith("shutdown"))
            return KindSafety;
        return KindManual;
    }

    private static string RawLabel(string fileName)
    {
        // This takes the text after the last underscore and before ".sql" or ".sql.gz".
        // "TeldaLio_x_login.sql" gives "login". A collision suffix also counts: "..._session_2.sql"
        // gives "2", which ClassifyLabel treats as manual.
        var m = System.Text.RegularExpressions.Regex.Match(fileName, @"_([^_]+?)\.sql(\.gz)?$");
        return m.Success ? m.Groups[1].Value : string.Empty;
    }

    /// <summary>
    /// A MaxBackupsToKeep of 0 or less gives 30 daily files. Manual is 0, and PurgeOldBackupsAsync
    /// treats 0 as "keep all".
    /// </summary>
    public BackupRetention DefaultRetention() => new(
        Daily:   Options.MaxBackupsToKeep > 0 ? Options.MaxBackupsToKeep : 30,
        Session: 10,
        Manual:  0,
        Safety:  10);

    /// <summary>
    /// Each key is resolved on its own. A row that is NULL, non-numeric or negative is ignored and
    /// that key keeps its default. Any database error is logged, and all four defaults are
    /// returned.
    /// </summary>
    public async Task<BackupRetention> GetRetentionAsync()
    {
        var def = DefaultRetention();
        var vals = new Dictionary<string, int>();
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(@"SELECt `q8` AS k, `Value` AS v FROM `u6` WHERE `q8` IN ('Backup.Keep.Daily','Backup.Keep.Session','Backup.Keep.Manual','Backup.Keep.Safety')", conn);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                if (int.TryParse(r.IsDBNull(1) ? string.Empty : r.GetString(1), out var n) && n >= 0)
                    vals[r.GetString(0)] = n;
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "نگه‌داری نسخه کنترل نشد؛ مقدار پیش‌فرض به کار می‌رود."); }

        // Returns the stored value when the key was read, otherwise the default passed in.
        int V(string k, int def) => vals.TryGetValue(k, out var v) ? v : def;
        return new BackupRetention(
            Daily:   V(KeyDaily,   def.Daily),
            Session: V(KeySession, def.Session),
            Manual:  V(KeyManual,  def.Manual),
            Safety:  V(KeySafety,  def.Safety));
    }

    /// <summary>
    /// Every value is range-checked before any write, so one out-of-range number writes nothing.
    /// The four keys are then upserted one statement at a time on a single connection.
    /// </summary>
    public async Task SaveRetentionAsync(BackupRetention r)
    {
        foreach (var v in new[] { r.Daily, r.Session, r.Manual, r.Safety })
            if (v < 0 || v > 1000) throw new InvalidOperationException("عدد باید بین ۰ تا ۱۰۰۰ باشد.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var items = new[]
        {
            (KeyDaily,   r.Daily),
            (KeySession, r.Session),
            (KeyManual,  r.Manual),
            (KeySafety,  r.Safety)
        };
        foreach (var (key, val) in items)
        {
            await using var cmd = new MySqlCommand(@"INSERT INTO `u6` (`q8`, `Value`) VALUES (@k, @v) ON DUPLICATE KEY UPDATE `Value` = VALUES(`Value`)", conn);
            cmd.Parameters.AddWithValue("@k", key);
            cmd.Parameters.AddWithValue("@v", val.ToString());
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// A relative folder resolves under the content root; a rooted one is used as given.
    /// </summary>
    private string BackupDir =>
        Path.IsPathRooted(Options.BackupFolder)
            ? Options.BackupFolder
            : Path.Combine(_env.ContentRootPath, Options.BackupFolder);

    /// <summary>
    /// The check and the update happen together under the lock, so only one caller wins a slot. The
    /// slot is taken when it is granted, not when a backup finishes. Example: a slot granted at
    /// 12:00:00 makes a call at 12:09:59 return false and a call at 12:10:00 return true.
    /// </summary>
    public bool TryBeginSessionBackup()
    {
        lock (SessionGate)
        {
            var now = DateTime.UtcNow;
            if (now - _lastSessionBackupUtc < SessionBackupWindow) return false;
            _lastSessionBackupUtc = now;
            return true;
        }
    }

    /// <summary>
    /// Returns only the file name, not the full path. The semaphore is released in finally even
    /// when the dump throws.
    /// </summary>
    public async Task<string> CreateBackupAsync(string label = "manual")
    {
        await DumpGate.WaitAsync();
        try { return await CreateBackupCoreAsync(label); }
        finally { DumpGate.Release(); }
    }

    private async Task<string> CreateBackupCoreAsync(string label)
    {
        Directory.CreateDirectory(BackupDir);

        var cs = ParseConnectionString();
        // Any character that is not a word character, an Arabic-block letter or a hyphen becomes
        // an underscore: "my backup!" becomes "my_backup_". Underscores left in a label change
        // what RawLabel reads back: "my_backup" is classified from "backup".
        var cleanLabel = Regex.Replace(label, @"[^\w\u0600-\u06FF-]", "_");
        if (cleanLabel.Length > 40) cleanLabel = cleanLabel[..40];
        // Replacement keeps the length, so this only applies to an empty label.
        if (cleanLabel.Length == 0) cleanLabel = "manual";

        // Local time to the second, so two dumps within one second with the same label need the
        // suffix loop below.
        var stamp   = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var file    = Path.Combine(BackupDir, $"TeldaLio_{stamp}_{cleanLabel}.sql");
        var i = 2;
        while (File.Exists(file))
        {
            file = Path.Combine(BackupDir, $"TeldaLio_{stamp}_{cleanLabel}_{i}.sql");
            i++;
        }

        // مطمئن شو ابزار با نسخه‌ی سرور همخوان است؛ وگرنه همان پیام واقعی
        await EnsureToolMatchesServerAsync(Options.MysqldumpPath, "تهیهٔ نسخه");

        // Besides returning the arguments, this call can set _dumpOptionsFile, which the finally
        // block below cleans up.
        var args = await BuildDumpArgsAsync(cs, file);

        _logger.LogInformation("Creating backup: {File}", file);

        bool success; string stderr;
        try { (success, stderr) = await RunProcessAsync(Options.MysqldumpPath, args); }
        finally
        {
            if (_dumpOptionsFile != null) { try { File.Delete(_dumpOptionsFile); } catch { } _dumpOptionsFile = null; }
        }
        if (!success)
            throw new InvalidOperationException("خطا در اجرای mysqldump: " + stderr);

        // On failure this deletes the file and throws, so the DEFINER stripping and the purge
        // never run for that dump.
        await EnsureDumpIsReadableAsync(file);

        await StripDefinersAsync(file);

        _logger.LogInformation("Backup created: {File} ({Size:N0} bytes)", file, new FileInfo(file).Length);

        // Runs after every successful dump, and the new file counts toward its own group's limit.
        await PurgeOldBackupsAsync();

        return Path.GetFileName(file);
    }

    /// <summary>
    /// Lists only *.sql files, newest first by creation time. The display label comes from
    /// ExtractLabel and the kind from RawLabel and ClassifyLabel.
    /// </summary>
    public IReadOnlyList<BackupFileInfo> GetBackups()
    {
        if (!Directory.Exists(BackupDir)) return Array.Empty<BackupFileInfo>();

        return Directory.GetFiles(BackupDir, "*.sql")
            .Select(f =>
            {
                var fi = new FileInfo(f);
                var label = ExtractLabel(fi.Name);
                return new BackupFileInfo(fi.Name, label, fi.Length, fi.CreationTime, ClassifyLabel(RawLabel(fi.Name)));
            })
            .OrderByDescending(x => x.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    public (Stream Stream, string ContentType, string FileName) OpenBackup(string fileName)
    {
        ValidateFileName(fileName);
        var fullPath = Path.Combine(BackupDir, fileName);
        if (!File.Exists(fullPath)) throw new InvalidOperationException("فایل نسخه پیدا نشد.");
        return (File.OpenRead(fullPath), "application/octet-stream", fileName);
    }

    /// <summary>
    /// A name that passes validation but has no file behind it is ignored without error.
    /// </summary>
    public void DeleteBackup(string fileName)
    {
        ValidateFileName(fileName);
        var fullPath = Path.Combine(BackupDir, fileName);
        if (File.Exists(fullPath)) File.Delete(fullPath);
    }

    /// <summary>
    /// Files are grouped by the kind their names classify to. A keep of 0 leaves a group untouched.
    /// Otherwise the newest "keep" files stay, ordered by creation time and then by name: with keep
    /// 3 and five files, the two oldest are deleted. A failed delete is logged and the purge goes
    /// on.
    /// </summary>
    public async Task PurgeOldBackupsAsync()
    {
        if (!Directory.Exists(BackupDir)) return;

        var ret = await GetRetentionAsync();
        var files = Directory.GetFiles(BackupDir, "*.sql")
            .Select(f => new FileInfo(f))
            .GroupBy(f => ClassifyLabel(RawLabel(f.Name)))
            .ToList();

        foreach (var g in files)
        {
            int keep = g.Key == KindDaily ? ret.Daily : g.Key == KindSession ? ret.Session : g.Key == KindSafety ? ret.Safety : ret.Manual;
            if (keep <= 0) continue;

            var ordered = g.OrderByDescending(f => f.CreationTime).ThenByDescending(f => f.Name);
            foreach (var f in ordered.Skip(keep))
            {
                _logger.LogInformation("Purging old backup [{Kind}]: {File}", g.Key, f.Name);
                try { f.Delete(); }
                catch (Exception ex) { _logger.LogWarning(ex, "Could not delete backup {File}", f.Name); }
            }
        }
    }

    /// <summary>
    /// The routine probe runs first so that --routines is requested only when the schema has
    /// procedures or functions.
    /// </summary>
    private async Task<string> BuildDumpArgsAsync(DbCredentials cs, string outputFile)
    {
        var (hasProcs, hasFuncs) = await ProbeSchemaObjectsAsync(cs.Database);
        
        var args = "";
        if (!string.IsNullOrEmpty(cs.Password))
        {
            _dumpOptionsFile = Path.GetTempFileName();
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // added for each quote would be doubled too. Example: a"b\c is written as a\"b\\c.
            await File.WriteAllTextAsync(_dumpOptionsFile,
                "[client]\npassword=\"" + cs.Password.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"\n");
            args += $"--defaults-extra-file=\"{_dumpOptionsFile}\" ";
        }
        args += $"--host={cs.Host} --port={cs.Port} --user={cs.User}";
        
        args += " --default-character-set=utf8mb4";
        // --skip-lock-tables tells the dump tool not to lock tables while it reads them.
        args += " --opt --skip-lock-tables";
        args += " --no-tablespaces";
        args += hasProcs || hasFuncs ? " --routines" : " --skip-routines";
        
        // Only the file paths are quoted. The other values are inserted unquoted, so a value
        // containing spaces would split the argument.
        args += $" --result-file=\"{outputFile}\" {cs.Database}";
        return args;
    }

    /// <summary>
    /// Throws only when the tool version is known, the server version text parses and contains
    /// "MariaDB", and the tool's major.minor is lower than the server's. Tuples compare major
    /// first, then minor: tool (10,5) against server (10,11) throws, and (11,0) against (10,11)
    /// passes. Any failure to read the server version skips the check.
    /// </summary>
    private async Task EnsureToolMatchesServerAsync(string exe, string role)
    {
        var tool = await ToolVersionAsync(exe);
        if (tool == null) return;

        string? serverText = null;
        try
        {
            await using var conn = new MySqlConnection(_config.GetConnectionString("DefaultConnection")!);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand("SELECT `Value` FROM `q_15`", conn);
            serverText = Convert.ToString(await cmd.ExecuteScalarAsync());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "نسخهٔ سرور پایگاه‌داده قابل خواندن نبود؛ بررسی سازگاری ابزار نادیده گرفته شد.");
            return;
        }

        var m = Regex.Match(serverText ?? "", @"^\s*(\d+)\.(\d+)");
        if (!m.Success || !(serverText ?? "").Contains("MariaDB", StringComparison.OrdinalIgnoreCase))
            return;

        var server = (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        if (tool.Value.CompareTo(server) >= 0) return;

        throw new InvalidOperationException(
            $"ابزار {role} (ورژن {tool.Value.Item1}.{tool.Value.Item2}) با سرور پایگاه‌داده (ورژن {server.Item1}.{server.Item2}) هم‌خوان نیست. " +
            $"به جای آن، mariadb-dump.exe از بسته‌ی متناظر با سرور بگذارید و مسیر آن را در «{BackupOptions.SectionName}:{nameof(BackupOptions.MysqldumpPath)}» " +
            "(یا «ExcelExportPath») پیکربندی کنید. " +
            $"نگه‌داری هم‌زمان سرور و ابزار همخوان، یکی از راه‌های «— درست ستون‌های تاریخ»/رفع خطای ۳۲ (درج پیام‌های ثابت ستون تاریخ) است؛ این خطا، خود نشانه‌ی بدجفتی است. مسیر فعلی: {exe}");
    }

    /// <summary>
    /// Runs the tool with --version and takes the first three-part number found in stdout and
    /// stderr together, keeping major and minor. A tool that fails to start, or output with no such
    /// number, gives null, which turns off the version check.
    /// </summary>
    private static async Task<(int Major, int Minor)?> ToolVersionAsync(string exe)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            var o = await proc.StandardOutput.ReadToEndAsync();
            var e = await proc.StandardError.ReadToEndAsync();
            var text = o + e;
            await proc.WaitForExitAsync();
            var m = Regex.Match(text, @"(\d+)\.(\d+)\.\d+", RegexOptions.IgnoreCase);
            return m.Success ? (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Confirms the dump is usable by searching the users table's INSERT statements for the first
    /// active user name as a quoted literal. An INSERT block ends at the first line ending in ';',
    /// and a later INSERT for the same table starts a new block.
    /// </summary>
    private async Task EnsureDumpIsReadableAsync(string file)
    {
        string? userName;
        try
        {
            await using var conn = new MySqlConnection(_config.GetConnectionString("DefaultConnection")!);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand("SELECT `UserName` FROM `n_51` WHERE `mW` = 'active' ORDER BY `_id_` LIMIT 1;", conn);
            userName = Convert.ToString(await cmd.ExecuteScalarAsync());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "بانک‌گیری‌پرسشنامه االفتگان آغاز نشد؛ بازگردانی آینده ناشک کارور.");
            return;
        }
        // Names containing quotes or backslashes would appear escaped in the dump, so a literal
        // search could not match them, and the check is skipped.
        if (string.IsNullOrEmpty(userName) || userName.IndexOfAny(['\'', '\\', '"']) >= 0) return;

        string sample = "'" + userName + "'";
        bool sawUsers = false, inUsers = false, ok = false;
        using (var reader = new StreamReader(file, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
        {
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                if (!inUsers)
                {
                    if (!line.StartsWith("INSERT INTO `n_51`", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // sawUsers only selects which error message is thrown: the users table was
                    // present but lacked the name, or it never appeared.
                    inUsers = sawUsers = true;
                }
                if (line.Contains(sample, StringComparison.Ordinal)) { ok = true; break; }
                if (line.TrimEnd().EndsWith(';')) inUsers = false;
            }
        }
        if (ok) return;

        // Deleting the file before throwing keeps a failed dump out of GetBackups and the purge.
        try { File.Delete(file); } catch { }
        throw new InvalidOperationException(sawUsers
            ? "پایگاه نتوانست نام کاربر را در همان نسخهٔ خودش بخواند — نسخه پیاده کارورز بازگردانی نشد."
            : "جدول کاربران در نسخهٔ پشتیبان ناشک شده (ساختار ناناخالص/خرابه)؛ بازگردانی انجام نشد.");
    }

    /// <summary>
    /// One query returns both counts for the dumped schema: procedures in column 0 and functions in
    /// column 1.
    /// </summary>
    private async Task<(bool H, bool F)> ProbeSchemaObjectsAsync(string database)
    {
        try
        {
            await using var conn = new MySqlConnection(_config.GetConnectionString("DefaultConnection")!);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(
                "SELECT (SELECT COUNT(*) FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA=@db AND ROUTINE_TYPE='PROCEDURE'), " +
                "       (SELECT COUNT(*) FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA=@db AND ROUTINE_TYPE='FUNCTION');", conn);
            cmd.Parameters.AddWithValue("@db", database);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return (r.GetInt64(0) > 0, r.GetInt64(1) > 0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "شمارش مجزایر/توابع در نگاشت اطلاعاتی انجام نشد؛ اسکن mysqldump (ناشسته) می‌گردد.");
        }
        // If the probe fails, the method assumes there are no procedures, and the dump uses
        // --skip-routines. Either a procedure or a function count above zero selects --routines.
        return (false, false);
    }

    private static async Task StripDefinersAsync(string sqlFile)
    {
        var tmp = sqlFile + ".nd";
        var rx = new System.Text.RegularExpressions.Regex(@"DEFINER\s*=\s*`[^`]*`@`[^`]*`", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        using (var reader = new StreamReader(sqlFile))
        using (var writer = new StreamWriter(tmp, false, reader.CurrentEncoding))
        {
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                if (line.Contains("DEFINER", StringComparison.OrdinalIgnoreCase))
                {
                    line = rx.Replace(line, "");
                    line = line.Replace("/*!ROUTINE_CREATION=", "/*ROUTINE_CREATION=", StringComparison.OrdinalIgnoreCase);
                }
                await writer.WriteLineAsync(line);
            }
        }
        File.Move(tmp, sqlFile, overwrite: true);
    }

    /// <summary>
    /// Stdout is not redirected because the dump goes to --result-file. Stderr is read to the end
    /// before the wait, so a full stderr pipe cannot stall the child. The trimmed stderr is
    /// returned only on a nonzero exit code.
    /// </summary>
    private static async Task<(bool Success, string Error)> RunProcessAsync(string exe, string args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            RedirectStandardOutput = false, 
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var proc = new Process { StartInfo = psi };
        proc.Start();
        var stderr = await proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync();

        return (proc.ExitCode == 0, proc.ExitCode != 0 ? stderr.Trim() : string.Empty);
    }

    /// <summary>
    /// Throws when no DefaultConnection string is configured; every other field comes from the
    /// string as parsed.
    /// </summary>
    private DbCredentials ParseConnectionString()
    {
        var builder = new MySqlConnectionStringBuilder(
            _config.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("رشته اتصال پایگاه داده پیدا نشد."));

        return new DbCredentials(
            Host:     builder.Server,
            Port:     (int)builder.Port,
            Database: builder.Database,
            User:     builder.UserID,
            Password: builder.Password);
    }

    /// <summary>
    /// Rejects empty or whitespace names and any name containing a slash, a backslash or "..".
    /// </summary>
    private static void ValidateFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Contains('/') || name.Contains('\\') || name.Contains(".."))
            throw new InvalidOperationException("نام فایل نامعتبر است.");
    }

    /// <summary>
    /// Uses the same pattern as RawLabel: "TeldaLio_x_my-label.sql" gives "my-label". A name that
    /// does not match is returned whole.
    /// </summary>
    private static string ExtractLabel(string fileName)
    {
        var m = Regex.Match(fileName, @"_([^_]+?)\.sql(\.gz)?$");
        return m.Success ? m.Groups[1].Value.Replace('_', ' ') : fileName;
    }

    private sealed record DbCredentials(string Host, int Port, string Database, string User, string Password);
}
