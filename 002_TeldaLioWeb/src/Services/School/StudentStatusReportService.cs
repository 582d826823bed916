/*
 * Builds tabular student status reports for one academic year, which can be narrowed by class,
 * section, name search and a set of permitted sections. GetAsync checks the report kind, opens a
 * single connection and resolves the year name. It then hands the open connection to one builder
 * per kind. Each builder calls EnrollmentFilter and Bind on the same connection, then returns a
 * StatusReport whose row dictionaries are keyed by the Key of its StatusReportColumn list. The
 * promotion and completion sheets also take pass or fail outcomes from TranscriptService and keep
 * only the enrolled students whose outcome matches.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// جداول حالات الطلبة: الناجحون، المكملون، المنقولون، الملتحقون، المتسربون، والطلبة حسب الصف.
/// تُجمَع من الخادم حتى يخرج الملف هو نفس ما تعرضه الشاشة.
/// </summary>
public sealed class StudentStatusReportService(MelroliaConnectionFactory db, TranscriptService transcripts)
{
    /// <summary>عنوان الورقة بحسب النوع.</summary>
    public static readonly IReadOnlyDictionary<string, string> Titles = new Dictionary<string, string>
    {
        ["transferred"] = "جدول أسماء الطلبة المنقولين",
        ["created"] = "الطلبة الملتحقين بلأول مرة",
        ["promotion"] = "جدول أسماء الطلبة الناجحين",
        ["completion"] = "جدول أسماء الطلبة المكملين",
        ["dropped"] = "جدول الطلبة المتسربين",
        ["class_summary"] = "الطلبة حسب الصف",
    };

    public async Task<StatusReport> GetAsync(string kind, int yearId, int? classId, int? sectionId, string? q,
        IReadOnlyCollection<int>? allowedSections)
    {
        // An unknown kind fails here, before any connection is opened, so the keys of Titles are
        // also the full set of accepted kinds.
        if (!Titles.TryGetValue(kind, out var title)) throw new InvalidOperationException("unknown status report kind");

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        // If the year id does not exist, the lookup returns null and the call throws, so no
        // builder ever runs for a missing year.
        var yearName = await ScalarTextAsync(conn, "SELECT year_name FROM academic_years WHERE year_id=@y",
            ("@y", yearId)) ?? throw new InvalidOperationException("AcademicYears.NotFound");

        // "promotion" and "completion" have no arm of their own and fall through to the default
        // ResultsAsync arm. Any new key added to Titles would also land there unless it gets its
        // own arm.
        return kind switch
        {
            "transferred" => await TransferredAsync(conn, title, yearId, yearName, classId, sectionId, q, allowedSections),
            "created" or "dropped" => await EnrollmentListAsync(conn, kind, title, yearId, yearName, classId, sectionId, q, allowedSections),
            "class_summary" => await ByClassAsync(conn, title, yearId, yearName, classId, sectionId, allowedSections),
            _ => await ResultsAsync(conn, kind, title, yearId, yearName, classId, sectionId, q, allowedSections),
        };
    }

    // ----- المنقولين: من جدول الانتقال نفسه (يحمل الجهة والتاريخ والسبب).
    private static async Task<StatusReport> TransferredAsync(DbConnection conn, string title, int yearId, string yearName,
        int? classId, int? sectionId, string? q, IReadOnlyCollection<int>? allowed)
    {
        // The filter fragments all begin with AND, which is why the query opens its WHERE clause
        // with 1=1.
        var (filter, ps) = EnrollmentFilter(classId, sectionId, q, allowed);
        // The join to enrollment_events limits the rows to students who have an enrollment record
        // in the requested year. The class, section and permission filters act on that enrollment
        // row, not on the transfer row.
        await using var cmd = conn.CreateCommand($"""
            SELECT tr.transfer_date, s.student_fullname, s.student_birth_date, tr.from_source, tr.from_id, tr.transfer_reason
            FROM students_transfer tr
            INNER JOIN students s ON s.student_id = tr.student_id
            INNER JOIN enrollment_events ee ON ee.student_id = s.student_id AND ee.year_id = @y
            WHERE 1=1 {filter}
            ORDER BY tr.transfer_date ASC, s.student_fullname;
            """);
        Bind(cmd, ps, yearId);

        var rows = new List<Dictionary<string, object?>>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            rows.Add(new Dictionary<string, object?>
            {
                ["date"] = r.IsDBNull(0) ? "" : r.GetDateTime(0).ToString("yyyy-MM-dd"),
                ["full_name"] = DbRows.Text(r, "student_fullname"),
                ["birth_date"] = DbRows.Text(r, "student_birth_date"),
                ["from_source"] = DbRows.Text(r, "from_source"),
                ["from_id"] = DbRows.Text(r, "from_id"),
                ["reason"] = DbRows.Text(r, "transfer_reason"),
            });

        return new StatusReport("transferred", title, yearName, [
            new StatusReportColumn("date", "تاريخ الانتقال"),
            new StatusReportColumn("full_name", "اسم الطالب واسم الاب"),
            new StatusReportColumn("birth_date", "تاريخ الولادة"),
            new StatusReportColumn("from_source", "الجهة المنقول منها"),
            new StatusReportColumn("from_id", "رقم الجهة"),
            new StatusReportColumn("reason", "سبب الانتقال"),
        ], rows, null);
    }

    // ----- الملتحقين والمتسربين: من سجل التسجيل في العام.
    private static async Task<StatusReport> EnrollmentListAsync(DbConnection conn, string kind, string title, int yearId, string yearName,
        int? classId, int? sectionId, string? q, IReadOnlyCollection<int>? allowed)
    {
        var (filter, ps) = EnrollmentFilter(classId, sectionId, q, allowed);
        // "created" dates a row by when enrollment started, "dropped" by when it ended; a row
        // without that date is not on the sheet.
        var dateExpr = kind == "created" ? "ee.enroll_start_date" : "ee.enroll_end_date";
        await using var cmd = conn.CreateCommand($"""
            SELECT s.student_fullname, s.student_birth_date, c.class_ar_name, sec.section_ar_name, s.student_gender,
                   {dateExpr} AS event_date, ee.enroll_notes
            FROM students s
            INNER JOIN enrollment_events ee ON ee.student_id = s.student_id AND ee.year_id = @y
            INNER JOIN classes c ON c.class_id = ee.class_id
            INNER JOIN sections sec ON sec.section_id = ee.section_id
            WHERE {dateExpr} IS NOT NULL {filter}
            ORDER BY sec.section_ar_name, s.student_fullname;
            """);
        Bind(cmd, ps, yearId);

        var rows = new List<Dictionary<string, object?>>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            rows.Add(new Dictionary<string, object?>
            {
                ["full_name"] = DbRows.Text(r, "student_fullname"),
                ["birth_date"] = DbRows.Text(r, "student_birth_date"),
                ["class"] = DbRows.Text(r, "class_ar_name"),
                ["section"] = DbRows.Text(r, "section_ar_name"),
                ["gender"] = GenderLabel(DbRows.Text(r, "student_gender")),
                ["date"] = r.IsDBNull(r.GetOrdinal("event_date")) ? "" : r.GetDateTime(r.GetOrdinal("event_date")).ToString("yyyy-MM-dd"),
                ["reason"] = DbRows.Text(r, "enroll_notes"),
            });

        return new StatusReport(kind, title, yearName, [
            new StatusReportColumn("full_name", "اسم الطالب واسم الاب"),
            new StatusReportColumn("birth_date", "تاريخ الولادة"),
            new StatusReportColumn("class", "الصف"),
            new StatusReportColumn("section", "الشعبة"),
            new StatusReportColumn("gender", "الجنس"),
            new StatusReportColumn("date", kind == "created" ? "السنة" : "تاريخ الترك"),
            new StatusReportColumn("reason", "ملاحظات"),
        ], rows, null);
    }

    // ----- الناجحون والإكمال: من التقييم النهائي في العام.
    private async Task<StatusReport> ResultsAsync(DbConnection conn, string kind, string title, int yearId, string yearName,
        int? classId, int? sectionId, string? q, IReadOnlyCollection<int>? allowed)
    {
        // Completion also accepts students whose status is Deferred, so both outcomes appear on
        // the completion sheet.
        var want = kind == "promotion" ? FinalStatus.Passed : FinalStatus.Completion;
        // The results are fetched only by year, class and section. The name search and the
        // permitted sections are applied afterwards by the SQL join, so a student appears only if
        // both sources include them.
        var evaluated = await transcripts.GetFinalResultsAsync(yearId, classId, sectionId);
        var matching = evaluated
            .Where(x => x.Result.Status == want || (want == FinalStatus.Completion && x.Result.Status == FinalStatus.Deferred))
            .ToDictionary(x => x.StudentID);

        var rows = new List<Dictionary<string, object?>>();
        // When no student has the wanted status, the database is not queried at all and the sheet
        // is returned with no rows.
        if (matching.Count > 0)
        {
            var (filter, ps) = EnrollmentFilter(classId, sectionId, q, allowed);
            await using var cmd = conn.CreateCommand($"""
                SELECT s.student_id, s.student_fullname, s.student_birth_date, c.class_ar_name, sec.section_ar_name
                FROM students s
                INNER JOIN enrollment_events ee ON ee.student_id = s.student_id AND ee.year_id = @y
                INNER JOIN classes c ON c.class_id = ee.class_id
                INNER JOIN sections sec ON sec.section_id = ee.section_id
                WHERE 1=1 {filter}
                ORDER BY sec.section_ar_name, s.student_fullname;
                """);
            Bind(cmd, ps, yearId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Enrolled students without a matching result are skipped, so the SQL ordering by
                // section and name decides the row order.
                if (!matching.TryGetValue(DbRows.Int(r, "student_id"), out var res)) continue;
                rows.Add(new Dictionary<string, object?>
                {
                    ["full_name"] = DbRows.Text(r, "student_fullname"),
                    ["birth_date"] = DbRows.Text(r, "student_birth_date"),
                    ["class"] = DbRows.Text(r, "class_ar_name"),
                    ["section"] = DbRows.Text(r, "section_ar_name"),
                    ["failed"] = res.Result.FailedAfter,
                    ["failed_subjects"] = string.Join("، ", res.Result.FailedSubjectsAfter.Concat((res.Result.DeferredSubjects ?? []).Select(n => n + " (مؤجل)"))),
                    ["average"] = Math.Round(res.Item2, 2),
                });
            }
        }

        return new StatusReport(kind, title, yearName, [
            new StatusReportColumn("full_name", "اسم الطالب واسم الاب"),
            new StatusReportColumn("birth_date", "تاريخ الولادة"),
            new StatusReportColumn("class", "الصف"),
            new StatusReportColumn("section", "الشعبة"),
            new StatusReportColumn("failed", "عدد المواد الراسب بها"),
            new StatusReportColumn("failed_subjects", "أسماء المواد الراسب بها"),
            new StatusReportColumn("average", "المعدل")
        ], rows,
        Note: "الممتازون بحسب أمر وزارة التربية 5934 في 17/5/2021 للصفوف (الثاني عشر، السادس، التاسع، الثالث المتوسط)، وأمر وزارة التعليم العالي 1942 في 30/12/2020 والرسالة 4413 في 1/2/2021 لصفي الإنساني والعلمي الثاني عشر");
    }

    // ----- تسلسل الصفوف ومجموع الذكور والإناث: ذكور/إناث/مجموع لكل صف وشعبة.
    private static async Task<StatusReport> ByClassAsync(DbConnection conn, string title, int yearId, string yearName,
        int? classId, int? sectionId, IReadOnlyCollection<int>? allowed)
    {
        // The name search is deliberately passed as null, so this summary ignores q even when the
        // caller supplies one.
        var (filter, ps) = EnrollmentFilter(classId, sectionId, null, allowed);
        await using var cmd = conn.CreateCommand($"""
            SELECT c.class_ar_name, sec.section_ar_name,
                   SUM(s.student_gender IN ('ذكر','M')) AS males,
                   SUM(s.student_gender IN ('أنثى','F')) AS females,
                   COUNT(*) AS total
            FROM students s
            INNER JOIN enrollment_events ee ON ee.student_id = s.student_id AND ee.year_id = @y
            INNER JOIN classes c ON c.class_id = ee.class_id
            INNER JOIN sections sec ON sec.section_id = ee.section_id
            WHERE 1=1 {filter}
            GROUP BY c.class_id, c.class_ar_name, sec.section_id, sec.section_ar_name
            ORDER BY c.class_grade, c.class_sequence, sec.section_ar_name;
            """);
        Bind(cmd, ps, yearId);

        var rows = new List<Dictionary<string, object?>>();
        long males = 0, females = 0, total = 0;
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // The aggregate values are converted to long whatever numeric type the driver returns,
            // so they can be added into the running totals.
            var m = Convert.ToInt64(r["males"]);
            var f = Convert.ToInt64(r["females"]);
            var t = Convert.ToInt64(r["total"]);
            males += m; females += f; total += t;
            rows.Add(new Dictionary<string, object?>
            {
                ["class"] = DbRows.Text(r, "class_ar_name"),
                ["section"] = DbRows.Text(r, "section_ar_name"),
                ["males"] = m,
                ["females"] = f,
                ["total"] = t,
            });
        }

        // A grand-total row is appended only when there are at least two groups. For example,
        // sections of 10 and 12 students produce a third row of 22, while a single section gets no
        // duplicate total row.
        if (rows.Count > 1)
            rows.Add(new Dictionary<string, object?>
            {
                ["class"] = "المجموع",
                ["section"] = "",
                ["males"] = males,
                ["females"] = females,
                ["total"] = total,
            });

        return new StatusReport("class_summary", title, yearName, [
            new StatusReportColumn("class", "الصف"),
            new StatusReportColumn("section", "الشعبة"),
            new StatusReportColumn("males", "ذكور"),
            new StatusReportColumn("females", "اناث"),
            new StatusReportColumn("total", "المجموع")
        ], rows, "أعداد الذكور والإناث لكل صف وشعبة في العام المحدد");
    }

    /// <summary>شرط التقييد إلى صف/شعبة/بحث/الشعب المسموح بها. تُرجع الجزء والمعاملات.</summary>
    private static (string Filter, List<(string Name, object Value)> Params) EnrollmentFilter(
        int? classId, int? sectionId, string? q, IReadOnlyCollection<int>? allowed)
    {
        var conds = new List<string>();
        var ps = new List<(string, object)>();
        // Each condition adds its own named parameter, and @y is left to Bind so that every query
        // shares it.
        if (classId.HasValue) { conds.Add("AND ee.class_id = @class"); ps.Add(("@class", classId.Value)); }
        if (sectionId.HasValue) { conds.Add("AND ee.section_id = @sec"); ps.Add(("@sec", sectionId.Value)); }
        if (!string.IsNullOrWhiteSpace(q))
        {
            conds.Add("AND s.student_fullname LIKE @q");
            // The search is trimmed and wrapped in wildcards, so " Ali " matches any full name
            // that contains "Ali".
            ps.Add(("@q", "%" + q.Trim() + "%"));
        }
        if (allowed is not null)
            conds.Add(allowed.Count == 0 ? "AND 1=0" : $"AND ee.section_id IN ({string.Join(",", allowed)})");
        return (string.Join(" ", conds), ps);
    }

    private static void Bind(DbCommand cmd, List<(string Name, object Value)> ps, int yearId)
    {
        // @y is bound on every command because every builder's query joins enrollment_events on
        // @y.
        cmd.Parameters.AddWithValue("@y", yearId);
        foreach (var (name, value) in ps) cmd.Parameters.AddWithValue(name, value);
    }

    private static async Task<string?> ScalarTextAsync(DbConnection conn, string sql, (string Name, object Value) p)
    {
        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue(p.Name, p.Value);
        var v = await cmd.ExecuteScalarAsync();
        // Both a missing row and a SQL NULL map to null, which GetAsync treats as a year that was
        // not found.
        return v is null or DBNull ? null : v.ToString();
    }

    /// <summary>
    /// Maps English codes and Arabic words to the Arabic labels. Any other value, including null,
    /// is passed through unchanged.
    /// </summary>
    private static string? GenderLabel(string? g) => g switch
    {
        "M" or "Male" or "ذكر" => "ذكر",
        "F" or "Female" or "أنثى" => "أنثى",
        _ => g
    };
}

/// <summary>
/// Columns sets the display order and labels, and each row dictionary is read by the column Key
/// values. Note is optional text shown with the sheet and is null for the enrollment and transfer
/// sheets.
/// </summary>
public sealed record StatusReport(string Kind, string Title, string YearName,
    IReadOnlyList<StatusReportColumn> Columns,
    IReadOnlyList<Dictionary<string, object?>> Rows,
    string? Note);

public sealed record StatusReportColumn(string Key, string Label);
