/*
 * Runs static-analysis scans and database helpers for the regression tests of this controller. The
 * scans read view, script and SQL files under the content root from _env and match them with
 * regular expressions. They return lists of issue strings, and each returns an empty list when its
 * input file or folder is absent. Each database helper opens its own connection from _db, so a
 * transaction in one helper never spans another helper's work. EnsureTestContractAsync builds on
 * EnsureTestFeePlanExistsAsync and the active year and grade lookups, and
 * CreateTestInstallmentsAsync needs the REG-FEE fee item that the plan helper inserts.
 */
using TeldaLio.Web.Constants;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace TeldaLio.Web.Controllers.Settings;

public sealed partial class RegressionTestsController : ControllerBase
{
    // ------------------------------------------------------------------ //
    // Static-analysis test: settings panels placed outside the shell.     //
    // ------------------------------------------------------------------ //
    /// <summary>
    /// Collects panel ids that panel scripts (files calling
    /// `registerPanelController(`) look up, and that occur in the settings view
    /// before the shared-panel marker on a line without a mode guard.
    /// </summary>
    private List<string> ScanSettingsPanelsWithoutShell()
    {
        var issues = new List<string>();
        var viewsDir = Path.Combine(_env.ContentRootPath, "Views", "Shared", "js");
        var settingsView = Path.Combine(_env.ContentRootPath, "Views", "Shared", "Settings.cshtml");
        // Both the settings view and the script folder are required; if either is missing, the
        // scan reports nothing instead of failing.
        if (!System.IO.File.Exists(settingsView) || !Directory.Exists(viewsDir)) return issues;

        // Panel ids actually looked up by a panel controller script.
        var wired = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        // Only scripts that call registerPanelController( contribute ids. The set is ordinal, so
        // an id looked up in several files is checked once.
        foreach (var file in Directory.EnumerateFiles(viewsDir, "*.js", SearchOption.AllDirectories))
        {
            var js = System.IO.File.ReadAllText(file);
            if (!js.Contains("registerPanelController(", StringComparison.Ordinal)) continue;
            // Captures the id only from single-quoted '#id' arguments, e.g.
            // querySelector('#fees-panel') gives fees-panel. Double-quoted or compound selectors
            // such as '#a .b' are not captured.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(js,
                @"(?:querySelector(?:All)?|getElementById)\('#([\w-]+)'\)"))
            {
                wired.Add(m.Groups[1].Value);
            }
        }
        // With no wired ids there is nothing to check, so the view is never read.
        if (wired.Count == 0) return issues;

        var src = System.IO.File.ReadAllText(settingsView);
        // LastIndexOf takes the final occurrence of the marker, so everything before it is the
        // checked region. A missing marker means no issues.
        var footerStart = src.LastIndexOf("## §\ufffd\uffd0\ufffdShared panel modals", System.StringComparison.Ordinal);
        if (footerStart < 0) return issues;

        foreach (var panelId in wired)
        {
            // Searches for the id followed by a closing quote and a space, so an id that is only
            // the start of a longer id does not match.
            var idx = src.IndexOf(panelId + "\" ", System.StringComparison.Ordinal);
            // Only occurrences before the marker are checked; the first one at or after it ends
            // the loop.
            while (idx >= 0 && idx < footerStart)
            {
                // On the first line LastIndexOf returns -1, so +1 gives 0 and the slice starts at
                // the beginning of the file.
                var lineStart = src.LastIndexOf('\n', idx) + 1;
                // An occurrence counts as guarded only when the text earlier on the same line
                // contains @if (Model.Mode; a guard on a preceding line does not count.
                if (!src[lineStart..idx].Contains("@if (Model.Mode", System.StringComparison.Ordinal))
                {
                    if (!issues.Contains(panelId)) issues.Add(panelId);
                    // One unguarded occurrence is enough, so the rest of this id's occurrences are
                    // skipped.
                    break;
                }
                idx = src.IndexOf(panelId + "\" ", idx + 1, System.StringComparison.Ordinal);
            }
        }
        return issues;
    }

    // ------------------------------------------------------------------ //
    // Static-analysis test: feature names without a FeatureNames constant. //
    // ------------------------------------------------------------------ //
    /// <summary>
    /// Reads the feature-access definition block and reports every feature name
    /// in it that has no matching string constant in `FeatureNames`, as
    /// `label:name`.
    /// </summary>
    private List<string> ScanUnknownFeatureNames()
    {
        var issues = new List<string>();
        var viewSqlPath = Path.Combine(
            _env.ContentRootPath, "Views", "Shared", "Data/Schema", "006_views_and_seed.sql");
        if (!System.IO.File.Exists(viewSqlPath)) return issues;

        // Canonical feature-name constants from FeatureNames.
        var known = System.Linq.Enumerable.ToHashSet(
            typeof(TeldaLio.Web.Constants.FeatureNames)
                .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                .Select(f => (string)(f.GetRawConstantValue() ?? string.Empty))
                .Where(v => v.Length > 0),
            System.StringComparer.Ordinal);
        // known holds the values of public static const string fields, read by reflection. Static
        // readonly fields are not literal and are left out. An empty set returns early, so every
        // name is not reported as unknown.
        if (known.Count == 0) return issues;

        var viewSql = System.IO.File.ReadAllText(viewSqlPath);
        // The block is found only by this exact text; other spacing or casing yields no issues.
        var viewStart = viewSql.IndexOf(
            "VIEW IF NOT EXISTS vw_feature_access", System.StringComparison.Ordinal);
        if (viewStart < 0) return issues;
        // The body spans from the first '{' after the marker to the next "};".
        var braceStart = viewSql.IndexOf('{', viewStart);
        if (braceStart < 0) return issues;
        // The body runs from the opening brace up to, but not including, the first "};" after it,
        // so entries past that point are not read.
        var braceEnd = viewSql.IndexOf("};", braceStart, System.StringComparison.Ordinal);
        if (braceEnd < 0) return issues;
        var viewBody = viewSql.Substring(braceStart, braceEnd - braceStart);

        // Each entry pairs a label with a feature name.
        var entryRe = new System.Text.RegularExpressions.Regex(
            @"(""?[\w.-]+""?)\s*:\s*['""]([\w.-]+)['""]");
        // Each match gives a label and a name, e.g. "fees": 'fee.view' gives label fees (quotes
        // trimmed) and key fee.view. An unknown key is reported as fees:fee.view, once even if
        // repeated.
        foreach (System.Text.RegularExpressions.Match m in entryRe.Matches(viewBody))
        {
            var key = m.Groups[2].Value;
            if (!known.Contains(key))
            {
                var entry = m.Groups[1].Value.Trim('"') + ":" + key;
                if (!issues.Contains(entry)) issues.Add(entry);
            }
        }

        return issues;
    }

    /// <summary>
    /// Matches `Modal.show(new X(...))` in the shared scripts and reports each
    /// name starting with `X.` that the core scripts file does not mention,
    /// once per file and name.
    /// </summary>
    private List<string> ScanModalClassMismatches()
    {
        var root = Path.Combine(_env.ContentRootPath, "Views");
        var scriptsPath = Path.Combine(root, "Shared/Scripts/_Scripts.Core.cshtml");
        var problems = new List<string>();
        // The core scripts text is the reference for known names; without it nothing is reported.
        if (!System.IO.File.Exists(scriptsPath)) return problems;

        var scripts = System.IO.File.ReadAllText(scriptsPath);
        var viewsDir = Path.Combine(root, "Shared");
        if (!Directory.Exists(viewsDir)) return problems;

        // Captures the dotted constructor name in Modal.show(new Name(, allowing whitespace after
        // the parenthesis. A Modal.show call given a variable instead of a new expression is not
        // seen.
        var rx = new System.Text.RegularExpressions.Regex(
            @"Modal\.show\(\s*new\s+([\w.]+)\(");
        // Scans every .js file under Views/Shared, subfolders included.
        foreach (var file in Directory.EnumerateFiles(viewsDir, "*.js", SearchOption.AllDirectories))
        {
            var src = System.IO.File.ReadAllText(file);
            foreach (System.Text.RegularExpressions.Match m in rx.Matches(src))
            {
                foreach (var name in m.Groups[1].Value.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                {
                    // Only names with the X. prefix are checked; other constructors are ignored.
                    if (!name.StartsWith("X.", System.StringComparison.Ordinal)) continue;
                    // A name counts as present when the core scripts text contains it right after
                    // a space, anywhere in the file; this is a plain substring test.
                    if (scripts.Contains(" " + name, System.StringComparison.Ordinal)) continue;
                    // Entries use only the file name, so same-named files in different folders
                    // share one entry per name.
                    var issue = Path.GetFileName(file) + ":" + name;
                    if (!problems.Contains(issue)) problems.Add(issue);
                }
            }
        }
        return problems;
    }

    /// <summary>
    /// "Native modal popups" static check: flags every native browser dialog
    /// (<c>alert()/confirm()/prompt()</c>) in the shipped JS, skipping library
    /// folders and minified files. Comments and string literals are blanked
    /// first so words inside them can't false-positive.
    /// </summary>
    private List<string> ScanNativeBrowserDialogs()
    {
        var root = Path.Combine(_env.ContentRootPath, "Views");
        var problems = new List<string>();
        if (!Directory.Exists(root)) return problems;

        // The lookbehind rejects calls reached through a member or a longer identifier, so
        // window.alert(, $confirm( and myprompt( are not flagged but a bare alert( is.
        var rx = new System.Text.RegularExpressions.Regex(
            @"(?<![.$A-Za-z0-9_])(alert|confirm|prompt)\(");
        // Separators are turned into forward slashes before the /lib/ test, so the folder filter
        // also works on Windows paths. Both filters ignore case.
        foreach (var file in Directory.EnumerateFiles(root, "*.js", SearchOption.AllDirectories)
                     .Where(f => !f.Replace('\\', '/').Contains("/lib/", StringComparison.OrdinalIgnoreCase)
                              && !f.EndsWith(".min.js", StringComparison.OrdinalIgnoreCase)))
        {
            var src = StripJsCommentsAndStrings(System.IO.File.ReadAllText(file));
            foreach (System.Text.RegularExpressions.Match m in rx.Matches(src))
            {
                int lineNo = 1;
                for (int i = 0; i < m.Index; i++) if (src[i] == '\n') lineNo++;
                // Each hit is reported as path:line:name(), with the path relative to Views in
                // forward slashes. Hits are not deduplicated.
                problems.Add($"{Path.GetRelativePath(root, file).Replace('\\', '/')}:{lineNo}:{m.Groups[1].Value}()");
            }
        }
        return problems;
    }

    // Blank out //…\n, /*…*/ and the BODY of ', ", ` string literals, keeping
    // ${…} substitutions and all original newlines so reported line numbers
    // stay accurate. Stack-based scanner (handles nested template literals).
    private static string StripJsCommentsAndStrings(string src)
    {
        var sb = new System.Text.StringBuilder(src.Length);
        // deny holds the brace depth at which each open ${ substitution began; a } seen at that
        // depth ends the substitution and resumes template text.
        var deny = new System.Collections.Generic.Stack<int>();
        // depth counts unmatched { in code; the { of a ${ is never counted, so the substitution's
        // closing } is met at the pushed depth.
        var depth = 0;
        for (int i = 0; i < src.Length; i++)
        {
            char c = src[i], n = i + 1 < src.Length ? src[i + 1] : '\0';
            // A line comment is dropped up to its newline, which is written out; the outer loop's
            // i++ then steps past that newline.
            if (c == '/' && n == '/')
            {
                while (i < src.Length && src[i] != '\n') i++;
                if (i < src.Length) sb.Append('\n');
            }
            else if (c == '/' && n == '*')
            {
                i += 2;
                while (i < src.Length && !(src[i] == '*' && i + 1 < src.Length && src[i + 1] == '/'))
                {
                    if (src[i] == '\n') sb.Append('\n');
                    i++;
                }
                i++;
            }
            else if (c == '\'' || c == '"' || c == '`' || (c == '}' && deny.Count > 0 && deny.Peek() == depth))
            {
                // A } matching the top of deny reopens the template, so it is scanned as if a
                // backtick started it. Example: `a${b}c` (8 chars) becomes four spaces, b, three
                // spaces (8 chars), keeping b as code.
                char q = c == '}' ? '`' : c;
                if (c == '}') deny.Pop();
                sb.Append(' ');
                i++;
                while (i < src.Length)
                {
                    // Inside a literal, a newline is kept. For ' and " the newline also ends the
                    // literal, and the outer loop skips it. A template carries on over the
                    // newline.
                    char ch = src[i];
                    // A backslash and the character after it are blanked together, so an escaped
                    // quote does not end the literal.
                    if (ch == '\\') { i += 2; sb.Append("  "); }
                    else if (ch == '\n') { sb.Append('\n'); if (q != '`') break; i++; }
                    else if (ch == q) { sb.Append(' '); break; }
                    else if (q == '`' && ch == '$' && i + 1 < src.Length && src[i + 1] == '{')
                    { deny.Push(depth); sb.Append("  "); i++; break; }
                    else { sb.Append(' '); i++; }
                }
            }
            else
            {
                // Braces in code adjust depth, so an inner } inside a substitution, such as one
                // closing an object literal, is not taken as the substitution's end.
                if (c == '{') depth++;
                else if (c == '}') depth--;
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reports, per script file, names exported by the shared core module that
    /// the file calls without importing them, as `file:name`.
    /// </summary>
    private List<string> ScanMissingJsImports()
    {
        var root = Path.Combine(_env.ContentRootPath, "Views");
        var corePath = Path.Combine(root, "Shared/core.js");
        var problems = new List<string>();
        if (!System.IO.File.Exists(corePath)) return problems;

        var core = System.IO.File.ReadAllText(corePath);
        // Collects names from export function and export async function, and below from export
        // const/let/var/class. Export lists and export default declarations are not collected.
        var exported = new HashSet<string>(
            System.Text.RegularExpressions.Regex.Matches(core, @"export\s+(?:async\s+)?function\s+(\w+)")
                .Select(m => m.Groups[1].Value));
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(core,
            @"export\s+(?:const|let|var|class)\s+(\w+)"))
        {
            exported.Add(m.Groups[1].Value);
        }

        // Only files under Views/Shared/js are checked; core.js sits one level up and is not among
        // them.
        var scriptsDir = Path.Combine(root, "Shared", "js");
        if (!Directory.Exists(scriptsDir)) return problems;

        foreach (var file in Directory.EnumerateFiles(scriptsDir, "*.js", SearchOption.AllDirectories))
        {
            var src = System.IO.File.ReadAllText(file);
            var imported = new HashSet<string>();
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(src,
                @"import\s*\{([^}]*)\}"))
            {
                // For import { a, b as c }, each comma part keeps the text after " as ", so the
                // local name c is recorded, not b. Empty parts from a trailing comma are dropped.
                foreach (var part in m.Groups[1].Value.Split(',', StringSplitOptions.None))
                {
                    var name = part.Split(new[] { " as " }, StringSplitOptions.None).Last().Trim();
                    if (name.Length > 0) imported.Add(name);
                }
            }
            // Default imports such as import foo from record foo; namespace imports (import * as
            // ns) match neither pattern.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(src,
                @"import\s+(\w+)\s+from"))
            {
                imported.Add(m.Groups[1].Value);
            }
            foreach (var name in exported)
            {
                // The lookbehind skips member calls such as ns.name( and names that end a longer
                // identifier, so calls through a namespace object are never flagged. Each name is
                // reported at most once per file.
                if (!imported.Contains(name)
                    && System.Text.RegularExpressions.Regex.IsMatch(src,
                        @"(?<![\w.$])" + System.Text.RegularExpressions.Regex.Escape(name) + @"\s*\("))
                {
                    problems.Add(Path.GetFileName(file) + ":" + name);
                }
            }
        }
        return problems;
    }

    /// <summary>
    /// Seeds demo data when the known demo person is not present.
    /// </summary>
    private async Task EnsureSeededDataAsync()
    {
        // Check if seeded data exists by looking for a known test student (or person).
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand("SELECT COUNT(*) FROM persons p WHERE p.name = '\\u0639\\u062b\\u0628\\u062a\\u0627\\u0644\\u0644\\u0647 \\u0627\\u062d\\u0645\\u062f\\u062c\\u064f\\u0645\\u0644\\u06cc'", conn);
        // Any count above zero means the demo data is taken as present, so repeated calls seed at
        // most once while that person row exists.
        var existing = Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0);
        if (existing == 0)
        {
            // The seeder receives the id of the user on the current request, read through
            // _permissions from HttpContext.
            await _demoSeeder.SeedAsync(_permissions.GetUserId(HttpContext));
        }
    }

    // ------------------------------------------------------------------ //
    // Helpers
    // ------------------------------------------------------------------ //
    /// <summary>
    /// Returns the first fee plan for the year and grade, creating the
    /// regression fee item and plan when none exists.
    /// </summary>
    private async Task<int> EnsureTestFeePlanExistsAsync(int academicYearId, int gradeId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The lowest plan id for the year and grade wins, whatever its title, so an existing plan
        // is reused and nothing is created.
        await using var cmdExisting = new MySqlCommand(@"
            SELECT id FROM fee_plans
            WHERE academic_year_id = @ay AND grade_id = @gr
            ORDER BY id ASC LIMIT 1", conn);
        cmdExisting.Parameters.AddWithValue("@ay", academicYearId);
        cmdExisting.Parameters.AddWithValue("@gr", gradeId);

        var existingObj = await cmdExisting.ExecuteScalarAsync();
        // No row gives null and a NULL id gives DBNull; both fall through to creation.
        if (existingObj is not null && existingObj != DBNull.Value)
        {
            return Convert.ToInt32(existingObj);
        }

        // The fee item and plan statements share one transaction, so a failed plan insert also
        // undoes the fee item change.
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            // On a duplicate key the title is left as stored and is_active is set to 1, so an
            // existing REG-FEE item is reused and reactivated. CreateTestInstallmentsAsync later
            // finds it by this code.
            await using var cmdFee = new MySqlCommand(@"
                INSERT INTO fee_items (title, code)
                VALUES (N'رگرسیون شهریه', N'REG-FEE')
                ON DUPLICATE KEY UPDATE title = title, is_active = 1", conn, tx);
            await cmdFee.ExecuteNonQueryAsync();

            await using var cmd = new MySqlCommand(@"
                INSERT INTO fee_plans
                    (title, inst_amount, academic_year_id, grade_id)
                VALUES (N'رگرسیون شهریه', @amount, @ay, @gr)
                ON DUPLICATE KEY UPDATE
                    title = VALUES(title),
                    inst_amount = VALUES(inst_amount),
                    academic_year_id = VALUES(academic_year_id),
                    grade_id = VALUES(grade_id)",
                conn, tx);

            // inst_amount is 1,000,000; on a duplicate key every listed column is overwritten with
            // the values passed here.
            cmd.Parameters.AddWithValue("@amount", 1_000_000m);
            cmd.Parameters.AddWithValue("@ay", academicYearId);
            cmd.Parameters.AddWithValue("@gr", gradeId);
            await cmd.ExecuteNonQueryAsync();

            await tx.CommitAsync();
            return Convert.ToInt32(cmd.LastInsertedId);
        }
        catch
        {
            // Rollback then rethrow, so callers see the original exception and neither row from
            // this transaction remains.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns the student's latest fee contract id, or 0 when there is none.
    /// </summary>
    private async Task<int> GetStudentContractIdAsync(int studentId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The highest id is taken as the latest contract.
        await using var cmd = new MySqlCommand(
            "SELECT id FROM fee_contracts WHERE student_id = @s ORDER BY id DESC LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@s", studentId);
        var obj = await cmd.ExecuteScalarAsync();
        // 0 means no contract, both for no row (null) and a NULL id (DBNull).
        return obj is not null && obj != DBNull.Value ? Convert.ToInt32(obj) : 0;
    }

    /// <summary>
    /// Creates or updates the regression fee contract for the enrollment and returns its id.
    /// </summary>
    private async Task<int> EnsureTestContractAsync(int studentId, int enrollmentId, int userId)
    {
        // The plan is resolved first on its own connection and transaction, so it stays committed
        // even if the contract insert fails. A missing active year or grade throws
        // InvalidOperationException before any contract work.
        var planId = await EnsureTestFeePlanExistsAsync(
            await GetActiveAcademicYearIdAsync(),
            await GetActiveGradeIdAsync());

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // On a duplicate key the plan, total 1,000,000 and 3 installments are refreshed;
            // title, student and year keep their stored values. id = LAST_INSERT_ID(id) makes
            // MySQL report the existing row's id, so LastInsertedId is the contract id after both
            // insert and update.
            await using var cmd = new MySqlCommand(@"
                INSERT INTO fee_contracts
                    (enroll_id, student_id, academic_year_id, plan_id,
                     title, total_amount, installments_count)
                VALUES (@e, @s, @ay, @pl, N'رگرسیون شهریه', 1000000, 3)
                ON DUPLICATE KEY UPDATE
                    id = LAST_INSERT_ID(id),
                    plan_id = VALUES(plan_id),
                    total_amount = VALUES(total_amount),
                    installments_count = VALUES(installments_count)",
                conn, tx);
            cmd.Parameters.AddWithValue("@e", enrollmentId);
            cmd.Parameters.AddWithValue("@s", studentId);
            // The active year is queried again here, on a separate connection.
            cmd.Parameters.AddWithValue("@ay", await GetActiveAcademicYearIdAsync());
            cmd.Parameters.AddWithValue("@pl", planId);
            await cmd.ExecuteNonQueryAsync();

            await tx.CommitAsync();
            return Convert.ToInt32(cmd.LastInsertedId);
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Inserts three monthly regression installments for the contract.
    /// </summary>
    private async Task CreateTestInstallmentsAsync(int studentId, int contractId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The REG-FEE item must already exist, since EnsureTestFeePlanExistsAsync inserts it only
        // when it creates a plan. A missing row makes the scalar null and throws before any
        // installment is written.
        await using var cmdFee = new MySqlCommand(
            "SELECT id FROM fee_items WHERE code = 'REG-FEE' LIMIT 1", conn);
        var feeItemId = Convert.ToInt32(await cmdFee.ExecuteScalarAsync()
            ?? throw new InvalidOperationException("Regression fee_item not found."));

        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Rows get recv_num 1, 2 and 3, amount 333,333 each, and due dates today, one month
            // and two months ahead. AddMonths clamps to a month's last day. Rows are plain
            // inserts, so a second call adds three more.
            for (var i = 1; i <= 3; i++)
            {
                await using var cmd = new MySqlCommand(@"
                    INSERT INTO installments
                        (contract_id, student_id, fee_item_id, recv_num, amount,
                         due_date, is_active, b_not_receivable)
                    VALUES (@cid, @s, @fi, @recv, 333333,
                            @due, 1, 0)", conn, tx);
                cmd.Parameters.AddWithValue("@cid",  contractId);
                cmd.Parameters.AddWithValue("@s",    studentId);
                cmd.Parameters.AddWithValue("@fi",   feeItemId);
                cmd.Parameters.AddWithValue("@recv", i);
                cmd.Parameters.AddWithValue("@due",  DateTime.Today.AddMonths(i - 1));
                await cmd.ExecuteNonQueryAsync();
            }
            // All three rows commit together; a failure on any of them rolls back the earlier
            // ones.
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Resets the amount of up to the first three given installments to the regression value.
    /// </summary>
    private async Task FixZeroInstallmentAmountsAsync(List<int> installmentIds)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Only the first three ids in list order are touched, each set to 333,333 whatever its
            // current amount. With ids from GetInstallmentIdsAsync these are the lowest recv_num
            // rows. Unknown ids update nothing, and an empty list commits an empty transaction.
            foreach (var id in installmentIds.Take(3))
            {
                await using var cmd = new MySqlCommand(
                    "UPDATE installments SET amount = 333333 WHERE id = @id", conn, tx);
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Counts the receipts recorded for the student.
    /// </summary>
    private async Task<int> GetStudentReceiptsCountAsync(int studentId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Receipts are matched on person_id, so the student id is used as a person id here.
        await using var cmd = new MySqlCommand(
            "SELECT COUNT(*) FROM receipts WHERE person_id = @id", conn);
        cmd.Parameters.AddWithValue("@id", studentId);
        var obj = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(obj ?? 0);
    }

    /// <summary>
    /// Counts the student's active installments.
    /// </summary>
    private async Task<int> GetStudentInstallmentsCountAsync(int studentId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Rows whose is_active is not 1 are left out of the count.
        await using var cmd = new MySqlCommand(
            "SELECT COUNT(*) FROM installments WHERE student_id = @id AND is_active = 1", conn);
        cmd.Parameters.AddWithValue("@id", studentId);
        var obj = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(obj ?? 0);
    }

    /// <summary>
    /// Returns the id of the active academic year.
    /// </summary>
    private async Task<int> GetActiveAcademicYearIdAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // LIMIT 1 without ORDER BY, so with several active years the database picks one. With none
        // the scalar is null and InvalidOperationException is thrown; the grade, class and section
        // lookups below follow the same pattern.
        await using var cmd = new MySqlCommand(
            "SELECT id FROM academic_years WHERE is_active = 1 LIMIT 1", conn);
        var obj = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(obj ?? throw new InvalidOperationException("No active academic year."));
    }

    /// <summary>
    /// Returns the id of an active grade.
    /// </summary>
    private async Task<int> GetActiveGradeIdAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id FROM grades WHERE is_active = 1 LIMIT 1", conn);
        var obj = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(obj ?? throw new InvalidOperationException("No active grade."));
    }

    /// <summary>
    /// Returns the id of an active class.
    /// </summary>
    private async Task<int> GetActiveClassIdAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id FROM classes WHERE is_active = 1 LIMIT 1", conn);
        var obj = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(obj ?? throw new InvalidOperationException("No active class."));
    }

    /// <summary>
    /// Returns the id of an active section.
    /// </summary>
    private async Task<int> GetActiveSectionIdAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id FROM sections WHERE is_active = 1 LIMIT 1", conn);
        var obj = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(obj ?? throw new InvalidOperationException("No active section."));
    }

    /// <summary>
    /// Returns the student's active installment ids ordered by receipt number.
    /// </summary>
    private async Task<List<int>> GetInstallmentIdsAsync(int studentId)
    {
        var ids = new List<int>();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Ordering by recv_num lets callers pick installments by receipt number; a student with no
        // active rows gives an empty list.
        await using var cmd = new MySqlCommand(
            "SELECT id FROM installments WHERE student_id = @s AND is_active = 1 ORDER BY recv_num ASC", conn);
        cmd.Parameters.AddWithValue("@s", studentId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            ids.Add(reader.GetInt32(0));
        return ids;
    }

    /// <summary>
    /// Ensures the cash-box account exists and returns its id.
    /// </summary>
    private async Task<int> GetCashBoxAccountIdAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Inserts the account as a child of the account the SELECT finds by name. root_id is the
        // parent's root_id, or the parent's id when that is NULL (parent 5 with NULL root gives 5;
        // parent 7 with root 2 gives 2). No parent row means nothing is inserted; an existing row
        // by key is reactivated.
        await using var ensureCmd = new MySqlCommand(@"
            SET @name = N'صندوق';
            SET @code = '1001.0001';
            INSERT INTO accounts (name, code, account_type, model_type, financial_type, parent_id, root_id, is_group, is_active)
            SELECT @name, @code, 'BS', 'Account', 'DS', a.id, COALESCE(a.root_id, a.id), 0, 1
            FROM accounts a WHERE a.name = N'نقدی'
            LIMIT 1
            ON DUPLICATE KEY UPDATE is_active = 1",
            conn);
        await ensureCmd.ExecuteNonQueryAsync();

        // The id is read by name afterwards because the insert may have done nothing; with no
        // match the method returns 28.
        await using var cmd = new MySqlCommand("SELECT id FROM accounts WHERE name = N'صندوق' LIMIT 1", conn);
        var obj = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(obj ?? 28);
    }

    /// <summary>
    /// Returns the base currency id, or 1 when none is marked as base.
    /// </summary>
    private async Task<int> GetBaseCurrencyIdAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id FROM currencies WHERE is_base = 1 LIMIT 1", conn);
        var obj = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(obj ?? 1);
    }

    /// <summary>
    /// Returns the installment's amount, or 0 when it is not found.
    /// </summary>
    private async Task<decimal> GetInstallmentAmountAsync(int installmentId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT amount FROM installments WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", installmentId);
        var obj = await cmd.ExecuteScalarAsync();
        return Convert.ToDecimal(obj ?? 0m);
    }

    /// <summary>
    /// Returns the installment's remaining amount, or 0 when it is not found.
    /// </summary>
    private async Task<decimal> GetInstallmentRemainingAmountAsync(int installmentId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Reads the stored remaining_amount column as is; no payments are summed here.
        await using var cmd = new MySqlCommand(
            "SELECT remaining_amount FROM installments WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", installmentId);
        var obj = await cmd.ExecuteScalarAsync();
        return Convert.ToDecimal(obj ?? 0m);
    }
}
