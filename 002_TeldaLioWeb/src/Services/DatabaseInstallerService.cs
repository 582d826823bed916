/*
 * Checks, without ever changing it, whether the MySQL database matches the schema version this
 * deployment requires. InitializeAsync reads the required version from a file under the content
 * root and compares it case-insensitively with the version stored in the database, throwing
 * DatabaseSchemaMismatchException on any other difference. GetStatusAsync builds a report instead,
 * diffing table and column names parsed from a bundled CREATE TABLE template against the live
 * schema. Both paths also scan the account's grants and list broad privileges held globally or on
 * the application schema. Each public method opens its own connection, and the static helpers run
 * on it.
 */
using TeldaLio.Web.Data;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using System.Text;
using System.Text.RegularExpressions;
using TeldaLio.Web;
namespace TeldaLio.Web.Services;
public sealed class DatabaseInstallerService
{
    private const string TemplateVersionKey = "DatabaseTemplateVersion";
    /// <summary>
    /// Source of MySqlConnection objects; each public method opens one and disposes it when it
    /// finishes.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<DatabaseInstallerService> _log;
    public DatabaseInstallerService(MelroliaConnectionFactory db, IWebHostEnvironment environment,
        ILogger<DatabaseInstallerService> log)
    {
        _db = db;
        _environment = environment;
        _log = log;
    }
    /// <summary>
    /// Called at startup. Verifies that the installed database is the version the
    /// application was built against, and fails fast otherwise.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Read before connecting, so a missing or unparsable version file fails before the
        // database is touched.
        string requiredVersion = await ReadRequiredVersionAsync();
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // ReadInstalledVersionAsync yields null when the version table or column is missing; the
        // placeholder from daa.hnb.bJr() then stands in for the comparison and is passed to the
        // exception.
        string installed = await ReadInstalledVersionAsync(connection) ?? daa.hnb.bJr();
        if (!string.Equals(installed, requiredVersion, StringComparison.OrdinalIgnoreCase))
        {
            // The last argument says whether the database is ahead: installed number 7 against
            // required 5 gives true, and an unparsable number on either side gives false.
            throw new DatabaseSchemaMismatchException(installed, requiredVersion,
                IsNewer(installed, requiredVersion));
        }
        // Reached only when the versions match; risky grants are logged as one joined warning and
        // never stop startup.
        var grants = await ReadSchemaPrivilegesAsync(connection);
        if (grants.Count > 0)
        {
            _log.LogWarning(daa.hnb.bJU(),
                string.Join(daa.hnb.aGo(), grants));
        }
    }
    private async Task<string> ReadRequiredVersionAsync()
    {
        string path = Path.Combine(_environment.ContentRootPath, daa.hnb.mJ(), daa.hnb.bJw());
        string version = File.Exists(path)
            ? (await File.ReadAllTextAsync(path)).Trim()
            : daa.hnb.cr();
        // Rejects a version in which VersionNumber finds no number, naming the file path in the
        // message, so later comparisons always have a parsed required number.
        if (VersionNumber(version) is null)
        {
            throw new InvalidOperationException(daa.hnb.bJX() + path + daa.hnb.bJx());
        }
        // Only logs; the returned version is the file's value, not the template's.
        await WarnIfTemplateDiffersAsync(version);
        return version;
    }
    /// <summary>
    /// An unparsable version on either side makes this false, so an unknown installed version is
    /// never reported as newer.
    /// </summary>
    private static bool IsNewer(string installed, string required)
        => VersionNumber(installed) is int a && VersionNumber(required) is int b && a > b;
    /// <summary>
    /// Compares the installed database against the template this deployment was
    /// packaged with. Read-only: the application never alters the schema.
    /// </summary>
    public async Task<DatabaseUpgradeStatus> GetStatusAsync()
    {
        // Same helper as startup, so the report uses the same validated version and throws the
        // same way on a bad file.
        string requiredVersion = await ReadRequiredVersionAsync();
        string? templatePath = FindTemplatePath(_environment.ContentRootPath);
        string templateText = templatePath is null ? daa.hnb.cr() : await File.ReadAllTextAsync(templatePath);

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        var liveTables = await ReadLiveSchemaAsync(connection);
        int tableCount = await CountBaseTablesAsync(connection);
        string? installed = await ReadInstalledVersionAsync(connection);
        // Three cases: a stored version is used as is; no stored version and zero base tables gets
        // the label from daa.hnb.Kx(); no stored version with tables present gets the placeholder
        // startup also uses.
        string installedVersion = installed
            ?? (tableCount == 0 ? daa.hnb.Kx() : daa.hnb.bJr());
        bool needsUpgrade = !string.Equals(installedVersion, requiredVersion, StringComparison.OrdinalIgnoreCase);
        // Can only be true when the versions differ, which lets the message chain test it first.
        bool isNewer = needsUpgrade && IsNewer(installedVersion, requiredVersion);

        var templateTables = ParseTemplateTables(templateText);
        // Both dictionaries compare names with OrdinalIgnoreCase, so letter case alone never
        // counts as missing; sorting keeps the output stable.
        var missingTables = templateTables.Keys
            .Where(t => !liveTables.ContainsKey(t))
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var missingColumns = new List<MissingColumnInfo>();
        foreach (var (table, columns) in templateTables)
        {
            // A wholly missing table is already in missingTables, so its columns are not listed
            // again.
            if (!liveTables.TryGetValue(table, out HashSet<string>? live))
            {
                continue;
            }
            foreach (string column in columns)
            {
                if (!live.Contains(column))
                {
                    missingColumns.Add(new MissingColumnInfo(table, column));
                }
            }
        }

        var grants = await ReadSchemaPrivilegesAsync(connection);

        // Priority: database newer, then any other version mismatch, then template tables or
        // columns absent live, then the all-clear text. Matching versions with one missing column
        // picks daa.hnb.bJs().
        string message = isNewer
            ? daa.hnb.bJt()
            : needsUpgrade
                ? daa.hnb.bJT()
                : missingTables.Count > 0 || missingColumns.Count > 0
                    ? daa.hnb.bJs()
                    : daa.hnb.bJS();

        // Missing columns are ordered by table name, then column name.
        return new DatabaseUpgradeStatus(installedVersion, requiredVersion, needsUpgrade, isNewer, tableCount,
            templateTables.Count, missingTables,
            missingColumns
                .OrderBy(m => m.TableName)
                .ThenBy(m => m.ColumnName)
                .ToList(),
            grants, message);
    }
    /// <summary>
    /// Locates the generated schema template the same way on every code path,
    /// or returns null when none is present.
    /// </summary>
    internal static string? FindTemplatePath(string contentRoot)
    {
        // Tried in order and the first existing file wins, so the first location shadows the
        // second when both exist.
        string[] candidates =
        [
            Path.Combine(contentRoot, daa.hnb.mI(), daa.hnb.mi()),
            Path.Combine(contentRoot, daa.hnb.mJ(), daa.hnb.mj(), daa.hnb.mK(), daa.hnb.mk())
        ];
        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }
    private static string? ExtractTemplateVersion(string text)
    {
        // Group 1 carries the version; null when the text does not match.
        var match = Regex.Match(text, daa.hnb.mL(), RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }
    private static int? VersionNumber(string? version)
    {
        // Null input is replaced so Regex.Match always gets a string; the result is null when
        // nothing matches or group 1 does not fit an int, such as digits too large for it.
        var match = Regex.Match(version ?? daa.hnb.cr(), daa.hnb.ml(), RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out int number) ? number : null;
    }
    private async Task WarnIfTemplateDiffersAsync(string requiredVersion)
    {
        // The required version is what governs the database;
        // the embedded template version is informational and may lag behind it.
        try
        {
            // Same lookup as GetStatusAsync, so the warning concerns the template the status
            // report would parse.
            string? path = FindTemplatePath(_environment.ContentRootPath);
            if (path is null)
            {
                return;
            }
            string? templateVersion = ExtractTemplateVersion(await File.ReadAllTextAsync(path));
            // A template with no recognisable version produces no warning.
            if (templateVersion is not null && !string.Equals(templateVersion, requiredVersion, StringComparison.OrdinalIgnoreCase))
            {
                _log.LogWarning(daa.hnb.bjK(), path, templateVersion, requiredVersion);
            }
        }
        catch (IOException)
        {
            // Advisory only; never block startup over it.
        }
    }
    /// <summary>
    /// Extracts every CREATE TABLE declaration from the generated template,
    /// reading one quoted column name per line.
    /// </summary>
    private static Dictionary<string, HashSet<string>> ParseTemplateTables(string sql)
    {
        // Case-insensitive keys and sets line up with the live schema dictionary during the diff.
        var tables = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var blocks = Regex.Matches(sql, daa.hnb.mM(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        foreach (Match block in blocks)
        {
            // A table declared twice in the template merges its columns into one set instead of
            // replacing them.
            if (!tables.TryGetValue(block.Groups[daa.hnb.mm()].Value, out HashSet<string>? columns))
            {
                tables[block.Groups[daa.hnb.mm()].Value] = columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            foreach (string raw in block.Groups[daa.hnb.mN()].Value.Split('\n'))
            {
                string line = raw.Trim();
                // Only lines beginning with a backtick count as column definitions; keys,
                // constraints and other lines are skipped.
                if (!line.StartsWith('`'))
                {
                    continue;
                }
                int end = line.IndexOf('`', 1);
                // end > 1 drops a line with no closing backtick (end = -1) or an empty name (end =
                // 1). For a line starting `id` int, end is 3 and the name is id.
                if (end > 1)
                {
                    columns.Add(line.Substring(1, end - 1));
                }
            }
        }
        return tables;
    }
    private static async Task<Dictionary<string, HashSet<string>>> ReadLiveSchemaAsync(MySqlConnection connection)
    {
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        await using var command = new MySqlCommand(daa.hnb.bJW(), connection);
        // Bound to the connection's current database, so only this application's schema is read.
        command.Parameters.AddWithValue(daa.hnb.bJR(), connection.Database);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Column 0 is the table name and column 1 a column name; each row adds one column.
            string table = reader.GetString(0);
            if (!result.TryGetValue(table, out HashSet<string>? columns))
            {
                result[table] = columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            columns.Add(reader.GetString(1));
        }
        return result;
    }
    private static async Task<int> CountBaseTablesAsync(MySqlConnection connection)
    {
        await using var command = new MySqlCommand(daa.hnb.bJq(), connection);
        command.Parameters.AddWithValue(daa.hnb.bJR(), connection.Database);
        object? result = await command.ExecuteScalarAsync();
        // A null scalar counts as zero tables.
        return Convert.ToInt32(result ?? 0);
    }
    private static async Task<string?> ReadInstalledVersionAsync(MySqlConnection connection)
    {
        // 1146 and 1054 are MySQL's unknown-table and unknown-column error numbers; any other
        // MySqlException reaches the caller.
        try
        {
            await using var command = new MySqlCommand(daa.hnb.bJu(), connection);
            command.Parameters.AddWithValue(daa.hnb.bJV(), daa.hnb.bJv());
            object? value = await command.ExecuteScalarAsync();
            // No row also gives null, treated the same as a missing table.
            return value?.ToString();
        }
        catch (MySqlException ex) when (ex.Number is 1146 or 1054)
        {
            // Table or column missing: the template has not been installed yet.
            return null;
        }
    }
    /// <summary>
    /// Privilege names searched for in every grant line; each one found is reported once.
    /// </summary>
    private static readonly string[] RiskyPrivileges =
    [
        daa.hnb.bJY(), daa.hnb.bJy(), daa.hnb.bJZ(), daa.hnb.bJz(), daa.hnb.bjA(), daa.hnb.bja(), daa.hnb.bjB(), daa.hnb.bjb(), daa.hnb.bjC(), daa.hnb.bjc(), daa.hnb.bjD(), daa.hnb.bjd(), daa.hnb.bjE(), daa.hnb.bje()
    ];
    private static async Task<IReadOnlyList<string>> ReadSchemaPrivilegesAsync(MySqlConnection connection)
    {
        // Merges duplicates across grant lines case-insensitively and yields them sorted.
        var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var command = new MySqlCommand(daa.hnb.bjF(), connection);
            await using var reader = await command.ExecuteReaderAsync();
            string database = connection.Database;
            while (await reader.ReadAsync())
            {
                // The first column of each row is a grant statement; rows the pattern does not
                // recognise are skipped.
                var match = Regex.Match(reader.GetString(0),
                    daa.hnb.bjf(),
                    RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    continue;
                }
                string scope = match.Groups[daa.hnb.bjG()].Value.Replace(daa.hnb.bjg(), daa.hnb.cr());
                // Global privileges and privileges on the application schema itself
                // are what matter here; grants confined to some other database
                // are unrelated and filtered out.
                if (scope != daa.hnb.bjH() && !ScopeCoversDatabase(scope, database))
                {
                    continue;
                }
                string privileges = match.Groups[daa.hnb.bjh()].Value;
                // Any schema-level privilege means the account can reshape the schema itself.
                if (scope.EndsWith(daa.hnb.mq(), StringComparison.Ordinal)
                    && Regex.IsMatch(privileges, daa.hnb.bjI(), RegexOptions.IgnoreCase))
                {
                    // Recorded under the single label from daa.hnb.bji(), not under the individual
                    // privilege names.
                    found.Add(daa.hnb.bji());
                }
                foreach (string risky in RiskyPrivileges)
                {
                    // Regex.Escape makes any special characters in the privilege name match
                    // literally.
                    if (Regex.IsMatch(privileges, daa.hnb.bjJ() + Regex.Escape(risky) + daa.hnb.bjj(), RegexOptions.IgnoreCase))
                    {
                        found.Add(risky);
                    }
                }
            }
        }
        catch (MySqlException)
        {
            // The check is advisory and must not block startup.
        }
        // Empty when nothing risky was found or when reading the grants failed.
        return found.ToList();
    }
    /// <summary>
    /// True when a grant scope covers the given database, including the grant
    /// wildcard syntax ('_' = any one char, '%' = any run of chars; '\\' escapes both).
    /// </summary>
    private static bool ScopeCoversDatabase(string scope, string database)
    {
        // The last dot separates the database part from the object part; no dot, or a dot at index
        // 0 leaving no database part, means no match.
        int dot = scope.LastIndexOf('.');
        if (dot <= 0)
        {
            return false;
        }
        string pattern = scope[..dot].Replace(daa.hnb.mn(), daa.hnb.mO()).Replace(daa.hnb.mo(), daa.hnb.mP());
        // The first chain works on the raw scope before Regex.Escape and the second on the escaped
        // text after it, so moving a replacement between them changes what matches.
        string regex = daa.hnb.mp() + Regex.Escape(pattern).Replace(daa.hnb.mQ(), daa.hnb.iF()).Replace(daa.hnb.dv(), daa.hnb.mq()).Replace(daa.hnb.mO(), daa.hnb.mQ()).Replace(daa.hnb.mP(), daa.hnb.dv()) + daa.hnb.mR();
        // Case-insensitive, so database names differing only in letter case still match.
        return Regex.IsMatch(database, regex, RegexOptions.IgnoreCase);
    }
}
