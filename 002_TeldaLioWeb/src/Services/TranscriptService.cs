/*
 * Builds one student's transcript, a class-wide transcript grid and annual final results from
 * stored exam results, and reads and saves the grading and print settings for each academic year.
 * Raw result rows are loaded either for one student or for a class, section or grade scope. They
 * are scored by Grade with that year's settings, which come from GetOrDefaultSettingAsync, and
 * students are ranked by percentage with competition ranking. A term transcript goes through
 * GradingCalculator, and an annual one goes through IraqiGradingEngine round evaluation. Each
 * public method opens its own connection and passes it to the static helpers, which all need it
 * already open.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// خدمة توليد الاستمارات الرسمية وإعدادات الرؤوس والتذييلات.
/// Service for generating official transcript forms and template settings.
/// </summary>
public sealed class TranscriptService
{
    /// <summary>
    /// Connection factory used to open a new connection for each public call, so no connection is
    /// kept on the instance between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    // Enrollment statuses counted for class transcripts and ranking
    public const string CountedEnrollmentStatuses = "('Active','Registered','Promoted','Graduated','Completed')";
    /// <summary>
    /// Allowed values for the second-round mode: SaveSettingAsync accepts only these two or null,
    /// and reading a setting maps any stored value other than ExamOnly to WithCoursework.
    /// </summary>
    public const string Round2WithCoursework = "WithCoursework";
    public const string Round2ExamOnly = "ExamOnly";

    public TranscriptService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>Predicate over `er`: enrollment in scope, or any exam mark present.</summary>
    private static string InScopeOrFilled(string e)
        => $"(en.Status IN {CountedEnrollmentStatuses} OR {e}.ManualTotalScore IS NOT NULL OR {e}.ManualTotalMaxGrade IS NOT NULL)";

    /// <summary>
    /// Term grading (annual false) resolves subjects and totals with GradingCalculator and returns
    /// null as the third item. Annual grading runs IraqiGradingEngine.EvaluateRounds and computes
    /// totals from SubjectsAfterDecision, so marks added by the round and decision logic count in
    /// the totals. The percentage and label therefore differ between the two paths for the same raw
    /// rows.
    /// </summary>
    internal static (IReadOnlyList<SubjectOutcome>, GradeTotals, IraqiFinalResult?) Grade(
        IReadOnlyList<RawExamResult> raw, TranscriptSettingItem setting, bool annual)
    {
        // Options are derived once from the setting and passed to whichever path runs, so both
        // paths see the same per-year options.
        var options = setting.ToOptions();
        if (!annual)
        {
            var subjects = GradingCalculator.ResolveSubjects(raw, options);
            return (subjects, GradingCalculator.ComputeTotals(subjects, setting.PassPercent, setting.GradeScaleJson), null);
        }
        var result = IraqiGradingEngine.EvaluateRounds(raw, setting.ToGradingSettings(), options);
        var final = result.SubjectsAfterDecision;
        return (final, GradingCalculator.ComputeTotals(final, setting.PassPercent, setting.GradeScaleJson), result);
    }

    /// <summary>
    /// Returns null when the student has no Active or Registered enrollment in the year, is
    /// archived, or has no accounted, non-mock results. termId null means annual grading. maxRound
    /// drops rows whose ExamRound is above it.
    /// </summary>
    public async Task<StudentTranscript?> GetStudentTranscriptAsync(int studentId, int yearId, int? termId = null, int? maxRound = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        string studentNameAr = "";
        string studentCode = "";
        string gradeName = "";
        string sectionName = "";
        string yearName = "";
        string termName = "";
        int? currentSectionId = null;

        // Get student info
        await using (var cmd = conn.CreateCommand("""
            SELECT s.FullNameAr, s.StudentCode, gl.GradeName, COALESCE(se.SectionName, c.ClassName) AS ClassName, en.SectionID, ay.YearName
            FROM students s
            JOIN enrollments en ON en.StudentID = s.StudentID AND en.AcademicYearID = @yearId AND en.Status IN ('Active','Registered')
            JOIN classes c ON c.ClassID = en.ClassID
            LEFT JOIN sections se ON se.SectionID = en.SectionID
            LEFT JOIN grade_levels gl ON gl.GradeLevelID = c.GradeLevelID
            JOIN academic_years ay ON ay.YearID = @yearId
            WHERE s.StudentID = @sid AND s.IsArchived = 0
            """))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            cmd.Parameters.AddWithValue("@yearId", yearId);
            await using var r = await cmd.ExecuteReaderAsync();
            // No header row means the method returns null at once. A student whose enrollment in
            // the year is in another counted status, such as Promoted or Graduated, gets null here
            // even though the results query would accept that status. If several enrollments
            // match, only the first row is read.
            if (!await r.ReadAsync()) return null;
            studentNameAr = DbRows.Text(r, "FullNameAr");
            studentCode = DbRows.Text(r, "StudentCode");
            gradeName = DbRows.Text(r, "GradeName");
            sectionName = DbRows.Text(r, "ClassName");
            yearName = DbRows.Text(r, "YearName");
            // The section id is read only to decide whether a rank is computed further down; a
            // NULL section leaves it null.
            currentSectionId = r.IsDBNull(r.GetOrdinal("SectionID")) ? null : DbRows.Int(r, "SectionID");
        }

        // Optionally fetch term name
        if (termId.HasValue)
        {
            await using var cmd = conn.CreateCommand("SELECT TermNameAr FROM terms WHERE TermID = @tid");
            cmd.Parameters.AddWithValue("@tid", termId.Value);
            var termObj = await cmd.ExecuteScalarAsync();
            // An unknown term id gives an empty term name rather than an error.
            termName = termObj?.ToString() ?? "";
        }

        // Get exam results
        var filters = (termId.HasValue ? " AND ei.TermID = @termId" : "") + (maxRound.HasValue ? " AND er.ExamRound <= @maxRound" : "");
        // The enrollment join exists so InScopeOrFilled can test en.Status for the year. Rows are
        // ordered by subject name, then round, then term name descending. That order is the order
        // of the raw detail lines returned at the end.
        string sql = $"""
            SELECT s.SubjectID, s.SubjectName, s.SubjectType,
                   er.Score, er.ManualMaxGrade, er.MinPassGrade, er.IsAbsent, er.ExamRound, ei.ExamDate,
                   ei.ExamName, ei.TermName, ei.ExamKind, er.IsExcused
            FROM exam_results er
            JOIN exam_instances ei ON er.ExamID = ei.ExamID
            JOIN subjects s ON ei.SubjectID = s.SubjectID
            JOIN enrollments en ON en.StudentID = er.StudentID AND en.AcademicYearID = @yearId
            WHERE er.StudentID = @sid AND ei.AcademicYearID = @yearId
            {filters}
            AND {InScopeOrFilled("er")}
            AND er.IsAccounted = 1
            AND ei.ExamName NOT LIKE 'MOCK_%'
            ORDER BY s.SubjectName, er.ExamRound, ei.TermName DESC
            """;

        // Holds the graded per-subject lines. The ungraded detail lines are built separately from
        // raw when the transcript is assembled.
        var subjects = new List<TranscriptSubjectLine>();
        List<RawExamResult> raw;
        await using (var cmd = conn.CreateCommand(sql))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            cmd.Parameters.AddWithValue("@yearId", yearId);
            if (termId.HasValue) cmd.Parameters.AddWithValue("@termId", termId.Value);
            if (maxRound.HasValue) cmd.Parameters.AddWithValue("@maxRound", maxRound.Value);
            raw = await ReadRawResultsAsync(cmd);
        }
        // A student with a valid enrollment but no accounted results still gets null.
        if (raw.Count == 0) return null;

        var setting = await GetOrDefaultSettingAsync(conn, yearId);
        // Passing no term selects annual grading, so iraqiFinal is non-null only for whole-year
        // transcripts.
        var (subjectOutcomes, totals, iraqiFinal) = Grade(raw, setting, annual: termId == null);
        foreach (var x in subjectOutcomes)
            subjects.Add(new TranscriptSubjectLine(x.SubjectID, x.SubjectName, x.ExamName, x.TermName,
                x.Score, x.MaxGrade, x.MinPassGrade, x.IsAbsent, x.IsPassed, x.Percentage, x.ExamRound,
                x.Coursework, x.FinalExam, null, false, x.IsDeferred, x.IsIncomplete));

        // Compute rank within section
        int rank = 0;
        int totalStudentsInSection = 0;
        // Rank is computed only when the enrollment has a section. Otherwise rank and section size
        // stay 0.
        if (currentSectionId.HasValue)
        {
            // The rank re-loads and re-grades the whole section with the same setting, term and
            // round limit. Total is the number of students that query returns, not an enrollment
            // count.
            var rankInfo = await GetStudentRankAsync(conn, studentId, yearId, termId, currentSectionId.Value, setting, maxRound);
            rank = rankInfo.Rank;
            totalStudentsInSection = rankInfo.Total;
        }

        return new StudentTranscript(
            studentId, studentCode, studentNameAr, yearId, yearName, gradeName,
            sectionName, termId.HasValue ? termName : null, subjects,
            totals.TotalScore, totals.TotalMax, totals.Percentage, totals.IsPassed, totals.Label,
            rank, totalStudentsInSection, iraqiFinal,
            raw.Select(x =>
            {
                // Detail lines are recomputed directly from raw rows rather than taken from the
                // graded outcomes. A maximum of 0 or less falls back to 100. Example: Score 37
                // with MaxGrade 60 gives 37/60*100 = 61.67, rounded to 61.7. A line passes only
                // when it is not absent, has a score, and the score is at least MinPassGrade. A
                // null score shows 0%. ExamKind uses the stored kind when Normalize accepts it,
                // and otherwise infers it from the name, term and round.
                var maxGrade = x.MaxGrade > 0 ? x.MaxGrade : 100;
                return new TranscriptSubjectLine(
                    x.SubjectID, x.SubjectName, x.ExamName, x.TermName,
                    x.Score, maxGrade, x.MinPassGrade, x.IsAbsent,
                    !x.IsAbsent && x.Score.HasValue && x.Score.Value >= x.MinPassGrade,
                    x.Score.HasValue ? Math.Round(x.Score.Value / maxGrade * 100, 1) : 0, x.ExamRound, null, null,
                    ExamKind: ExamKinds.Normalize(x.ExamKind) ?? ExamKinds.Infer(x.ExamName, x.TermName, x.ExamRound),
                    IsExcused: x.IsExcused);
            }).ToList(),
            totals.IsIncomplete);
    }

    /// <summary>
    /// At least one of classId, sectionId or gradeId must be given, otherwise the method returns
    /// null. printDocKey and gradeId select the subject print rules used to filter, order and
    /// caption the columns.
    /// </summary>
    public async Task<ClassTranscript?> GetClassTranscriptAsync(int? classId, int? sectionId,
        int yearId, int? termId, int? gradeId = null, string printDocKey = "Transcript", int? maxRound = null)
    {
        if (!classId.HasValue && !sectionId.HasValue && !gradeId.HasValue) return null;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Fetch class/section/stage name
        var gradeName = "";
        var sectionName = "";
        var yearName = "";
        var termName = "";
        // The header query takes the first active class that matches, with LIMIT 1 and no ORDER
        // BY, so with only a grade filter the chosen class is arbitrary. When no row matches, the
        // names stay empty and the method carries on.
        await using (var cmd = conn.CreateCommand("""
            SELECT gl.GradeName, COALESCE(se.SectionName, c.ClassName) AS ClassName, ay.YearName
            FROM classes c
            LEFT JOIN grade_levels gl ON gl.GradeLevelID = c.GradeLevelID
            LEFT JOIN sections se ON se.SectionID = @sectionId
            JOIN academic_years ay ON ay.YearID = @yearId
            WHERE (@classId IS NULL OR c.ClassID = @classId) AND (@sectionId IS NULL OR c.ClassID = se.ClassID) AND (@gradeId IS NULL OR c.GradeLevelID = @gradeId) AND c.IsActive = 1
            LIMIT 1
            """))
        {
            // Absent filters are bound as DBNull so the "@x IS NULL" tests in the query turn them
            // off.
            cmd.Parameters.AddWithValue("@classId", (object?)classId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sectionId", (object?)sectionId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@gradeId", (object?)gradeId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@yearId", yearId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                gradeName = DbRows.Text(r, "GradeName");
                sectionName = DbRows.Text(r, "ClassName");
                yearName = DbRows.Text(r, "YearName");
            }
        }
        if (termId.HasValue)
        {
            await using var cmd = conn.CreateCommand("SELECT TermNameAr FROM terms WHERE TermID = @tid");
            cmd.Parameters.AddWithValue("@tid", termId.Value);
            var termObj = await cmd.ExecuteScalarAsync();
            termName = termObj?.ToString() ?? "";
        }

        // Returns each student's raw rows and the distinct subject names in first-seen order. The
        // subject names become the grid columns.
        var (studentRaw, subjectSet) = await LoadClassRawAsync(conn, yearId, classId, sectionId, gradeId, termId, maxRound);

        // Null when nobody in scope has a qualifying row, while the header lookup above may still
        // have matched.
        if (studentRaw.Count == 0) return null;

        var setting = await GetOrDefaultSettingAsync(conn, yearId);
        var subjectList = subjectSet.ToList();
        IReadOnlyList<string>? subjectCaptions = null;
        // Rules are keyed by subject id. With no rules, all subjects stay in first-seen order and
        // subjectCaptions stays null, so callers show the plain names.
        var printRules = await SubjectPrintConfigService.LoadRulesAsync(conn, printDocKey, gradeId);
        if (printRules.Count > 0)
        {
            // Map fetched subject names to ids, filter by IsVisible, order by SortOrder, and use CaptionAr.
            var idByName = new Dictionary<string, int>();
            // The first id seen for a name wins, so two subjects with the same name but different
            // ids share that first id's rule.
            foreach (var kvp in studentRaw)
                foreach (var r in kvp.Value.Subjects)
                    idByName.TryAdd(r.SubjectName, r.SubjectID);

            // Id here is the column's position, not a subject id. Subjects with no rule are kept
            // and placed after all ruled ones, and ties keep their original order. Example:
            // columns [Math, Art, Science], where Science has SortOrder 1 and Art is hidden,
            // become [Science, Math].
            var visibleList = subjectList
                .Select((name, i) => (Name: name, Id: i, Rule: idByName.TryGetValue(name, out var sid) && printRules.TryGetValue(sid, out var rule) ? rule : null))
                .Where(x => x.Rule == null || x.Rule.IsVisible)
                .OrderBy(x => x.Rule?.SortOrder ?? int.MaxValue)
                .ThenBy(x => x.Id)
                .ToList();

            subjectList = visibleList.Select(x => x.Name).ToList();
            // Captions run parallel to subjectList: CaptionAr when it is non-blank, otherwise the
            // subject name.
            subjectCaptions = visibleList.Select(x => string.IsNullOrWhiteSpace(x.Rule?.CaptionAr) ? x.Name : x.Rule!.CaptionAr).ToList();
        }
        var students = studentRaw.Select(kvp =>
        {
            var (subjects, totals, iraq) = Grade(kvp.Value.Subjects, setting, annual: termId == null);
            // ToDictionary throws if two graded outcomes share a SubjectName.
            var bySubject = subjects.ToDictionary(x => x.SubjectName, x => x);
            // Cells follow subjectList so every row lines up with the header columns. A subject
            // the student lacks gets a blank cell with a null score and a maximum of 0.
            var cells = subjectList.Select(name =>
                bySubject.TryGetValue(name, out var o)
                    ? new ClassTranscriptCell(name, o.Score, o.MaxGrade, o.IsAbsent, o.IsDeferred, o.IsIncomplete)
                    : new ClassTranscriptCell(name, null, 0, false, false, false)).ToList();
            return (
                StudentID: kvp.Key,
                ArabicName: kvp.Value.Ar,
                StudentCode: kvp.Value.Code,
                Subjects: (IReadOnlyList<ClassTranscriptCell>)cells,
                TotalScore: totals.TotalScore,
                TotalMax: totals.TotalMax,
                Percentage: totals.Percentage,
                IsPassed: totals.IsPassed,
                Label: totals.Label,
                IraqiFinal: iraq,
                IsIncomplete: totals.IsIncomplete);
        })
        .OrderByDescending(x => x.Percentage)
        .ToList();

        // Competition ranking: ties share a rank, next rank skips (1,2,2,4).
        var ranks = GradingCalculator.CompetitionRanks(students.Select(x => x.Percentage).ToList());
        // ranks[i] matches students[i] because the ranks were computed from the already sorted
        // list. The two Iraqi status fields are null for term transcripts, where Grade returns no
        // round result.
        var rows = students.Select((x, i) => new ClassTranscriptRow(
            ranks[i], x.StudentID, x.StudentCode, x.ArabicName, x.Subjects,
            x.TotalScore, x.TotalMax, x.Percentage,
            x.IsPassed, x.Label,
            x.IraqiFinal?.Status.ToString(), x.IraqiFinal?.StatusLabel,
            x.IsIncomplete)).ToList();

        return new ClassTranscript(yearId, yearName, gradeName, sectionName,
            termId.HasValue ? termName : null, subjectList, rows, subjectCaptions);
    }

    /// <summary>
    /// Annual results (percentage and round evaluation) for every student in scope.
    /// Returns an empty list when no students are found.
    /// </summary>
    public async Task<IReadOnlyList<(int StudentID, decimal Pct, IraqiFinalResult Result)>?> GetFinalResultsAsync(
        int yearId, int? classId, int? sectionId, int? gradeId = null, int? maxRound = null)
    {
        // Returns an empty list rather than null when no students are found, despite the nullable
        // return type.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The term is always null here, so every student is graded on the annual path.
        var (studentRaw, _) = await LoadClassRawAsync(conn, yearId, classId, sectionId, gradeId, null, maxRound);
        if (studentRaw.Count == 0) return Array.Empty<(int, decimal, IraqiFinalResult)>();
        var setting = await GetOrDefaultSettingAsync(conn, yearId);
        return studentRaw.Select(kvp =>
        {
            // The null-forgiving result is backed by Grade, whose annual branch always returns the
            // engine result.
            var (_, totals, result) = Grade(kvp.Value.Subjects, setting, annual: true);
            return (kvp.Key, totals.Percentage, result!);
        }).ToList();
    }

    /// <summary>
    /// With no term or round filter, a student in a counted enrollment status but without results
    /// still yields one row whose result columns are NULL, because of the LEFT JOINs and the
    /// ResultID IS NULL test. A term or round filter drops such rows, since comparing NULL is never
    /// true. The exam_results join takes every result in the year, and ei is matched separately.
    /// </summary>
    private static async Task<(Dictionary<int, (string Ar, string Code, List<RawExamResult> Subjects)> studentRaw, LinkedList<string> subjectSet)>
        LoadClassRawAsync(DbConnection conn, int yearId, int? classId, int? sectionId, int? gradeId, int? termId, int? maxRound = null)
    {
        // classId filters on the class, sectionId on the enrolment's section.
        var classFilter = classId.HasValue ? "AND c.ClassID = @classId" : "";
        var sectionFilter = sectionId.HasValue ? "AND en.SectionID = @sectionId" : "";
        var gradeFilter = gradeId.HasValue ? "AND c.GradeLevelID = @gradeId" : "";
        var termFilter = termId.HasValue ? "AND ei.TermID = @termId" : "";
        var roundFilter = maxRound.HasValue ? " AND er.ExamRound <= @maxRound" : "";

        // Students are listed when their enrollment is in scope or any mark is present.
        await using var cmd = conn.CreateCommand($"""
            SELECT s.StudentID, s.FullNameAr, s.StudentCode,
                   sub.SubjectID, sub.SubjectName, sub.SubjectType,
                   er.Score, er.ManualMaxGrade, er.MinPassGrade, er.IsAbsent, er.ExamRound, ei.ExamDate,
                   ei.ExamName, ei.TermName, ei.ExamKind, er.IsExcused
            FROM students s
            JOIN enrollments en ON s.StudentID = en.StudentID
            JOIN classes c ON en.ClassID = c.ClassID
            LEFT JOIN exam_results er ON er.StudentID = s.StudentID AND er.ExamID IN (
                SELECT ExamID FROM exam_instances WHERE AcademicYearID = @yearId
            )
            LEFT JOIN exam_instances ei ON ei.ExamID = er.ExamID AND ei.AcademicYearID = @yearId
            LEFT JOIN subjects sub ON er.SubjectID = sub.SubjectID
            WHERE s.IsArchived = 0
              AND en.AcademicYearID = @yearId
              {classFilter} {sectionFilter} {gradeFilter} {termFilter} {roundFilter}
              AND {InScopeOrFilled("er")}
              AND (er.IsAccounted = 1 OR er.ResultID IS NULL)
              AND (ei.ExamName IS NULL OR ei.ExamName NOT LIKE 'MOCK_%')
            ORDER BY s.StudentID, sub.SubjectName, COALESCE(er.ExamRound, 0)
            """);
        cmd.Parameters.AddWithValue("@yearId", yearId);
        if (classId.HasValue) cmd.Parameters.AddWithValue("@classId", classId.Value);
        if (sectionId.HasValue) cmd.Parameters.AddWithValue("@sectionId", sectionId.Value);
        if (gradeId.HasValue) cmd.Parameters.AddWithValue("@gradeId", gradeId.Value);
        if (termId.HasValue) cmd.Parameters.AddWithValue("@termId", termId.Value);
        if (maxRound.HasValue) cmd.Parameters.AddWithValue("@maxRound", maxRound.Value);

        // Keyed by student id. The first row for a student fills in the name and code, and every
        // row, including later ones, appends a raw result.
        var studentRaw = new Dictionary<int, (string Ar, string Code, List<RawExamResult> Subjects)>();
        // The LinkedList keeps the order and the HashSet removes duplicates. Rows are sorted by
        // student and then subject name, so the order is the first student's subjects
        // alphabetically, followed by unseen names as later students bring them. Example: student
        // 1 has Arabic and Math, student 2 adds Biology, giving [Arabic, Math, Biology].
        var subjectSet = new LinkedList<string>();
        var subjectSeen = new HashSet<string>();
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                var sid = DbRows.Int(r, "StudentID");
                var subjName = DbRows.Text(r, "SubjectName");
                if (!studentRaw.ContainsKey(sid))
                    studentRaw[sid] = (DbRows.Text(r, "FullNameAr"), DbRows.Text(r, "StudentCode"), new List<RawExamResult>());
                // SubjectType is read as-is here, without the "Core" fallback that
                // ReadRawResultsAsync applies.
                studentRaw[sid].Subjects.Add(new RawExamResult(
                    DbRows.Int(r, "SubjectID"), subjName,
                    r.IsDBNull(r.GetOrdinal("Score")) ? null : DbRows.Decimal(r, "Score"),
                    DbRows.Decimal(r, "ManualMaxGrade"),
                    DbRows.Decimal(r, "MinPassGrade"),
                    DbRows.Int(r, "IsAbsent") == 1,
                    DbRows.Int(r, "ExamRound"),
                    DbRows.Text(r, "ExamName"),
                    DbRows.Text(r, "TermName"),
                    DbRows.Text(r, "SubjectType"),
                    r.IsDBNull(r.GetOrdinal("ExamKind")) ? null : DbRows.Text(r, "ExamKind"),
                    DbRows.Int(r, "IsExcused") == 1,
                    r.IsDBNull(r.GetOrdinal("ExamDate")) ? null : DbRows.DateVal(r, "ExamDate")));
                if (subjectSeen.Add(subjName)) subjectSet.AddLast(subjName);
            }
        }
        return (studentRaw, subjectSet);
    }

    /// <summary>
    /// Opens its own connection. It returns the built-in default setting, with SettingID 0, when
    /// the year has no row.
    /// </summary>
    public async Task<TranscriptSettingItem> GetSettingAsync(int yearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return await GetOrDefaultSettingAsync(conn, yearId);
    }

    /// <summary>
    /// All validation runs before any connection is opened. PassPercent must be 1–100,
    /// MaxExamRounds 1–3, DecisionRounds 0–3, counts and marks non-negative, and Round2Mode null or
    /// one of the two constants. Each failure throws InvalidOperationException with a bilingual
    /// message.
    /// </summary>
    public async Task<TranscriptSettingItem> SaveSettingAsync(SaveTranscriptSettingRequest req, int userId)
    {
        if (req.PassPercent is < 1 or > 100)
            throw new InvalidOperationException("نسبة النجاح يجب أن تكون بين 1 و100 / Pass percentage must be between 1 and 100.");
        if (req.MaxExamRounds is < 1 or > 3)
            throw new InvalidOperationException("عدد الجولات لا يمكن أن يتجاوز 3 / Maximum exam rounds cannot exceed 3.");
        if (req.MaxFailedForCompletion < 0)
            throw new InvalidOperationException("عدد الرسوب لا يمكن أن يكون سالبا / MaxFailedForCompletion cannot be negative.");
        if (req.DecisionMarks < 0 || req.MaxDecisionPerSubject < 0)
            throw new InvalidOperationException("درجات القرار لا يمكن أن تكون سالبة / Decision marks cannot be negative.");
        if (req.DecisionRounds is < 0 or > 3)
            throw new InvalidOperationException("عدد جولات القرار يجب أن يكون بين 0 و3 / DecisionRounds must be between 0 and 3.");
        if (req.Round2Mode != null && req.Round2Mode != Round2WithCoursework && req.Round2Mode != Round2ExamOnly)
            throw new InvalidOperationException("نمط الجولة الثانية غير صحيح / Invalid SecondRoundMode.");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Refuse edits to closed or archived years.
        await AcademicYearGuard.EnsureOpenAsync(conn, null, req.AcademicYearID,
            "لا يمكن تعديل إعدادات الاستمارة في سنة مغلقة أو مؤرشفة / Cannot edit transcript settings for a closed or archived year.");

        // MySQL's ON DUPLICATE KEY UPDATE turns the insert into an overwrite of the listed columns
        // when it collides with an existing unique key. ModifiedAt is set explicitly only in the
        // update branch.
        await using var cmd = conn.CreateCommand("""
            INSERT INTO academic_year_settings
                (AcademicYearID, PassPercent, GradeScaleJson, HeaderText, FooterText, SignatureLabel,
                 ShowRank, ShowPercent, ModifiedBy,
                 MaxExamRounds, MaxFailedForCompletion,
                 DecisionMarks, DecisionRounds,
                 MaxDecisionPerSubject, Round2Mode, RoundFinalGrade)
            VALUES (@yearId, @pass, @scale, @header, @footer, @sig, @rank, @perc, @mod,
                    @maxRounds, @maxFailed,
                    @decisionMarks, @decisionRounds,
                    @maxDecPerSub, @round2Mode, @roundFinal)
            ON DUPLICATE KEY UPDATE
              PassPercent = @pass, GradeScaleJson = @scale, HeaderText = @header,
              FooterText = @footer, SignatureLabel = @sig, ShowRank = @rank, ShowPercent = @perc,
              ModifiedBy = @mod, ModifiedAt = CURRENT_TIMESTAMP,
              MaxExamRounds = @maxRounds, MaxFailedForCompletion = @maxFailed,
              DecisionMarks = @decisionMarks, DecisionRounds = @decisionRounds,
              MaxDecisionPerSubject = @maxDecPerSub, Round2Mode = @round2Mode, RoundFinalGrade = @roundFinal
            """);
        cmd.Parameters.AddWithValue("@yearId", req.AcademicYearID);
        cmd.Parameters.AddWithValue("@pass", req.PassPercent);
        cmd.Parameters.AddWithValue("@scale", (object?)req.GradeScaleJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@header", (object?)req.HeaderText ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@footer", (object?)req.FooterText ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sig", (object?)req.SignatureLabel ?? DBNull.Value);
        // A null ShowRank or ShowPercent is stored as 1; only an explicit false stores 0.
        cmd.Parameters.AddWithValue("@rank", req.ShowRank != false ? 1 : 0);
        cmd.Parameters.AddWithValue("@perc", req.ShowPercent != false ? 1 : 0);
        cmd.Parameters.AddWithValue("@mod", userId);
        // Iraqi-path settings.
        cmd.Parameters.AddWithValue("@maxRounds", req.MaxExamRounds);
        cmd.Parameters.AddWithValue("@maxFailed", req.MaxFailedForCompletion);
        cmd.Parameters.AddWithValue("@decisionMarks", req.DecisionMarks);
        cmd.Parameters.AddWithValue("@decisionRounds", req.DecisionRounds);
        cmd.Parameters.AddWithValue("@maxDecPerSub", req.MaxDecisionPerSubject);
        cmd.Parameters.AddWithValue("@round2Mode", (object?)req.Round2Mode ?? DBNull.Value);
        // A null RoundFinalGrade is stored as NULL, so later reads fall back to the site-wide
        // default instead of a fixed value.
        cmd.Parameters.AddWithValue("@roundFinal", req.RoundFinalGrade.HasValue ? (req.RoundFinalGrade.Value ? 1 : 0) : DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
        // Re-reads the stored row on a new connection, so the caller gets the saved values
        // together with the row's SettingID.
        return await GetSettingAsync(req.AcademicYearID);
    }

    /// <summary>
    /// Reads the year's setting row or builds the default, and both use the same positional
    /// constructor order. The default has pass mark 50, a six-band grade scale from min 90 down to
    /// 0, rank and percent shown, two exam rounds, three failures allowed for completion, decision
    /// marks 5 over one round with up to 5 per subject, and WithCoursework mode.
    /// </summary>
    internal static async Task<TranscriptSettingItem> GetOrDefaultSettingAsync(DbConnection conn, int yearId)
    {
        await using var cmd = conn.CreateCommand("""
            SELECT SettingID, AcademicYearID, PassPercent, GradeScaleJson,
                   HeaderText, FooterText, SignatureLabel, ShowRank, ShowPercent,
                   MaxExamRounds, MaxFailedForCompletion,
                   DecisionMarks, DecisionRounds, MaxDecisionPerSubject, Round2Mode, RoundFinalGrade
            FROM academic_year_settings WHERE AcademicYearID = @yearId
            """);
        cmd.Parameters.AddWithValue("@yearId", yearId);
        // The site default is fetched before the reader opens, so no second command runs on this
        // connection while the reader is open.
        var roundDefault = await RoundFinalDefaultAsync(conn);
        await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            // A stored Round2Mode that is NULL or unrecognised becomes WithCoursework, and a NULL
            // RoundFinalGrade takes the site default.
            return new TranscriptSettingItem(
                DbRows.Int(r, "SettingID"), DbRows.Int(r, "AcademicYearID"),
                DbRows.Decimal(r, "PassPercent"), DbRows.TextOrNull(r, "GradeScaleJson"),
                DbRows.TextOrNull(r, "HeaderText"), DbRows.TextOrNull(r, "FooterText"),
                DbRows.TextOrNull(r, "SignatureLabel"),
                DbRows.Int(r, "ShowRank") == 1, DbRows.Int(r, "ShowPercent") == 1,
                DbRows.Int(r, "MaxExamRounds"), DbRows.Int(r, "MaxFailedForCompletion"),
                DbRows.Decimal(r, "DecisionMarks"), DbRows.Int(r, "DecisionRounds"),
                DbRows.Decimal(r, "MaxDecisionPerSubject"),
                DbRows.Text(r, "Round2Mode") == Round2ExamOnly ? Round2ExamOnly : Round2WithCoursework,
                r.IsDBNull(r.GetOrdinal("RoundFinalGrade"))
                    ? roundDefault
                    : DbRows.Int(r, "RoundFinalGrade") == 1);
        }
        // SettingID 0 marks a setting that was not read from the table.
        return new TranscriptSettingItem(0, yearId, 50,
            """[{"min":90,"label":"امتياز"},{"min":80,"label":"جيد جدا"},{"min":70,"label":"جيد"},{"min":60,"label":"متوسط"},{"min":50,"label":"مقبول"},{"min":0,"label":"راسب"}]""",
            null, null, "مدير المدرسة", true, true,
            2, 3, 5, 1, 5, Round2WithCoursework, roundDefault);
    }

    /// <summary>
    /// Site-default for finals counting: the config key GRADING_ROUND_FINAL_DEFAULT
    /// (1 = round-gated finals, anything else = off). Used when a year has no setting
    /// row or its RoundFinalGrade is NULL; a missing key means off.
    /// </summary>
    private static async Task<bool> RoundFinalDefaultAsync(DbConnection conn)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT ConfigValue FROM configurations WHERE ConfigKey='GRADING_ROUND_FINAL_DEFAULT' LIMIT 1");
        var val = await cmd.ExecuteScalarAsync();
        return (val?.ToString()) == "1";
    }

    /// <summary>
    /// Maps result rows from a query that must return the listed columns. SubjectType is optional:
    /// GetOrdinal throws when the column is missing, the catch leaves the ordinal at -1, and "Core"
    /// is used. A NULL SubjectType also becomes "Core".
    /// </summary>
    private static async Task<List<RawExamResult>> ReadRawResultsAsync(System.Data.Common.DbCommand cmd)
    {
        var raw = new List<RawExamResult>();
        await using var r = await cmd.ExecuteReaderAsync();
        var subjTypeOrd = -1;
        try { subjTypeOrd = r.GetOrdinal("SubjectType"); } catch { }
        while (await r.ReadAsync())
        {
            var scoreOrd = r.GetOrdinal("Score");
            var kindOrd = r.GetOrdinal("ExamKind");
            raw.Add(new RawExamResult(
                DbRows.Int(r, "SubjectID"), DbRows.Text(r, "SubjectName"),
                r.IsDBNull(scoreOrd) ? null : DbRows.Decimal(r, "Score"),
                DbRows.Decimal(r, "ManualMaxGrade"),
                DbRows.Decimal(r, "MinPassGrade"),
                DbRows.Int(r, "IsAbsent") == 1,
                DbRows.Int(r, "ExamRound"),
                DbRows.Text(r, "ExamName"),
                DbRows.Text(r, "TermName"),
                subjTypeOrd >= 0 && !r.IsDBNull(subjTypeOrd) ? r.GetString(subjTypeOrd) : "Core",
                r.IsDBNull(kindOrd) ? null : DbRows.Text(r, "ExamKind"),
                DbRows.Int(r, "IsExcused") == 1,
                r.IsDBNull(r.GetOrdinal("ExamDate")) ? null : DbRows.DateVal(r, "ExamDate")));
        }
        return raw;
    }

    /// <summary>
    /// Ranks by percentage only, within the section and with no class or grade filter. If the
    /// student is not among the loaded rows, the result is rank 0 with the section count. Example:
    /// percentages [92.5, 92.5, 80] give ranks [1, 1, 3], so the third student's rank is 3 of 3.
    /// </summary>
    private static async Task<(int Rank, int Total)> GetStudentRankAsync(
        DbConnection conn, int studentId, int yearId, int? termId, int sectionId, TranscriptSettingItem setting, int? maxRound = null)
    {
        var (studentRaw, _) = await LoadClassRawAsync(conn, yearId, null, sectionId, null, termId, maxRound);
        if (studentRaw.Count == 0) return (0, 0);

        // Item2 is the totals from Grade, graded with the same annual or term choice as the
        // caller's transcript.
        var sorted = studentRaw
            .Select(kv => (kv.Key, Pct: Grade(kv.Value.Subjects, setting, annual: termId == null).Item2.Percentage))
            .OrderByDescending(x => x.Pct)
            .ToList();

        var idx = sorted.FindIndex(x => x.Key == studentId);
        if (idx < 0) return (0, sorted.Count);
        // Competition ranking (1,2,2,4) — same rule as the class grid.
        var ranks = GradingCalculator.CompetitionRanks(sorted.Select(x => x.Pct).ToList());
        return (ranks[idx], sorted.Count);
    }
}
