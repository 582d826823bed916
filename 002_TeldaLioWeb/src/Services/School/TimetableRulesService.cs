/*
 * Reads and writes the timetable setup of a school year in MySQL: the period grid, per-stage daily
 * period counts, per-subject and per-staff limits, per-section weekly study plans, and the
 * approval state of the finished timetable. Each instance method opens its own connection from the
 * injected factory, while the static MarkDraftAsync and LoadLessonsAsync run on a connection and
 * optional transaction supplied by the caller. Saves that touch several rows delete the old rows
 * and insert the new ones inside one transaction, so a statement that throws leaves the previous
 * rows in place once the uncommitted transaction is disposed. Approval runs the rule book's
 * validation over the placed lessons before stamping the year as approved, and MarkDraftAsync
 * clears that stamp again. Exec and Scalar are the shared helpers that bind parameters, turning
 * null into SQL NULL.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// Holds no state besides the two injected dependencies; every call works on a connection it opens
/// and disposes itself.
/// </summary>
public sealed class TimetableRulesService
{
    /// <summary>
    /// Supplies connections to the instance methods; the static methods take the caller's
    /// connection instead.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Used only by ApplyStudyPlanAsync to write each section's batch of subject lines; the static
    /// SubjectService helpers called elsewhere do not go through this instance.
    /// </summary>
    private readonly SubjectService _subjects;

    public TimetableRulesService(MelroliaConnectionFactory db, SubjectService subjects)
    {
        _db = db;
        _subjects = subjects;
    }

    /// <summary>
    /// Builds the whole rules screen from five sequential queries on one connection. Each reader is
    /// disposed at the end of its block before the next command runs, because a MySqlConnector
    /// connection allows only one open reader at a time. Only the stage list is filtered by yearId;
    /// periods, stage days, subjects without a year, and staff are read school-wide.
    /// </summary>
    public async Task<TimetableRulesView> GetRulesAsync(int yearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Rows arrive in PeriodOrder; StartTime and EndTime are TIME columns and are read as
        // TimeSpan.
        var periods = new List<(int Id, string Name, int Order, TimeSpan Start, TimeSpan End)>();
        await using (var cmd = conn.CreateCommand(
            "SELECT PeriodID, PeriodName, PeriodOrder, StartTime, EndTime FROM Period ORDER BY PeriodOrder"))
        {
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                periods.Add((r.GetInt32(0), r.GetString(1), r.GetInt32(2), (TimeSpan)r.GetValue(3), (TimeSpan)r.GetValue(4)));
        }

        // Each view carries the gap in minutes before the next period. Example: a period ending
        // 08:45 followed by one starting 09:00 gives 15, overlapping times are clamped to 0, and
        // the last period always gets 0.
        var periodViews = periods.Select((p, i) => new PeriodView(
            p.Id, p.Name, p.Order, p.Start.ToString(@"hh\:mm"), p.End.ToString(@"hh\:mm"),
            i + 1 < periods.Count ? Math.Max(0, (int)(periods[i + 1].Start - p.End).TotalMinutes) : 0)).ToList();

        // All stage days (one query)
        var stageDays = new List<StageDayRule>();
        // Day rows for every stage are read in one pass and split per stage in memory below,
        // instead of running one query per stage.
        await using (var cmd = conn.CreateCommand(
            "SELECT StageID, DayOfWeekNo, PeriodsCount FROM StageSchoolDay"))
        {
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                stageDays.Add(new StageDayRule(r.GetInt32(0), Convert.ToInt32(r.GetValue(1)), Convert.ToInt32(r.GetValue(2))));
        }

        var stages = new List<StagePeriodsView>();
        await using (var cmd = conn.CreateCommand(
            "SELECT StageID, StageName FROM Stage WHERE AcademicYearID=@y AND IsDeleted=0 ORDER BY StageOrder"))
        {
            cmd.Parameters.AddWithValue("@y", yearId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var id = r.GetInt32(0);
                // A stage with no StageSchoolDay rows gets an empty list, which is what
                // SaveStageDaysAsync leaves when every day uses the full period count.
                stages.Add(new StagePeriodsView(id, r.GetString(1), stageDays.Where(d => d.StageID == id).ToList()));
            }
        }

        // Only subjects that are not deleted and have no academic year are listed; a NULL daily
        // maximum stays null in the view.
        var subjectRules = new List<SubjectTimetableRule>();
        await using (var cmd = conn.CreateCommand(
            "SELECT SubjectID, SubjectName, TimetableMaxPerDay, TimetableTimePreference " +
            "FROM Subject WHERE IsDeleted=0 AND AcademicYearID IS NULL ORDER BY SubjectName"))
        {
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                subjectRules.Add(new SubjectTimetableRule(r.GetInt32(0), r.GetString(1),
                    r.IsDBNull(2) ? null : Convert.ToInt32(r.GetValue(2)),
                    r.GetString(3)));
        }

        // All unavailability rows are read first and attached per staff member in the next loop;
        // rows belonging to deleted staff are read but never attached.
        var unavailable = new List<(int StaffId, StaffAvailabilityItem Item)>();
        await using (var cmd = conn.CreateCommand(
            "SELECT StaffID, DayOfWeekNo, PeriodID, Reason FROM StaffUnavailable"))
        {
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                unavailable.Add((r.GetInt32(0), new StaffAvailabilityItem(
                    Convert.ToInt32(r.GetValue(1)), r.GetInt32(2), r.IsDBNull(3) ? null : r.GetString(3))));
        }

        var staff = new List<StaffTimetableRule>();
        await using (var cmd = conn.CreateCommand(
            "SELECT StaffID, FullName, StaffType, Specialization, TimetableMaxPeriodsPerDay " +
            "FROM Staff WHERE IsDeleted=0 ORDER BY FullName"))
        {
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var id = r.GetInt32(0);
                staff.Add(new StaffTimetableRule(id, r.GetString(1), r.GetString(2),
                    r.IsDBNull(3) ? null : r.GetString(3),
                    r.IsDBNull(4) ? null : Convert.ToInt32(r.GetValue(4)),
                    unavailable.Where(u => u.StaffId == id).Select(u => u.Item).ToList()));
            }
        }

        return new TimetableRulesView(periodViews, stages, subjectRules, staff);
    }

    // ---------- Saving ----------

    public async Task SaveStageDaysAsync(SaveStageDaysRequest req)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The row count of Period is the school-wide number of periods per day. It bounds each
        // stage day and decides which rows are worth storing.
        var periodCount = Convert.ToInt32(await Scalar(conn, null, "SELECT COUNT(*) FROM Period"));

        // Every day is validated before the transaction opens, so one bad day rejects the whole
        // request without touching the stored rows. A null Days list counts as empty.
        foreach (var d in req.Days ?? new List<StageDayRule>())
        {
            if (d.DayOfWeekNo is < 0 or > 6)
                throw new InvalidOperationException("رقم اليوم يجب أن يكون بين 0 و 6.");
            if (d.PeriodsCount < 0 || d.PeriodsCount > periodCount)
                throw new InvalidOperationException($"عدد النصاب اليومي للمرحلة يجب أن يكون بين 0 و {periodCount}.");
        }

        await using var tx = await conn.BeginTransactionAsync();
        // The stage's rows are replaced as a set. Example with 7 periods: requested days of 5 and
        // 6 become rows, while 0 and 7 pass validation but store nothing, so an all-default
        // request leaves the stage with no rows.
        await Exec(conn, tx, "DELETE FROM StageSchoolDay WHERE StageID=@s", ("@s", req.StageID));
        // Persist only rows that override (or differ from) the school-wide period count.
        foreach (var d in (req.Days ?? new List<StageDayRule>()).Where(x => x.PeriodsCount > 0 && x.PeriodsCount < periodCount))
            await Exec(conn, tx, "INSERT INTO StageSchoolDay (StageID, DayOfWeekNo, PeriodsCount) VALUES (@s,@d,@p)",
                ("@s", req.StageID), ("@d", d.DayOfWeekNo), ("@p", d.PeriodsCount));
        await tx.CommitAsync();
    }

    public async Task SaveSubjectRuleAsync(int subjectId, SaveSubjectRuleRequest req)
    {
        // A blank preference defaults to Any; any other value must be a member of
        // TimetableRuleBook.Preferences.
        var pref = string.IsNullOrWhiteSpace(req.TimePreference) ? "Any" : req.TimePreference!;
        if (!TimetableRuleBook.Preferences.Contains(pref))
            throw new InvalidOperationException("قيمة تفضيل الوقت غير صحيحة.");
        // The range is 1 to 8, and it is checked before a connection is opened.
        if (req.MaxPerDay is < 1 or > 8)
            throw new InvalidOperationException("الحد اليومي للمادة يجب أن يكون بين 1 و 8.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // This is a single statement with no transaction. An unknown subjectId updates zero rows
        // without raising anything, and Exec binds any null value as SQL NULL.
        await Exec(conn, null,
            "UPDATE Subject SET TimetableMaxPerDay=@m, TimetableTimePreference=@p WHERE SubjectID=@id",
            ("@id", subjectId), ("@m", req.MaxPerDay), ("@p", pref));
    }

    public async Task SaveStaffRuleAsync(int staffId, SaveStaffRuleRequest req)
    {
        // The range is 1 to 12, checked before the unavailability list is processed.
        if (req.MaxPeriodsPerDay is < 1 or > 12)
            throw new InvalidOperationException("الحد اليومي للمعلم يجب أن يكون بين 1 و 12.");

        // Normalise: one row per (day, period); a wholeDay marker (PeriodID 0) supersedes per-period rows.
        var items = (req.Unavailable ?? new List<StaffAvailabilityItem>())
            .Where(u => u.DayOfWeekNo is >= 0 and <= 6 && u.PeriodID >= 0)
            .GroupBy(u => (u.DayOfWeekNo, u.PeriodID))
            .Select(g => g.First())
            .ToList();
        // Example: input (day 1, period 0), (1, 3), (2, 3), (2, 3) dedupes to (1, 0), (1, 3), (2,
        // 3). Day 1 is then a whole day, so (1, 3) is dropped, leaving (1, 0) and (2, 3). Items
        // with a day outside 0 to 6 or a negative period were already discarded, and of duplicates
        // the first one keeps its reason.
        var wholeDays = items.Where(u => u.PeriodID == 0).Select(u => u.DayOfWeekNo).ToHashSet();
        items = items.Where(u => u.PeriodID == 0 || !wholeDays.Contains(u.DayOfWeekNo)).ToList();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The limit update, the delete and the inserts share one transaction; if any statement
        // throws, none of them is committed.
        await using var tx = await conn.BeginTransactionAsync();
        await Exec(conn, tx, "UPDATE Staff SET TimetableMaxPeriodsPerDay=@m WHERE StaffID=@s",
            ("@s", staffId), ("@m", req.MaxPeriodsPerDay));
        await Exec(conn, tx, "DELETE FROM StaffUnavailable WHERE StaffID=@s", ("@s", staffId));
        // Blank reasons are stored as NULL and the others are trimmed.
        foreach (var u in items)
            await Exec(conn, tx,
                "INSERT INTO StaffUnavailable (StaffID, DayOfWeekNo, PeriodID, Reason) VALUES (@s,@d,@p,@r)",
                ("@s", staffId), ("@d", u.DayOfWeekNo), ("@p", u.PeriodID),
                ("@r", string.IsNullOrWhiteSpace(u.Reason) ? null : u.Reason!.Trim()));
        await tx.CommitAsync();
    }

    // ---------- Period study plan (per grade-section: subject + weekly periods) ----------

    /// <summary>Sections of the academic year that have a stored study plan (setup summary).</summary>
    public async Task<IReadOnlyList<StudyPlanGrade>> GetPlanGradesAsync(int yearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Only non-deleted sections of the year's non-deleted stages that have at least one
        // GradeSubject row appear. Subjects counts those rows, Total sums their weekly periods,
        // and COALESCE turns a NULL sum into 0. SectionLabel is evaluated in SQL to build the
        // display name.
        await using var cmd = conn.CreateCommand(
            "SELECT g.GradeID, SectionLabel(s.StageName, g.GradeName, g.SectionCode) AS Section, g.GradeOrder, s.StageOrder, " +
            "       (SELECT COUNT(*) FROM GradeSubject gs WHERE gs.GradeID = g.GradeID) AS Subjects, " +
            "       COALESCE((SELECT SUM(gs.WeeklyPeriods) FROM GradeSubject gs WHERE gs.GradeID = g.GradeID), 0) AS Total " +
            "FROM Grade g JOIN Stage s ON s.StageID = g.StageID " +
            "WHERE s.AcademicYearID = @y AND s.IsDeleted = 0 AND g.IsDeleted = 0 " +
            "  AND EXISTS (SELECT 1 FROM GradeSubject gs WHERE gs.GradeID = g.GradeID) " +
            "ORDER BY s.StageOrder, g.GradeOrder, Section");
        cmd.Parameters.AddWithValue("@y", yearId);
        var list = new List<StudyPlanGrade>();
        await using var r = await cmd.ExecuteReaderAsync();
        // StageOrder, column 3, only drives the ordering and is not passed to StudyPlanGrade.
        while (await r.ReadAsync())
            list.Add(new StudyPlanGrade(r.GetInt32(0), r.GetString(1),
                Convert.ToInt32(r.GetValue(2)), Convert.ToInt32(r.GetValue(4)), Convert.ToInt32(r.GetValue(5))));
        return list;
    }

    /// <summary>Each row exists per section: GradeSubject stores GradeID = section (Grade) id.</summary>
    public async Task<IReadOnlyList<StudyPlanLine>> GetStudyPlanAsync(int gradeId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Only lines whose subject has no academic year and is not deleted are returned, so a
        // GradeSubject row pointing at any other subject is left out of the plan shown. COALESCE
        // treats a NULL IsDeleted as not deleted.
        await using var cmd = conn.CreateCommand(
            "SELECT Subject.SubjectID, Subject.SubjectName, GradeSubject.WeeklyPeriods " +
            "FROM GradeSubject INNER JOIN Subject ON Subject.SubjectID = GradeSubject.SubjectID " +
            "WHERE GradeSubject.GradeID = @g " +
            "  AND COALESCE(Subject.IsDeleted, 0) = 0 AND Subject.AcademicYearID IS NULL " +
            "ORDER BY Subject.SubjectName");
        cmd.Parameters.AddWithValue("@g", gradeId);
        var list = new List<StudyPlanLine>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new StudyPlanLine(r.GetInt32(0), r.GetString(1), Convert.ToInt32(r.GetValue(2))));
        return list;
    }

    /// <summary>
    /// Maps each catalog entry for the section's grade to an existing Subject row, or inserts a new
    /// one, and returns the resulting lines. Although it only returns lines, it can add Subject
    /// rows; the inserts are not wrapped in a transaction, and nothing is written to GradeSubject
    /// here.
    /// </summary>
    public async Task<IReadOnlyList<StudyPlanLine>> GetStandardIraqiTemplateAsync(int gradeId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        string? gradeCode = null;
        string? gradeName = null;
        string? stageCode = null;
        var gradeOrder = 0;
        var stageId = 0;
        // The LEFT JOIN still returns a grade whose stage row is missing, with StageID taken from
        // the grade. A grade that is deleted or not found, or whose stage is deleted, yields no
        // row and leaves stageId at 0.
        await using (var gi = conn.CreateCommand(
            "SELECT g.StageID, g.GradeCode, g.GradeName, g.GradeOrder, s.StageCode FROM Grade g " +
            "LEFT JOIN Stage s ON s.StageID = g.StageID WHERE g.GradeID = @g AND g.IsDeleted = 0 AND COALESCE(s.IsDeleted,0) = 0"))
        {
            gi.Parameters.AddWithValue("@g", gradeId);
            await using var ri = await gi.ExecuteReaderAsync();
            if (await ri.ReadAsync())
            {
                stageId = ri.IsDBNull(0) ? 0 : ri.GetInt32(0);
                gradeCode = ri.IsDBNull(1) ? null : ri.GetString(1);
                gradeName = ri.IsDBNull(2) ? null : ri.GetString(2);
                gradeOrder = ri.IsDBNull(3) ? 0 : ri.GetInt32(3);
                stageCode = ri.IsDBNull(4) ? null : ri.GetString(4);
            }
        }

        // When there is no usable grade row, an empty list is returned without any subject lookup.
        if (stageId == 0)
            return Array.Empty<StudyPlanLine>();

        // Primary grades 1–3 get section-scoped subjects: the lookup prefers only the scoped code,
        // and a created subject is tied to this section. Other grades also accept the
        // plain or alternate code, ranked scoped, plain, alternate, then name match.
        var isP13 = IraqiCurriculumCatalog.IsPrimary1To3(stageCode, gradeName, gradeOrder, gradeCode);
        var tpl = IraqiCurriculumCatalog.GetStandardCurriculumForGrade(stageCode, gradeName, gradeOrder, gradeCode);
        var result = new List<StudyPlanLine>();
        foreach (var t in tpl)
        {
            var subjectId = 0;
            var actualName = t.SubjectName;
            // The scoped code ties a subject code to one section: the catalog code, an underscore,
            // then the trimmed, upper-cased GradeCode, or G plus the id when the grade has no
            // code. Example: code MATH with GradeCode ' p1a ' gives MATH_P1A; with no code and
            // gradeId 42 it gives MATH_G42.
            var scopedCode = t.SubjectCode + "_" + (string.IsNullOrWhiteSpace(gradeCode) ? $"G{gradeId}" : gradeCode.Trim().ToUpperInvariant());
            // Both queries return at most one row: the best rank from the CASE, with ties broken
            // by the lowest SubjectID. Only subjects that are not deleted and have no academic
            // year qualify.
            await using (var cmd = conn.CreateCommand(isP13
                ? "SELECT SubjectID, SubjectName FROM Subject " +
                  "WHERE IsDeleted = 0 AND AcademicYearID IS NULL AND SectionGradeID = @g AND " +
                  "(" +
                    "SubjectCode = @scopedCode " +
                    "OR (SectionGradeID IS NULL AND (SubjectName = @name OR SubjectName = @nameCan " +
                    "   OR SubjectName LIKE CONCAT('%', @nameCore, '%'))) " +
                  ") " +
                  "ORDER BY CASE WHEN SubjectCode = @scopedCode THEN 0 " +
                  "ELSE 3 END, SubjectID LIMIT 1"
                : "SELECT SubjectID, SubjectName FROM Subject " +
                  "WHERE IsDeleted = 0 AND AcademicYearID IS NULL AND (SectionGradeID = @g OR SectionGradeID IS NULL) AND " +
                  "(" +
                    "SubjectCode = @scopedCode " +
                    "OR SubjectCode = @codeCan OR SubjectCode = @code " +
                    "OR (SectionGradeID IS NULL AND (SubjectName = @name OR SubjectName = @nameCan " +
                    "   OR SubjectName LIKE CONCAT('%', @nameCore, '%'))) " +
                  ") " +
                  "ORDER BY CASE WHEN SubjectCode = @scopedCode THEN 0 " +
                  "WHEN SubjectCode = @code THEN 1 WHEN SubjectCode = @codeCan THEN 2 " +
                  "ELSE 3 END, SubjectID LIMIT 1"))
            {
                // AlternateSubjectName and AlternateSubjectCode supply the second spelling each
                // query also accepts; the name branch additionally tries a LIKE on the alternate
                // name.
                var canonical = SubjectService.AlternateSubjectName(t.SubjectName);
                cmd.Parameters.AddWithValue("@g", gradeId);
                cmd.Parameters.AddWithValue("@code", t.SubjectCode);
                cmd.Parameters.AddWithValue("@scopedCode", scopedCode);
                cmd.Parameters.AddWithValue("@codeCan", SubjectService.AlternateSubjectCode(t.SubjectCode));
                cmd.Parameters.AddWithValue("@name", t.SubjectName);
                cmd.Parameters.AddWithValue("@nameCan", canonical);
                cmd.Parameters.AddWithValue("@nameCore", "%" + canonical + "%");
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    subjectId = r.GetInt32(0);
                    actualName = r.GetString(1);
                }
            }

            // When nothing matched, a new subject is inserted. The candidate codes go to
            // ResolveAvailableSubjectCodeAsync in preference order, scoped code first for primary
            // 1–3 and the plain catalog code first otherwise, and the code it returns is used for
            // the insert.
            if (subjectId == 0)
            {
                var code = await SubjectService.ResolveAvailableSubjectCodeAsync(
                    conn,
                    null,
                    isP13 ? [scopedCode, t.SubjectCode] : [t.SubjectCode, scopedCode, t.SubjectCode + "_"]);
                // The INSERT and LAST_INSERT_ID run in one command on the same connection, so
                // ExecuteScalarAsync returns this insert's id. Only primary 1–3 subjects get
                // SectionGradeID set; the others are created with NULL, which the non-primary
                // lookup accepts for any section.
                await using var ins = conn.CreateCommand(
                    "INSERT INTO Subject (SubjectCode, SubjectName, AcademicYearID, SectionGradeID, MaxGrade, MinPassGrade, SubjectType) VALUES (@code, @name, @cyid, @sec, @max, @min, @type); " +
                    "SELECT LAST_INSERT_ID();");
                ins.Parameters.AddWithValue("@code", code);
                ins.Parameters.AddWithValue("@name", t.SubjectName);
                ins.Parameters.AddWithValue("@cyid", DBNull.Value);
                ins.Parameters.AddWithValue("@sec", isP13 ? gradeId : DBNull.Value);
                ins.Parameters.AddWithValue("@max", t.MaxGrade);
                ins.Parameters.AddWithValue("@min", t.MinPassGrade);
                ins.Parameters.AddWithValue("@type", t.SubjectType);
                var newId = await ins.ExecuteScalarAsync();
                subjectId = Convert.ToInt32(newId);
            }

            // The line keeps the stored subject name when a match was found, but always takes its
            // weekly periods from the catalog.
            if (subjectId > 0) result.Add(new StudyPlanLine(subjectId, actualName, t.WeeklyPeriods));
        }

        return result;
    }

    public async Task SaveStudyPlanAsync(int gradeId, SaveStudyPlanRequest req)
    {
        // Lines with a SubjectID of 0 or less are dropped before any check, so they neither fail
        // validation nor get stored.
        var lines = (req.Lines ?? new List<StudyPlanLine>()).Where(l => l.SubjectID > 0).ToList();
        if (lines.Any(l => l.WeeklyPeriods is < 1 or > 12))
            throw new InvalidOperationException("عدد الحصص الأسبوعية لكل مادة يجب أن يكون بين 1 و 12.");
        // Duplicates are rejected rather than merged. Both checks run before a connection is
        // opened.
        if (lines.GroupBy(l => l.SubjectID).Any(g => g.Count() > 1))
            throw new InvalidOperationException("إحدى المواد مكررة في الخطة — كل مادة تظهر مرة واحدة فقط.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // V1 coverage guard: when a school-wide period grid configured week CAPACITY (periods/day × school days), the
        // section plan must not exceed it — otherwise the generator could never fill the plan.
        int maxWeekly;
        {
            // The capacity uses five days: a grid of 7 periods gives 35, so lines totalling 36 are
            // rejected. With no Period rows, maxWeekly is 0 and the check is skipped.
            var periodsPerDay = Convert.ToInt32(await Scalar(conn, null, "SELECT COUNT(*) FROM Period"));
            maxWeekly = periodsPerDay * 5;
        }
        var requested = lines.Sum(l => l.WeeklyPeriods);
        if (maxWeekly > 0 && requested > maxWeekly)
            throw new InvalidOperationException(
                $"إجمالي الحصص الأسبوعية ({requested}) يتجاوز السعة الأسبوعية المسموحة لهذه الشعبة ({maxWeekly}) " +
                "المحسوبة من عدد الحصص اليومية قليلاً. قلّل الحِمل الأسبوعي للمواد أو زِد الحصص اليومية عبر تخصيص هذه الشعبة فقط " +
                "من «إعدادات الجدول والنصاب» — ثم أعد بناء النموذج.");

        await using var tx = await conn.BeginTransactionAsync();
        // Delete then insert in one transaction, so an empty line list clears the section's plan.
        await Exec(conn, tx, "DELETE FROM GradeSubject WHERE GradeID=@g", ("@g", gradeId));
        foreach (var l in lines)
            await Exec(conn, tx, "INSERT INTO GradeSubject (GradeID, SubjectID, WeeklyPeriods) VALUES (@g, @s, @p)",
                ("@g", gradeId), ("@s", l.SubjectID), ("@p", l.WeeklyPeriods));
        await tx.CommitAsync();
    }

    /// <summary>
    /// Fills sections of the academic year from the study plan of a sibling section of the same grade;
    /// returns the number of sections written.
    /// </summary>
    public async Task<int> CopyPlansFromSectionsAsync(int yearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var rows = new List<(int GradeId, int SubjectId, int Weekly)>();
        // Each row pairs a target section that has no plan of its own with a subject line of
        // another non-deleted section in the same stage with the same GradeName. Sources without
        // GradeSubject rows drop out through the inner join, so a target whose siblings all lack
        // plans produces no rows.
        await using (var cmd = conn.CreateCommand(
            "SELECT Target.GradeID, GradeSubject.SubjectID, GradeSubject.WeeklyPeriods " +
            "FROM Grade Target INNER JOIN Stage ON Stage.StageID = Target.StageID " +
            "INNER JOIN Grade Source ON Source.StageID = Target.StageID AND Source.GradeName = Target.GradeName " +
            "  AND Source.GradeID <> Target.GradeID AND Source.IsDeleted = 0 " +
            "INNER JOIN GradeSubject ON GradeSubject.GradeID = Source.GradeID " +
            "WHERE Stage.AcademicYearID = @y AND Stage.IsDeleted = 0 AND Target.IsDeleted = 0 " +
            "  AND NOT EXISTS (SELECT 1 FROM GradeSubject Own WHERE Own.GradeID = Target.GradeID) " +
            "ORDER BY Target.GradeID, Source.GradeID"))
        {
            cmd.Parameters.AddWithValue("@y", yearId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                rows.Add((r.GetInt32(0), r.GetInt32(1), r.GetInt32(2)));
        }

        // Subjects from all sources are merged. For a subject found in several sources, the row
        // from the lowest source GradeID wins because of the query order. Example: target T,
        // source 10 with Math 5, source 11 with Math 6 and Art 2; T gets Math 5 and Art 2.
        var plan = rows.GroupBy(x => (x.GradeId, x.SubjectId)).Select(g => g.First()).ToList();

        await using var tx = await conn.BeginTransactionAsync();
        // Targets were selected for having no GradeSubject rows; the delete keeps each target's
        // write a full replacement inside the transaction.
        foreach (var id in plan.Select(p => p.GradeId).Distinct())
            await Exec(conn, tx, "DELETE FROM GradeSubject WHERE GradeID=@g", ("@g", id));
        // Weekly periods are capped at 12, the same upper limit that SaveStudyPlanAsync enforces.
        foreach (var p in plan)
            await Exec(conn, tx, "INSERT INTO GradeSubject (GradeID, SubjectID, WeeklyPeriods) VALUES (@g, @s, @p)",
                ("@g", p.GradeId), ("@s", p.SubjectId), ("@p", Math.Min(12, p.Weekly)));
        await tx.CommitAsync();
        // Returns the number of distinct target sections written, which is 0 when nothing
        // qualified.
        return plan.Select(p => p.GradeId).Distinct().Count();
    }

    /// <summary>Applies a section's study plan to its sibling sections and assigns teachers within their weekly load.</summary>
    public async Task<ApplyStudyPlanResult> ApplyStudyPlanAsync(ApplyStudyPlanRequest req, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The guard runs before any plan, section or staff data is read or written.
        await AcademicYearGuard.EnsureOpenAsync(conn, null, req.AcademicYearID, "تعذر تعديل الخطة الدراسية");

        var plans = new Dictionary<int, List<(int SubjectId, string Name, int Weekly)>>();
        // Only the plan of the request's GradeID is loaded. A null GradeID becomes 0, matches no
        // grade, and ends in the exception below. Subjects count only if they are global and not
        // deleted.
        await using (var cmd = conn.CreateCommand(
            "SELECT Grade.GradeID, Subject.SubjectID, Subject.SubjectName, GradeSubject.WeeklyPeriods " +
            "FROM Grade INNER JOIN GradeSubject ON GradeSubject.GradeID = Grade.GradeID " +
            "INNER JOIN Subject ON Subject.SubjectID = GradeSubject.SubjectID " +
            "WHERE Grade.GradeID=@g AND Grade.IsDeleted=0 " +
            "  AND Subject.IsDeleted=0 AND Subject.AcademicYearID IS NULL"))
        {
            cmd.Parameters.AddWithValue("@g", req.GradeID.GetValueOrDefault());
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var key = r.GetInt32(0);
                if (!plans.TryGetValue(key, out var plan))
                    plans[key] = plan = new List<(int, string, int)>();
                plan.Add((r.GetInt32(1), r.GetString(2), Convert.ToInt32(r.GetValue(3))));
            }
        }

        if (plans.Count == 0)
            throw new InvalidOperationException("أنشئ الشعب أولاً قبل تطبيق خطة الحصص.");

        var sections = new List<(int Id, int PlanKey, string Section, int IsPrimary)>();
        // The self-join has no GradeID inequality, so each grade also matches itself as source.
        // The kept rows are the plan section plus every non-deleted sibling with the same stage
        // and GradeName, all keyed to the one loaded plan; rows whose source is another grade are
        // skipped.
        await using (var cmd = conn.CreateCommand(
            "SELECT Grade.GradeID, Source.GradeID, Stage.StageName, Grade.GradeName, COALESCE(Grade.SectionCode, ''), COALESCE(Stage.StageCode, '') " +
            "FROM Grade INNER JOIN Stage ON Stage.StageID = Grade.StageID " +
            "INNER JOIN Grade Source ON Source.StageID = Grade.StageID AND Source.GradeName = Grade.GradeName AND Source.IsDeleted=0 " +
            "WHERE Stage.AcademicYearID=@y AND Stage.IsDeleted=0 AND Grade.IsDeleted=0 " +
            "ORDER BY Stage.StageOrder, Grade.GradeOrder, Grade.SectionCode"))
        {
            cmd.Parameters.AddWithValue("@y", req.AcademicYearID);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var planKey = r.GetInt32(1);
                if (!plans.ContainsKey(planKey))
                    continue;
                // A stage counts as primary when its StageCode equals PRIMARY, ignoring case; this
                // enables the class-teacher fallback below.
                var isPrimary = string.Equals(r.GetString(5), "PRIMARY", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                sections.Add((r.GetInt32(0), planKey, SectionNames.Label(r.GetString(2), r.GetString(3), r.GetString(4)), isPrimary));
            }
        }

        if (sections.Count == 0)
            throw new InvalidOperationException("لم تُعثر شعبة مرتبطة بالسنة الحالية.");

        // These are weekly load caps per staff type, with two built-in defaults of 20 and 24.
        // Non-deleted StaffPosition rows with a positive integer WeeklyPeriods override or add
        // entries by position name, with any | removed; unparsable or non-positive values are
        // ignored.
        var caps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["مدرس"] = 20,
            ["معلم"] = 24
        };
        await using (var postsCmd = conn.CreateCommand(
            "SELECT PositionName, WeeklyPeriods FROM StaffPosition WHERE IsDeleted = 0"))
        {
            await using var postsReader = await postsCmd.ExecuteReaderAsync();
            while (await postsReader.ReadAsync())
            {
                if (int.TryParse(postsReader.IsDBNull(1) ? "" : postsReader.GetString(1), out var wkPos) && wkPos > 0)
                    caps[postsReader.GetString(0).Replace("|", "")] = wkPos;
            }
        }

        // The value under this key, if a position row supplies one, is extra room added to every
        // cap check; when absent it is 0.
        var tolerance = caps.GetValueOrDefault("هامش");

        // All non-deleted staff with their single subject. For auto-assignment, a staff member
        // without a SubjectID can only be reached through the primary class-teacher fallback.
        var teachers = new List<(int Id, string Type, int? SubjectId)>();
        await using (var emCmd = conn.CreateCommand(
            "SELECT StaffID, StaffType, SubjectID FROM Staff WHERE IsDeleted=0"))
        {
            await using var r = await emCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                teachers.Add((
                    r.GetInt32(0),
                    r.GetString(1),
                    r.IsDBNull(2) ? null : r.GetInt32(2)));
        }

        // assigned holds every existing (section, subject) line of the year with its staff and
        // weekly periods, and load starts as each teacher's weekly total across those lines. Staff
        // ids that are not in the teachers list add no load.
        var assigned = new Dictionary<(int SectionId, int SubjectId), (int? StaffId, int Weekly)>();
        var load = teachers.ToDictionary(t => t.Id, _ => 0);
        await using (var cmd = conn.CreateCommand(
            "SELECT gs.GradeID, gs.SubjectID, gs.StaffID, gs.WeeklyPeriods " +
            "FROM GradeSubject gs INNER JOIN Grade ON Grade.GradeID = gs.GradeID " +
            "INNER JOIN Stage ON Stage.StageID = Grade.StageID " +
            "WHERE Stage.AcademicYearID = @y AND Stage.IsDeleted = 0 AND Grade.IsDeleted = 0"))
        {
            cmd.Parameters.AddWithValue("@y", req.AcademicYearID);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                int? staffId = r.IsDBNull(2) ? null : r.GetInt32(2);
                var weekly = Convert.ToInt32(r.GetValue(3));
                assigned[(r.GetInt32(0), r.GetInt32(1))] = (staffId, weekly);
                if (staffId is { } sid && load.ContainsKey(sid))
                    load[sid] += weekly;
            }
        }

        var warnings = new List<string>();
        var created = 0;
        var lessonsCreated = 0;
        var lessonsSkipped = 0;

        foreach (var sec in sections)
        {
            // The lines collected for this section are sent in a single AssignBulkAsync call at
            // the end of the iteration.
            var batch = new List<BulkSubjectLine>();

            // The classroom teacher already carrying the most periods in this section.
            var classTeacher = assigned
                .Where(kv => kv.Key.SectionId == sec.Id && kv.Value.StaffId.HasValue)
                .GroupBy(kv => kv.Value.StaffId!.Value)
                .Where(g => teachers.Any(t => t.Id == g.Key && t.Type == "معلم"))
                .OrderByDescending(g => g.Sum(x => x.Value.Weekly))
                .Select(g => (int?)g.Key)
                .FirstOrDefault();

            // classTeacher comes from the rows read before the loop, so assignments made earlier
            // in this call do not change it.
            foreach (var (subject, name, hours) in plans[sec.PlanKey])
            {
                int? staffId = null;
                // An existing line keeps its teacher, and that line's old weekly periods are taken
                // off the teacher's load so that adding the plan's hours below replaces them
                // instead of counting them twice. Example: load 20 including 4 for this line, plan
                // hours 5, gives 20 − 4 + 5 = 25.
                if (assigned.TryGetValue((sec.Id, subject), out var existing))
                {
                    staffId = existing.StaffId;
                    if (staffId is { } o && load.ContainsKey(o)) load[o] -= existing.Weekly;
                }

                // Only lines without a teacher are filled. Candidates teach this subject and stay
                // within their type's cap (20 if the type has no entry) plus tolerance after
                // adding the hours; the least loaded wins, with ties going to the earlier staff
                // row. Example: load 18, hours 3, cap 20, tolerance 0 gives 21 and excludes the
                // teacher.
                if (req.AssignTeachers && staffId is null)
                {
                    staffId = teachers
                        .Where(t => t.SubjectId == subject && !(load[t.Id] + hours > caps.GetValueOrDefault(t.Type, 20) + tolerance))
                        .OrderBy(t => load[t.Id])
                        .Select(t => (int?)t.Id)
                        .FirstOrDefault();
                    // Primary sections fall back to the class teacher when no subject teacher
                    // fits, checked against the cap stored under the class-teacher type key (24 by
                    // default).
                    if (staffId is null && sec.IsPrimary == 1 && classTeacher is { } ct
                        && load[ct] + hours <= caps.GetValueOrDefault("معلم", 24) + tolerance)
                        staffId = ct;
                }

                // Load is updated at once, so later lines and sections see this assignment.
                if (staffId is { } si && load.ContainsKey(si)) load[si] += hours;
                // A line without a teacher is still added to the batch with a null StaffID, then
                // counted as skipped and reported. The same happens to existing unstaffed lines
                // when AssignTeachers is off.
                if (staffId is null)
                {
                    lessonsSkipped++;
                    warnings.Add($"{sec.Section} . {name} : لا يوجد استاذ فارغ الحمل.");
                }
                batch.Add(new BulkSubjectLine(subject, staffId, hours, true));
            }

            if (batch.Count == 0) continue;
            // The request's ReplaceSectionPlan flag and the acting userId are passed through
            // unchanged, in one call per section.
            await _subjects.AssignBulkAsync(new BulkAssignRequest(
                req.AcademicYearID, [sec.Id], batch, req.ReplaceSectionPlan), userId);
            // created counts sections, and lessonsCreated counts every line sent, including those
            // without a teacher.
            created++;
            lessonsCreated += batch.Count;
        }

        // After all sections, every staff member above cap plus tolerance is reported. This also
        // catches loads that were already over before this call.
        foreach (var t in teachers.Where(t => load[t.Id] > caps.GetValueOrDefault(t.Type, 20) + tolerance))
            warnings.Add($"تجاوز أحد المعلمين الطاقة الأسبوعية ({caps.GetValueOrDefault(t.Type, 20)}): الأعباء الأسبوعية {load[t.Id]}.");

        return new ApplyStudyPlanResult(created, lessonsCreated, lessonsSkipped, warnings);
    }

    // ---------- Review & approval (ورقة العمل) ----------

    public async Task<ScheduleApproval> GetApprovalAsync(int yearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Reads one row per year. The status defaults to Draft when NULL, the approving user is
        // cast to text, and Placed counts the non-deleted timetable lines in the year's live
        // sections.
        await using var cmd = conn.CreateCommand(
            "SELECT COALESCE(TimetableStatus, 'Draft'), TimetableApprovalNotes, TimetableApprovedAt, " +
            "CAST(TimetableApprovedByUser AS CHAR), AcademicYearStatus, InactivityReason, (SELECT COUNT(*) FROM TimetableLine " +
            "INNER JOIN Grade ON Grade.GradeID = TimetableLine.GradeID INNER JOIN Stage ON Stage.StageID = Grade.StageID " +
            "WHERE Stage.AcademicYearID = @y AND Stage.IsDeleted = 0 AND Grade.IsDeleted = 0 AND TimetableLine.IsDeleted = 0) AS Placed " +
            "FROM AcademicYear WHERE AcademicYearID = @y");
        cmd.Parameters.AddWithValue("@y", yearId);
        await using var r = await cmd.ExecuteReaderAsync();
        await r.ReadAsync();
        // The constructor order differs from the column order: approving user (column 3) comes
        // before approval time (2), then notes (1).
        return new ScheduleApproval(
            yearId,
            r.GetString(0),
            r.IsDBNull(3) ? null : r.GetString(3),
            r.IsDBNull(2) ? null : r.GetDateTime(2),
            r.IsDBNull(1) ? null : r.GetString(1),
            r.IsDBNull(4) ? null : r.GetString(4),
            r.IsDBNull(5) ? null : r.GetString(5),
            Convert.ToInt32(r.GetValue(6)));
    }

    public async Task<ScheduleApproval> ApproveAsync(ApproveScheduleRequest req, int userId)
    {
        // Validation opens its own connection and runs before the year guard. Any problem aborts
        // the approval, and the message quotes the count and only the first problem.
        var problems = await ValidateScheduleAsync(req.AcademicYearID);
        if (problems.Count > 0)
            throw new InvalidOperationException(
                $"لا يمكن اعتماد الجدول — يوجد {problems.Count} مشكلة. أصلحها ثم أعد الاعتماد: {problems[0]}");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await AcademicYearGuard.EnsureOpenAsync(conn, null, req.AcademicYearID, "تعذر اعتماد الجدول");
        // Passing validation over zero lessons is not enough; at least one placed line is
        // required.
        var any = Convert.ToInt32(await Scalar(conn, null,
            "SELECT COUNT(*) FROM TimetableLine INNER JOIN Grade ON Grade.GradeID = TimetableLine.GradeID INNER JOIN Stage ON Stage.StageID = Grade.StageID WHERE Stage.AcademicYearID = @y AND Stage.IsDeleted = 0 AND Grade.IsDeleted = 0 AND TimetableLine.IsDeleted = 0", ("@y", req.AcademicYearID)));
        if (any == 0)
            throw new InvalidOperationException("لم يُوزّع أي حصة على الشعب — نفّذ التوزيع التلقائي أو وزّع يدوياً قبل الاعتماد.");

        // A userId of 0 is stored as NULL, and blank notes are stored as NULL while others are
        // trimmed. NOW() uses the database server's clock.
        await Exec(conn, null,
            "UPDATE AcademicYear SET TimetableStatus='Approved', TimetableApprovedAt=NOW(), " +
            "TimetableApprovedByUser=@u, TimetableApprovalNotes=@n WHERE AcademicYearID=@y",
            ("@y", req.AcademicYearID), ("@u", userId == 0 ? null : userId),
            ("@n", string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim()));
        // The returned state is read again through GetApprovalAsync on a new connection.
        return await GetApprovalAsync(req.AcademicYearID);
    }

    /// <summary>Any change to the timetable / staffing flips it back to editing mode.</summary>
    public static async Task MarkDraftAsync(DbConnection conn, DbTransaction? tx, int yearId) =>
        await Exec(conn, tx,
            "UPDATE AcademicYear SET TimetableStatus='Draft', TimetableApprovedAt=NULL, " +
            "TimetableApprovedByUser=NULL, TimetableApprovalNotes=NULL " +
            "WHERE AcademicYearID=@y AND TimetableStatus='Approved'", ("@y", yearId));

    /// <summary>يجمع كل الحصص (مادة لكل شعبة) لخوارزمية فحص التعارض.</summary>
    public async Task<List<string>> ValidateScheduleAsync(int yearId)
    {
        // Rules and lessons are read on the same connection without a transaction. Validate's list
        // is returned as is, and ApproveAsync treats an empty list as passing.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var book = await TimetableRuleBook.LoadAsync(conn, yearId);
        var lessons = await LoadLessonsAsync(conn, null, yearId);
        return book.Validate(lessons);
    }

    /// <summary>
    /// Reads every live timetable line of the year as a rule-book lesson, inside the caller's
    /// transaction when one is given. A line without its own staff or room falls back to the
    /// section's classroom teacher and room, and the LEFT JOINs keep lines whose subject, room or
    /// staff is missing, giving null ids or empty names. Lines with no subject are kept, while
    /// lines whose subject is deleted are dropped.
    /// </summary>
    public static async Task<List<TimetableRuleBook.Lesson>> LoadLessonsAsync(
        DbConnection conn, DbTransaction? tx, int yearId)
    {
        var lessons = new List<TimetableRuleBook.Lesson>();
        await using var cmd = conn.CreateCommand(
            "SELECT Staff.StaffID, Grade.GradeID, Subject.SubjectID, TimetableLine.DayOfWeekNo, TimetableLine.PeriodID, " +
            "       Stage.StageName, Grade.GradeName, Grade.SectionCode, COALESCE(Subject.SubjectName, ''), COALESCE(Room.RoomName, '') " +
            "FROM TimetableLine INNER JOIN Grade ON Grade.GradeID = TimetableLine.GradeID " +
            "INNER JOIN Stage ON Stage.StageID = Grade.StageID " +
            "LEFT JOIN Subject ON Subject.SubjectID = TimetableLine.SubjectID " +
            "LEFT JOIN Room ON Room.RoomID = COALESCE(TimetableLine.RoomID, Grade.GradeRoomID) " +
            "LEFT JOIN Staff ON Staff.StaffID = COALESCE(TimetableLine.StaffID, Grade.ClassroomTeacher) " +
            "WHERE Stage.AcademicYearID = @y AND Stage.IsDeleted = 0 AND Grade.IsDeleted = 0 AND TimetableLine.IsDeleted = 0 AND (TimetableLine.SubjectID IS NULL OR Subject.IsDeleted = 0)",
            tx);
        cmd.Parameters.AddWithValue("@y", yearId);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            lessons.Add(new TimetableRuleBook.Lesson(
                r.IsDBNull(0) ? null : r.GetInt32(0),
                r.GetInt32(1),
                r.IsDBNull(2) ? null : r.GetInt32(2),
                Convert.ToInt32(r.GetValue(3)),
                r.GetInt32(4),
                SectionNames.Label(r.GetString(5), r.GetString(6), r.GetString(7)),
                r.GetString(8),
                r.GetString(9)));
        return lessons;
    }

    /// <summary>
    /// Runs one non-query on the caller's connection, enlisted in tx when one is given. Null values
    /// are bound as DBNull so that they reach the database as SQL NULL.
    /// </summary>
    private static async Task Exec(DbConnection conn, DbTransaction? tx, string sql,
        params (string Name, object? Value)[] ps)
    {
        await using var cmd = conn.CreateCommand(sql, tx);
        foreach (var (n, v) in ps)
            cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Uses the same binding as Exec and returns the first column of the first row. The callers
    /// here run COUNT(*) and convert the result with Convert.ToInt32.
    /// </summary>
    private static async Task<object?> Scalar(DbConnection conn, DbTransaction? tx, string sql,
        params (string Name, object? Value)[] ps)
    {
        await using var cmd = conn.CreateCommand(sql, tx);
        foreach (var (n, v) in ps)
            cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return await cmd.ExecuteScalarAsync();
    }
}
