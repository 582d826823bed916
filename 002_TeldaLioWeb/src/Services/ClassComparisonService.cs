/*
 * Builds a side-by-side comparison of the class sections in one school year, optionally narrowed
 * to one grade and one term. A single open connection serves every query in turn: the year name
 * and term label, then sections with their enrolled students, then all exam result rows for the
 * year grouped per student, then the grading settings. Each student's rows are resolved into
 * subject outcomes by GradingCalculator and pooled per section. From those pools come ranked
 * section summaries, the top five students of each section and per-section subject averages.
 */
using System.Data;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed class ClassComparisonService
{
    /// <summary>
    /// Connection source; every call opens its own connection and disposes it when the method ends.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    public ClassComparisonService(MelroliaConnectionFactory db) { _db = db; }

    /// <summary>
    /// gradeId only narrows which sections and students are loaded, while termId narrows which exam
    /// rows are read; a null for either means no narrowing on that side.
    /// </summary>
    public async Task<ClassComparisonDto> GetComparisonAsync(int yearId, int? gradeId, int? termId)
    {
        // All commands below share this one connection, so each reader has to be closed before the
        // next command runs on it.
        await using var cn = _db.CreateConnection();
        await cn.OpenAsync();

        // year name
        string? gradeName = null;
        await using (var c0 = cn.CreateCommand("SELECT اسم FROM دوره_تحصیلی WHERE شناسه=@y"))
        {
            c0.Parameters.AddWithValue("@y", yearId);
            var v = await c0.ExecuteScalarAsync();
            // An unknown year id ends the method with null despite the non-nullable return type,
            // so callers must check for it.
            if (v == null || v == DBNull.Value) return null!;
            gradeName = v.ToString();
        }

        // This default label stays when no term is given or when the term lookup finds no row.
        string termLabel = "کل دوره";
        if (termId.HasValue)
        {
            await using var c = cn.CreateCommand("SELECT عنوان FROM ترم WHERE شناسه=@t");
            c.Parameters.AddWithValue("@t", termId.Value);
            var v = await c.ExecuteScalarAsync();
            termLabel = v?.ToString() ?? termLabel;
        }

        // Sections in scope
        var sectionFilter = gradeId.HasValue
            ? "AND g.پایه_شناسه = @g"
            : string.Empty;
        // With a term, a row is kept when the exam's flag column is 0 or its term equals @tm;
        // without one, every term of the year is included.
        var termFilter = termId.HasValue
            ? "AND (re.آزمون_محور = 0 OR tf.ترم_شناسه = @tm OR tf.ترم_شناسه=@tm) "
            : "";

        // Preload sections & students
        var sectionInfo = new Dictionary<int, (string Name, string ClassName, string GradeName)>();
        // Keyed by student id, so a student returned twice keeps the last section read, whereas
        // sectionInfo uses TryAdd because the join repeats each section once per student.
        var studentSection = new Dictionary<int, (int SectionID, string FullName)>();
        // Only the fixed filter text is spliced into the SQL; the year and grade values always
        // travel as parameters.
        await using (var c = cn.CreateCommand($@"
            SELECT ش.شناسه, ش.نام, g.نام AS sectionName, g.پایه AS gradeName,
                   ع.شناسه AS stId, CONCAT(ع.نام_خانوادگی, ' ', ع.نام_اختصاص) AS fullName
            FROM بخش_حوزه ش
            INNER JOIN دوره_پایه g ON g.شناسه = ش.دوره_پایه_شناسه
            INNER JOIN دوره_تحصیلی y ON y.شناسه = g.دوره_تحصیلی_شناسه
            LEFT JOIN عضویت_حوزه ع ON ع.بخش_مقطع_شناسه = ش.شناسه
            WHERE y.شناسه = @y {sectionFilter}"))
        {
            c.Parameters.AddWithValue("@y", yearId);
            // @g is added exactly when sectionFilter references it.
            if (gradeId.HasValue) c.Parameters.AddWithValue("@g", gradeId.Value);
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var id = DbRows.Int(r, "شناسه");
                sectionInfo.TryAdd(id, (DbRows.Text(r, "نام"),
                    DbRows.Text(r, "sectionName"), DbRows.Text(r, "gradeName")));
                // The LEFT JOIN gives a section with no students one row with a null student id;
                // that section is still recorded here but is skipped later because its student
                // count is 0.
                if (!r.IsDBNull(r.GetOrdinal("stId")))
                    studentSection[DbRows.Int(r, "stId")] = (id, DbRows.Text(r, "fullName"));
            }
        }

        // Load results
        var sql = $@"
            SELECT ع.شناسه AS stId, ع.بخش_مقطع_شناسه AS secId,
                   م.شناسه AS lessonID, م.دارد AS lessonName,
                   ن.درصد, ن.نمره,
                   IF(ن.نمره IS NOT NULL, ن.نمره,
                      (COALESCE(re.از,0) * IF(re.مرتب_سازی=2, ن.درصد, ن.نمره) / 100
                       * IF(re.مرتب_سازی=2, 100, IFNULL(جز.حد_اعلا,100)) / 100))
                        AS finalPct,
                   ن.وضعیت, ن.وضعیت_نهایی_جدول_اصلی,
                   جز.شناسه AS eligID, جز.عنوان AS eligName,
                   جز.ترتیب, ن.درصد_مقسم, ن.فیلد_آزاد, ن.تاریخ, ن.غایب
            FROM `نتیجه_آزمون_ها` ن
            INNER JOIN عضویت_حوزه ع ON ن.`عضویت_حوزه_شناسه` = ع.شناسه AND `تصدیق_نمرات` = -1 AND `ایجاد_از_غیبت` = 0
            INNER JOIN اطلاعات_بارگزاری_امتحان جز ON ن.مجازی_شناسه = جز.شناسه
            INNER JOIN بارگذاری_آزمون ب ON جز.بارگذاری_آزمون_شناسه = ب.شناسه
            INNER JOIN آزمون re ON ب.آزمون_شناسه = re.شناسه
            INNER JOIN ترم tf ON re.ترم_شناسه = tf.شناسه
            INNER JOIN م ON م.شناسه = جز.درس_مجازی_شناسه
            INNER JOIN بخش_مقطع ش ON ع.بخش_مقطع_شناسه = ش.شناسه
            INNER JOIN دوره_پایه g ON ش.دوره_پایه_شناسه = g.شناسه
            INNER JOIN دوره_تحصیلی y ON g.دوره_تحصیلی_شناسه = y.شناسه
            WHERE y.شناسه = @y {termFilter} AND جز.واقعی_شناسه IS NULL
            ORDER BY ع.شناسه, جز.ترتیب";
        // The results query is not narrowed by grade, so with gradeId set it returns rows for
        // students outside scope; those are dropped because resolution loops only over
        // studentSection. ORDER BY keeps each student's list in round order.
        await using var cmd = cn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("@y", yearId);
        if (termId.HasValue) cmd.Parameters.AddWithValue("@tm", termId.Value);
        await using var r2 = await cmd.ExecuteReaderAsync();
        var stResults = new Dictionary<int, List<RawExamResult>>();
        while (await r2.ReadAsync())
        {
            var stId = DbRows.Int(r2, "stId");
            if (!stResults.TryGetValue(stId, out var list)) stResults[stId] = list = new List<RawExamResult>();
            int lid = DbRows.Int(r2, "lessonID");
            var lname = DbRows.Text(r2, "lessonName");
            // A null percentage stays null rather than becoming 0, leaving its treatment to the
            // grading calculator.
            decimal? pctVal = r2.IsDBNull(r2.GetOrdinal("درصد")) ? null : DbRows.Decimal(r2, "درصد");
            decimal finalPct = DbRows.Decimal(r2, "finalPct");
            decimal passPct = DbRows.Decimal(r2, "درصد_مقسم");
            bool absent = DbRows.Int(r2, "غایب") == 1;
            int round = DbRows.Int(r2, "ترتیب");
            string eligName = DbRows.Text(r2, "eligName");
            string notes = DbRows.Text(r2, "فیلد_آزاد");
            var susp = r2.IsDBNull(r2.GetOrdinal("وضعیت")) ? null : DbRows.Text(r2, "وضعیت");
            var pass = DbRows.Int(r2, "وضعیت_نهایی_جدول_اصلی") == 1;
            DateTime? dateCreated = r2.IsDBNull(r2.GetOrdinal("تاریخ")) ? null : DbRows.DateVal(r2, "تاریخ");
            // Marks are read as percentages, so each result is out of 100 with its pass mark scaled alike.
            list.Add(new RawExamResult(lid, lname, pctVal, 100m, passPct, absent,
                round, eligName, "", notes, susp, pass, dateCreated));
        }

        // Resolve per student; the results reader is closed first, since the settings read runs on
        // the same connection.
        await r2.CloseAsync();
        // Runs only after CloseAsync above; the year's settings supply the grading options and the
        // pass percent used for student totals.
        var opts = await TranscriptService.GetOrDefaultSettingAsync(cn, yearId);
        var gradingOpts = opts.ToOptions();
        var stSubjects = new Dictionary<int, List<SubjectOutcome>>();
        var stDisp = new List<(int SectionID, int StudentID, string Name, decimal Pct)>();
        foreach (var (stId, (secId, fullName)) in studentSection)
        {
            if (!stResults.TryGetValue(stId, out var raws)) continue;
            var outcomes = GradingCalculator.ResolveSubjects(raws, gradingOpts).ToList();
            // Students with no resolved outcomes are left out of the pools and the rankings, but
            // they are still counted in the section's student count below.
            if (outcomes.Count == 0) continue;
            if (!stSubjects.TryGetValue(secId, out var prev)) stSubjects[secId] = prev = new List<SubjectOutcome>();
            // Deferred outcomes are kept out of the section pool, yet ComputeTotals below still
            // receives every outcome of the student.
            prev.AddRange(outcomes.Where(o => !o.IsDeferred));
            var totals = GradingCalculator.ComputeTotals(outcomes, opts.PassPercent, null);
            stDisp.Add((secId, stId, fullName, totals.Percentage));
        }

        var sectionSummaries = new List<SectionSummary>();
        foreach (var (secId, (name, classN, gradeN)) in sectionInfo)
        {
            var cnt = studentSection.Count(kv => kv.Value.SectionID == secId);
            if (cnt == 0) continue;
            stSubjects.TryGetValue(secId, out var outs);
            // Averages subject outcomes, not student totals: outcomes of 80 and 60 for one student
            // and 90 for another give (80+60+90)/3 = 76.7.
            var sumAvg = outs is { Count: > 0 }
                ? Math.Round(outs.Average(o => o.Percentage), 1)
                : (decimal?)null;
            // The count is cast to decimal before multiplying so the rate is not cut by integer
            // division; 2 passed of 3 gives 66.7.
            var pr = outs is { Count: > 0 }
                ? Math.Round((decimal)outs.Count(o => o.IsPassed) * 100 / outs.Count, 1)
                : (decimal?)null;
            // Rank 0 is a placeholder, filled in once all sections are sorted.
            sectionSummaries.Add(new SectionSummary(secId, name, classN, gradeN, cnt, sumAvg, pr, 0));
        }

        // Sections without outcomes sort as -1, so they come last and still receive a rank.
        sectionSummaries = sectionSummaries.OrderByDescending(x => x.AvgPct ?? -1).ToList();
        // ranks[i] lines up with sectionSummaries[i] because both follow the same descending
        // order.
        var secRanks = GradingCalculator.CompetitionRanks(sectionSummaries.Select(x => x.AvgPct ?? -1).ToList());
        sectionSummaries = sectionSummaries.Select((x, i) => x with { Rank = secRanks[i] }).ToList();

        // Student rankings per section (top 5 each)
        var sectionToss = stDisp.GroupBy(x => x.SectionID)
            .SelectMany(g =>
            {
                // Equal percentages are ordered by name, and ranks are computed over the full
                // section before Take(5), so a shown rank reflects every student in it.
                var rows = g.OrderByDescending(x => x.Pct).ThenBy(x => x.Name).ToList();
                var list = rows.Select(x => x.Pct).ToList();
                var ranks = GradingCalculator.CompetitionRanks(list);
                return rows.Select((x, i) => new StudentRankRow(
                    x.SectionID, x.StudentID, x.Name, x.Pct, ranks[i]))
                    .Take(5);
            })
            .ToList();

        // Subject averages across sections
        var subjects = stSubjects.SelectMany(kv => kv.Value.Select(o => (SecID: kv.Key, O: o)))
            .GroupBy(x => (x.O.SubjectID, x.O.SubjectName, x.SecID))
            .Select(g => new SubjectAverage(g.Key.SubjectID, g.Key.SubjectName, g.Key.SecID,
                Math.Round(g.Average(x => x.O.Percentage), 1)))
            .OrderBy(x => x.SubjectName).ThenBy(x => x.SectionID)
            .ToList();

        // gradeName is non-null here because the null case returned early; the subject averages
        // above are grouped per subject and section and sorted by subject name, then by section
        // id.
        return new ClassComparisonDto(gradeName!, termLabel,
            sectionSummaries, sectionToss, subjects);
    }
}
