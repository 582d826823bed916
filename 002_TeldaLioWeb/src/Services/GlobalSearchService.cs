/*
 * Searches up to nine categories (students, guardians, accounts, receipts, journals, staff,
 * subjects, items, supply invoices), and a flag in SearchAccess switches each one on. SearchAsync
 * trims the query and builds plain, prefix and normalized LIKE patterns. It then runs one query
 * per enabled category, in a fixed order, on a single connection, and caps each at MaxPerCategory
 * rows. Students and receipts are narrowed to the caller's allowed sections, and guardians are
 * narrowed through their students' enrollments. Each row becomes a SearchResultItem with a label,
 * icon, id, title, subtitle and link, and the returned list is grouped by category in query order.
 */
namespace TeldaLio.Web.Services;

using System.Security.Claims;
using TeldaLio.Web.Data;
using MySqlConnector;

/// <summary>
/// Global search. MySQL — separate parameter set per query (<see cref="MySqlCommand"/> does not publish
/// parameters for reuse).
/// </summary>
public sealed class GlobalSearchService
{
    private readonly MelroliaConnectionFactory _db;

    public GlobalSearchService(MelroliaConnectionFactory db) => _db = db;

    private const int MaxPerCategory = 5;

    public async Task<IReadOnlyList<SearchResultItem>> SearchAsync(string q, SearchAccess access)
    {
        // Queries shorter than two characters after trimming return an empty list before any
        // connection is opened, e.g. " a " trims to "a" and yields nothing.
        if (string.IsNullOrWhiteSpace(q) || q.Trim().Length < 2) return [];
        var term = q.Trim();
        // The normalized form feeds @nlike, which is matched against columns wrapped by
        // ArabicSearch.SqlNormalized or by the inline REPLACE calls.
        var norm = ArabicSearch.Normalize(term);
        var results = new List<SearchResultItem>();
        // One connection serves every category; each reader is disposed at the end of its block
        // before the next command runs, because a MySQL connection allows only one open reader at
        // a time.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var allowedSecs = access.AllowedSections;
        // De-duplicated, sorted ids are joined into a literal IN list, e.g. {2005, 2003, 2005}
        // becomes "2003,2005"; a null or empty collection gives null here.
        var sectionList = allowedSecs is { Count: > 0 }
            ? string.Join(",", allowedSecs.Distinct().OrderBy(x => x))
            : null;

        // Every command gets its own copy of all six parameters, whether or not its SQL uses them.
        // For term "ab": @like is "%ab%", @nlike wraps the normalized term the same way, @prefix
        // is "ab%" and @exact is "ab".
        void AddMySqlPatterns(MySqlCommand cmd)
        {
            cmd.Parameters.AddWithValue("@like", "%" + term + "%");
            cmd.Parameters.AddWithValue("@nlike", "%" + norm + "%");
            cmd.Parameters.AddWithValue("@prefix", term + "%");
            // One year before today's date, so the receipt search only reaches payments from the
            // last twelve months.
            cmd.Parameters.AddWithValue("@sdate", DateTime.Today.AddMonths(-12));
            cmd.Parameters.AddWithValue("@exact", term);
            cmd.Parameters.AddWithValue("@n", MaxPerCategory);
        }

        // The section number is course_id plus 2000, so course 5 matches section 2005.
        // Students with no enrollment row have a NULL course and never pass this filter when
        // sections are restricted. Student and receipt searches share it.
        var secFilter = access.AllowedSections != null
            ? (sectionList != null ? $"AND (CAST(o.course_id AS SIGNED)+2000) IN ({sectionList})" : "AND 1=0")
            : "";

        // secFilter has three outcomes: empty when AllowedSections is null (no limit), an IN
        // filter when it has ids, and "AND 1=0", which matches no rows, when it is empty.
        if (access.Students)
        {
            // Enrollments and users are left-joined only so the section filter can read
            // o.course_id. Students match on national_code, adad_moadel, normalized first name, or
            // last name after two character replacements. Deleted students are excluded.
            await using var stuCmd = new MySqlCommand($"""
                SELECT s.user_id, s.first_name, s.father_name, s.last_name, s.status
                FROM students s
                LEFT JOIN student_enrollments se ON se.student_id=s.user_id
                LEFT JOIN users o ON se.student_id=o.user_id
                WHERE s.status != 'Deleted'
                  AND (s.national_code LIKE @like OR s.adad_moadel LIKE @like
                       OR {ArabicSearch.SqlNormalized("s.first_name")} LIKE @nlike
                       OR REPLACE(REPLACE(s.last_name,'ك','ک'),'ي','ی') LIKE @nlike)
                  {secFilter}
                ORDER BY s.first_name, s.last_name LIMIT @n
                """, conn);
            AddMySqlPatterns(stuCmd);
            await using var r = await stuCmd.ExecuteReaderAsync();
            // The subtitle is the father name, then " — " and the last name only when the last
            // name is non-empty, then the status label from StudentStatusAr.
            while (await r.ReadAsync())
                results.Add(new("دانش‌آموز", "📋",
                    r.GetInt32(0).ToString(),
                    r.GetString(1),
                    r.GetString(2) + (r.GetString(3).Length > 0 ? " — " + r.GetString(3) : "") + " — " + StudentStatusAr(r.GetString(4)),
                    $"/students/details/{r.GetInt32(0)}"));
        }

        if (access.Guardians)
        {
            // Guardians carry no section of their own. They pass only if some enrollment lists
            // them as guardian and that student's course maps into an allowed section. Null
            // sections add no filter, and an empty set adds "AND 1=0".
            string gSectionFilter = access.AllowedSections == null ? "" : sectionList != null
                ? $"AND EXISTS (SELECT 1 FROM student_enrollments se2 JOIN users o2 ON se2.student_id=o2.user_id WHERE se2.guardian_id=g.user_id AND (CAST(o2.course_id AS SIGNED)+2000) IN ({sectionList}))"
                : "AND 1=0";
            await using var stuCmd = new MySqlCommand($"""
                SELECT g.user_id, g.name, g.mobile
                FROM guardians g
                WHERE g.status != 'Deleted'
                  AND (g.name LIKE @like OR g.email LIKE @like
                       OR {ArabicSearch.SqlNormalized("g.name")} LIKE @nlike)
                  {gSectionFilter}
                ORDER BY g.name LIMIT @n
                """, conn);
            AddMySqlPatterns(stuCmd);
            await using var r = await stuCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                results.Add(new("سرپرست", "👨‍👩‍👧",
                    r.GetInt32(0).ToString(),
                    r.GetString(1),
                    "📱 " + r.GetString(2),
                    $"/guardians/details/{r.GetInt32(0)}"));
        }

        if (access.Accounts)
        {
            // Accounts match only on the normalized username. There is no ORDER BY, so the
            // database decides which matching rows fill the limit.
            await using var stuCmd = new MySqlCommand(
                "SELECT user_id, username, role FROM users WHERE " + ArabicSearch.SqlNormalized("username") + " LIKE @nlike LIMIT @n", conn);
            AddMySqlPatterns(stuCmd);
            await using var r = await stuCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                results.Add(new("کاربر", "🔐",
                    r.GetInt32(0).ToString(),
                    r.GetString(1),
                    AccountTypeAr(r.GetString(2)),
                    $"/users/details/{r.GetInt32(0)}"));
        }

        if (access.Receipts)
        {
            // The receipt number is cast to text so it can be matched with @like. Results are
            // newest payment first. secFilter works here because users is joined under the same
            // alias o.
            await using var stuCmd = new MySqlCommand($"""
                SELECT tf.transaction_id, tf.receipt_number, tf.payment_date, st.first_name, st.father_name, st.last_name
                FROM transaction_fees tf
                JOIN students st ON tf.student_id=st.user_id
                LEFT JOIN users o ON st.user_id=o.user_id
                WHERE CAST(tf.receipt_number AS CHAR) LIKE @like
                  AND tf.payment_date >= @sdate
                  {secFilter}
                ORDER BY tf.payment_date DESC LIMIT @n
                """, conn);
            AddMySqlPatterns(stuCmd);
            await using var r = await stuCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // The title is the student's first name. The subtitle is the payment date as
                // yyyy/MM/dd followed by the last name from column 5.
                var name = r.GetString(3);
                var dt = r.GetDateTime(2);
                var date = dt.ToString("yyyy/MM/dd");
                results.Add(new("رسید", "💳",
                    r.GetInt32(0).ToString(),
                    name,
                    "📅 " + date + " — " + r.GetString(5),
                    $"/fees/receipt/{r.GetInt32(0)}"));
            }
        }

        if (access.Journals)
        {
            // Journals match only by number prefix, so "12" finds "123" but not "512".
            await using var stuCmd = new MySqlCommand("""
                SELECT j.journal_id, j.journal_date, j.journal_number, j.description
                FROM journals j
                WHERE j.journal_number LIKE @prefix
                ORDER BY j.journal_date DESC LIMIT @n
                """, conn);
            AddMySqlPatterns(stuCmd);
            await using var r = await stuCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // A NULL description becomes empty. Text longer than 40 characters is cut, e.g. a
                // 50-character description shows its first 40 characters plus "...".
                var desc = r.IsDBNull(r.GetOrdinal("description")) ? "" : r.GetString("description");
                var d = r.GetDateTime(1); var date = d.ToString("yyyy/MM/dd");
                results.Add(new("ژورنال", "📒",
                    r.GetInt32(0).ToString(),
                    r.GetString(2),
                    $"📅 {date} — " + (desc.Length > 40 ? desc[..40] + "..." : desc),
                    $"/journals/details/{r.GetInt32(0)}"));
            }
        }

        if (access.Staff)
        {
            await using var stuCmd = new MySqlCommand($"""
                SELECT user_id, name, type, mobile
                FROM staff
                WHERE status != 'Deleted'
                  AND (name LIKE @like OR {ArabicSearch.SqlNormalized("name")} LIKE @nlike
                       OR mobile LIKE @like OR email LIKE @like)
                ORDER BY name LIMIT @n
                """, conn);
            AddMySqlPatterns(stuCmd);
            await using var r = await stuCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // The type code is looked up in StaffLoadService.TypeNames; a code that is not
                // found is shown as stored.
                var typeAr = TeldaLio.Web.Services.School.StaffLoadService.TypeNames.GetValueOrDefault(r.GetString("type"), r.GetString("type"));
                results.Add(new("کارمند", "👨‍💼",
                    r.GetInt32(0).ToString(),
                    r.GetString(1),
                    "📱 " + r.GetString(3) + " — " + typeAr,
                    $"/staff/details/{r.GetInt32(0)}"));
            }
        }

        // ── Subjects ──────────────────────────────────────────────────────
        if (access.Subjects)
        {
            // Subjects match title or code anywhere, or the normalized title. An is_active of 1
            // shows the active label, and any other value shows the inactive one.
            await using var stuCmd = new MySqlCommand($"""
                SELECT subject_id, title, code, is_active FROM subjects
                WHERE (title LIKE @like OR code LIKE @like
                       OR {ArabicSearch.SqlNormalized("title")} LIKE @nlike)
                ORDER BY title LIMIT @n
                """, conn);
            AddMySqlPatterns(stuCmd);
            await using var r = await stuCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                results.Add(new("درس", "📚",
                    r.GetInt32(0).ToString(),
                    r.GetString(1),
                    "کد: " + r.GetString(2) + " — " + (r.GetInt32(3) == 1 ? "فعال" : "غیرفعال"),
                    $"/subjects/edit/{r.GetInt32(0)}"));
        }

        // ── Items ─────────────────────────────────────────────────────────
        if (access.Items)
        {
            // Raw item names match only by prefix, while the normalized name matches anywhere. The
            // link opens the item-out page with itemId in the query string.
            await using var stuCmd = new MySqlCommand($"""
                SELECT item_id, item_name, unit_type, available_quantity FROM items
                WHERE (item_name LIKE @prefix OR {ArabicSearch.SqlNormalized("item_name")} LIKE @nlike)
                ORDER BY item_name LIMIT @n
                """, conn);
            AddMySqlPatterns(stuCmd);
            await using var r = await stuCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var unitType = r.GetString(2);
                results.Add(new("قلم", "📦",
                    r.GetInt32(0).ToString(),
                    r.GetString(1),
                    "واحد: " + (unitType.Length > 0 ? unitType : "—") + " — مانده: " + r.GetString(3),
                    $"/items/out?itemId={r.GetInt32(0)}"));
            }
        }

        // ── Invoices ──────────────────────────────────────────────────────
        if (access.Invoices)
        {
            // Invoices match the invoice number or the student's first or last name, newest
            // invoice first.
            await using var stuCmd = new MySqlCommand($"""
                SELECT si.invoice_id, si.invoice_number, si.status, si.invoice_date, si.net_amount,
                       s.first_name, s.last_name
                FROM school_supply_invoices si
                JOIN students s ON s.user_id = si.student_id
                WHERE (si.invoice_number LIKE @like
                       OR {ArabicSearch.SqlNormalized("s.first_name")} LIKE @nlike
                       OR REPLACE(REPLACE(s.last_name,'ك','ک'),'ي','ی') LIKE @nlike)
                ORDER BY si.invoice_date DESC LIMIT @n
                """, conn);
            AddMySqlPatterns(stuCmd);
            await using var r = await stuCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Status codes 1 to 4 map to fixed labels, and any other value shows a dash.
                var statusAr = r.GetInt32(2) switch { 1 => "ثبت", 2 => "تسویه جزئی", 3 => "تسویه کامل", 4 => "لغو", _ => "—" };
                results.Add(new("فاکتور", "🧾",
                    r.GetInt32(0).ToString(),
                    r.GetString(1) + " — " + statusAr,
                    $"{r.GetString(5)} {r.GetString(6)} — {r.GetDateTime(3):yyyy/MM/dd} — {r.GetDecimal(4):N0}",
                    $"/supply-invoices/details/{r.GetInt32(0)}"));
            }
        }

        return results;
    }

    /// <summary>
    /// Maps a stored student status to its display label; an unknown status is returned unchanged.
    /// </summary>
    private static string StudentStatusAr(string s) => s switch
    {
        "Graduated" => "فارغ‌التحصیل",
        "Active" => "فعال",
        "Suspended" => "تعلیق‌شده",
        "Withdrawn" => "انصراف",
        _ => s
    };
    /// <summary>
    /// Same pattern for account roles: the four known roles get labels, and anything else passes
    /// through as stored.
    /// </summary>
    private static string AccountTypeAr(string t) => t switch
    {
        "Admin" => "مدیر",
        "Staff" => "کارمند",
        "Guardian" => "سرپرست",
        "Student" => "دانش‌آموز",
        _ => t
    };
}
/// <summary>
/// One search hit: Type is the category label, Id is the row key as text, Sub is the secondary line
/// and Url the detail link.
/// </summary>
public sealed record SearchResultItem(string Type, string Icon, string Id, string Title, string Sub, string Url);

/// <summary>
/// What the caller may see in a search: one flag per category, and the sections it is limited to
/// (null for no limit, empty for none).
/// </summary>
public sealed record SearchAccess(
    bool Students, bool Guardians, bool Accounts, bool Receipts, bool Journals,
    bool Staff, bool Subjects, bool Items, bool Invoices, IReadOnlyCollection<int>? AllowedSections);
