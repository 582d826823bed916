/*
 * Reads and writes kindergarten records using MySQL-dialect SQL: skill categories and skills,
 * per-student skill assessments, daily class activities, per-student daily notes, and combined
 * daily reports. Each public method opens and disposes its own connection from the injected
 * factory, runs parameterized commands, and maps rows into records through the DbRows helpers, so
 * calls share no open connection or state. Saves of assessments, activities and notes first pass a
 * guard, either the student archive check or the academic-year open check, before writing.
 * Assessments are only ever inserted; the read methods either pick one row per skill or return
 * them all as history.
 */
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

public sealed class KindergartenService
{
    /// <summary>
    /// Only the factory is stored; every method creates its own connection from it and disposes
    /// that connection before returning.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    public KindergartenService(MelroliaConnectionFactory db) => _db = db;

    // ------------------ helper: لیست شعبه‌های یک صنف ------------------
    public async Task<IReadOnlyList<int>> GetClassSectionIdsAsync(int classId)
    {
        // Collects section ids for a class from two sources, the sections table and the
        // assignments table. UNION drops duplicates, so a section listed in both appears once; an
        // unknown class yields an empty list, and the order is not fixed by the query.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT SectionID FROM sections WHERE ClassID=@cid UNION SELECT SectionID FROM section_class_assignments WHERE ClassID=@cid;");
        cmd.Parameters.AddWithValue("@cid", classId);
        var list = new List<int>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(r.GetInt32(0));
        return list;
    }

    // ===================== SKILLS =====================
    public async Task<IReadOnlyList<SkillCategory>> GetSkillCategoriesAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // DisplayOrder sets the order, and CategoryID breaks ties between categories that share
        // the same DisplayOrder value.
        await using var cmd = conn.CreateCommand(
            "SELECT CategoryID,CategoryName,CategoryType,Icon,DisplayOrder FROM skill_categories ORDER BY DisplayOrder,CategoryID;");
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<SkillCategory>();
        while (await r.ReadAsync())
            list.Add(new SkillCategory(DbRows.Int(r, "CategoryID"), DbRows.Text(r, "CategoryName"), DbRows.Text(r, "CategoryType"),
                r.IsDBNull(r.GetOrdinal("Icon")) ? null : DbRows.Text(r, "Icon"), DbRows.Int(r, "DisplayOrder")));
        return list;
    }

    public async Task<IReadOnlyList<SkillItem>> GetSkillsAsync(int? categoryId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Only the SQL text is chosen here, from two fixed strings. A null categoryId lists every
        // active skill grouped by category, while a value limits the list to one category, so @c
        // is added only in that case.
        await using var cmd = conn.CreateCommand(categoryId is not null
            ? "SELECT SkillID,CategoryID,SkillName,MinAge,MaxAge,DisplayOrder FROM skills WHERE IsActive=1 AND CategoryID=@c ORDER BY DisplayOrder,SkillID;"
            : "SELECT SkillID,CategoryID,SkillName,MinAge,MaxAge,DisplayOrder FROM skills WHERE IsActive=1 ORDER BY CategoryID,DisplayOrder,SkillID;");
        if (categoryId is not null) cmd.Parameters.AddWithValue("@c", categoryId.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<SkillItem>();
        while (await r.ReadAsync())
            list.Add(new SkillItem(DbRows.Int(r, "SkillID"), DbRows.Int(r, "CategoryID"), DbRows.Text(r, "SkillName"),
                r.IsDBNull(r.GetOrdinal("MinAge")) ? null : DbRows.Int(r, "MinAge"),
                r.IsDBNull(r.GetOrdinal("MaxAge")) ? null : DbRows.Int(r, "MaxAge"), DbRows.Int(r, "DisplayOrder")));
        return list;
    }

    public async Task<IReadOnlyList<StudentSkillAssessment>> GetStudentSkillsAsync(int studentId, DateOnly? onDate = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Returns one row per active skill, with that student's chosen assessment LEFT JOINed on.
        // Without onDate the shown date is the assessment's own date, or today's date if it has
        // none; with onDate every row shows @d, whatever date the assessment was made.
        var dateExpr = onDate is null ? "a.assessment_date" : "@d";
        await using var cmd = conn.CreateCommand(
            $@"SELECT a.AssessmentID,@s AS StudentID,s.SkillID,s.SkillName,c.CategoryName,c.Icon,COALESCE({dateExpr},CURRENT_DATE) AS AssessmentDate,
                       COALESCE(a.`Level`,a.proficiency_level) AS `Level`,a.Notes
               FROM skill_categories c JOIN skills s ON s.CategoryID=c.CategoryID
               LEFT JOIN (
                 SELECT * FROM (SELECT a.*, ROW_NUMBER() OVER (PARTITION BY a.SkillID ORDER BY {(onDate is null ? "a.assessment_date" : "-ABS(DATEDIFF(a.assessment_date,@d))")} DESC, a.AssessmentID DESC) rn
                                FROM student_skill_assessments a WHERE a.StudentID=@s) x WHERE rn=1
               ) a ON a.SkillID=s.SkillID
               WHERE s.IsActive=1 ORDER BY c.CategoryID, s.DisplayOrder;");
        cmd.Parameters.AddWithValue("@s", studentId);
        // The date is sent as year-month-day text, the same format used by every other date
        // parameter in this class.
        if (onDate is not null) cmd.Parameters.AddWithValue("@d", onDate.Value.ToString("yyyy-MM-dd"));
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<StudentSkillAssessment>();
        while (await r.ReadAsync())
            list.Add(new StudentSkillAssessment(DbRows.Int(r, "AssessmentID"), DbRows.Int(r, "StudentID"), DbRows.Int(r, "SkillID"),
                DbRows.Text(r, "SkillName"), DbRows.Text(r, "CategoryName"), r.IsDBNull(r.GetOrdinal("Icon")) ? null : DbRows.Text(r, "Icon"),
                DateOnly.FromDateTime(DbRows.DateVal(r, "AssessmentDate")), DbRows.Int(r, "Level"), r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes")));
        return list;
    }

    private static void EnsureLevel(SaveSkillRequest req)
    {
        // Levels run from 1 to 4 inclusive, so 0 or 5 throws InvalidOperationException before any
        // database work starts.
        if (req.Level < 1 || req.Level > 4)
            throw new InvalidOperationException("سطح انکشاف باید بین ۱ تا ۴ باشد.");
    }

    public async Task SaveSkillAssessmentAsync(int studentId, SaveSkillRequest req, int userId)
    {
        // Validation comes before the connection opens, so a bad level never reaches the archive
        // guard or the insert.
        EnsureLevel(req);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The guard runs without a transaction (null) and must pass before the insert. Each save
        // adds a new row and never replaces an earlier one, which gives the history that the
        // ranking and progress queries read.
        await StudentArchiveGuard.EnsureNotArchivedAsync(conn, null, studentId, ArchiveArea.Assessment);
        await using var cmd = conn.CreateCommand(
            "INSERT INTO student_skill_assessments(StudentID,SkillID,assessment_date,proficiency_level,Notes,created_by) VALUES(@s,@k,@d,@l,@n,@b);");
        cmd.Parameters.AddWithValue("@s", studentId); cmd.Parameters.AddWithValue("@k", req.SkillID);
        cmd.Parameters.AddWithValue("@d", req.AssessDate.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("@l", req.Level);
        cmd.Parameters.AddWithValue("@n", req.Notes ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@b", userId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task BulkSaveSkillsAsync(int studentId, IReadOnlyList<SaveSkillRequest> skills, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // All inserts share this transaction. If a level check, the guard or any insert throws,
        // CommitAsync is never reached, and disposing the uncommitted transaction rolls back the
        // rows already inserted.
        await using var tx = await conn.BeginTransactionAsync();
        // The archive check runs inside the transaction, once for the whole batch. An empty list
        // still runs the guard and then commits nothing.
        await StudentArchiveGuard.EnsureNotArchivedAsync(conn, tx, studentId, ArchiveArea.Assessment);
        foreach (var s in skills)
        {
            EnsureLevel(s);
            // Each command is bound to tx so that its insert becomes part of the batch
            // transaction.
            await using var cmd = conn.CreateCommand(
                "INSERT INTO student_skill_assessments(StudentID,SkillID,assessment_date,proficiency_level,Notes,created_by) VALUES(@s,@k,@d,@l,@n,@b);", tx);
            cmd.Parameters.AddWithValue("@s", studentId); cmd.Parameters.AddWithValue("@k", s.SkillID);
            cmd.Parameters.AddWithValue("@d", s.AssessDate.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("@l", s.Level);
            cmd.Parameters.AddWithValue("@n", s.Notes ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@b", userId);
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }

    // ===================== ACTIVITIES =====================
    public async Task<IReadOnlyList<DailyActivity>> GetActivitiesAsync(int yearId, DateOnly date, int? classId, int? sectionId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // With no class or section filter, every activity in that year on that date is returned.
        var sql = "SELECT ActivityID,AcademicYearID,ClassID,SectionID,activity_date,activity_type,title,description,notes,mood_overall FROM kindergarten_activities WHERE AcademicYearID=@y AND activity_date=@d";
        // The OR IS NULL branches also keep activities that have no class or section. For example,
        // classId 3 matches rows with ClassID 3 and rows with ClassID NULL.
        if (classId is not null) sql += " AND (ClassID=@c OR ClassID IS NULL)";
        if (sectionId is not null) sql += " AND (SectionID=@sc OR SectionID IS NULL)";
        sql += " ORDER BY activity_type,ActivityID;";
        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("@y", yearId); cmd.Parameters.AddWithValue("@d", date.ToString("yyyy-MM-dd"));
        if (classId is not null) cmd.Parameters.AddWithValue("@c", classId.Value);
        if (sectionId is not null) cmd.Parameters.AddWithValue("@sc", sectionId.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<DailyActivity>();
        while (await r.ReadAsync()) list.Add(ReadActivity(r));
        return list;
    }

    /// <summary>
    /// Maps a row from the activities SELECT by column name. Nullable columns become null, and
    /// activity_date keeps only its date part.
    /// </summary>
    private static DailyActivity ReadActivity(System.Data.Common.DbDataReader r) => new(DbRows.Int(r, "ActivityID"), DbRows.Int(r, "AcademicYearID"),
        r.IsDBNull(r.GetOrdinal("ClassID")) ? null : DbRows.Int(r, "ClassID"), r.IsDBNull(r.GetOrdinal("SectionID")) ? null : DbRows.Int(r, "SectionID"),
        DateOnly.FromDateTime(DbRows.DateVal(r, "activity_date")), DbRows.Text(r, "activity_type"), DbRows.Text(r, "title"),
        r.IsDBNull(r.GetOrdinal("description")) ? null : DbRows.Text(r, "description"), r.IsDBNull(r.GetOrdinal("notes")) ? null : DbRows.Text(r, "notes"),
        r.IsDBNull(r.GetOrdinal("mood_overall")) ? null : DbRows.Text(r, "mood_overall"));

    public async Task<int> SaveActivityAsync(DailyActivity act, int userId)
    {
        // A blank or whitespace-only title is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(act.Title)) throw new InvalidOperationException("عنوان فعالیت الزامی است.");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The academic year must still be open, as checked by the guard, before either the insert
        // or the update runs.
        await AcademicYearGuard.EnsureOpenAsync(conn, null, act.AcademicYearID);
        // An ActivityID of 0 means a new activity, and any other value updates that row.
        if (act.ActivityID == 0)
        {
            await using var cmd = conn.CreateCommand(
                "INSERT INTO kindergarten_activities(AcademicYearID,ClassID,SectionID,activity_date,activity_type,title,description,mood_overall,created_by) VALUES(@y,@c,@sc,@d,@t,@ti,@de,@m,@b);");
            cmd.Parameters.AddWithValue("@y", act.AcademicYearID); cmd.Parameters.AddWithValue("@c", act.ClassID ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@sc", act.SectionID ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@d", act.ActivityDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@t", act.ActivityType); cmd.Parameters.AddWithValue("@ti", act.Title);
            cmd.Parameters.AddWithValue("@de", act.Description ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@m", act.Mood ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@b", userId);
            await cmd.ExecuteNonQueryAsync();
            // LAST_INSERT_ID is per connection in MySQL, so it must run on this same conn right
            // after the insert to return the new row's id.
            await using var idCmd = conn.CreateCommand("SELECT LAST_INSERT_ID();");
            var raw = await idCmd.ExecuteScalarAsync();
            return Convert.ToInt32(raw);
        }
        else
        {
            await using var cmd = conn.CreateCommand(
                "UPDATE kindergarten_activities SET activity_type=@t,title=@ti,description=@de,mood_overall=@m WHERE ActivityID=@id;");
            cmd.Parameters.AddWithValue("@t", act.ActivityType); cmd.Parameters.AddWithValue("@ti", act.Title);
            cmd.Parameters.AddWithValue("@de", act.Description ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@m", act.Mood ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@id", act.ActivityID);
            await cmd.ExecuteNonQueryAsync();
            // The id passed in is returned even if no row matched the update.
            return act.ActivityID;
        }
    }

    public async Task DeleteActivityAsync(int activityId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Deletes by id alone, with no guard check. An unknown id affects no rows and raises no
        // error.
        await using var cmd = conn.CreateCommand("DELETE FROM kindergarten_activities WHERE ActivityID=@id;");
        cmd.Parameters.AddWithValue("@id", activityId);
        await cmd.ExecuteNonQueryAsync();
    }

    // ===================== STUDENT DAILY NOTES =====================
    public async Task<StudentDailyNote?> GetStudentNoteAsync(int studentId, DateOnly date)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT * FROM student_daily_notes WHERE StudentID=@s AND note_date=@d;");
        cmd.Parameters.AddWithValue("@s", studentId); cmd.Parameters.AddWithValue("@d", date.ToString("yyyy-MM-dd"));
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return ReadNote(r);
    }

    private static StudentDailyNote ReadNote(System.Data.Common.DbDataReader r)
    {
        // Reads every column by name, so the query must return all of them.
        int id = DbRows.Int(r, "NoteID"); int sid = DbRows.Int(r, "StudentID"); var d = DateOnly.FromDateTime(DbRows.DateVal(r, "note_date"));
        string? body = r.IsDBNull(r.GetOrdinal("notes")) ? null : DbRows.Text(r, "notes");
        // The BehaviorNote column fills the constructor position right after the notes text.
        string? mood = r.IsDBNull(r.GetOrdinal("BehaviorNote")) ? null : DbRows.Text(r, "BehaviorNote");
        int? appetite = r.IsDBNull(r.GetOrdinal("AppetiteLevel")) ? null : DbRows.Int(r, "AppetiteLevel");
        return new StudentDailyNote(id, sid, d, body, mood, appetite,
            r.IsDBNull(r.GetOrdinal("MealsEaten")) ? null : DbRows.Text(r, "MealsEaten"),
            r.IsDBNull(r.GetOrdinal("snack_items")) ? null : DbRows.Text(r, "snack_items"),
            r.IsDBNull(r.GetOrdinal("ToiletingNotes")) ? null : DbRows.Text(r, "ToiletingNotes"),
            r.IsDBNull(r.GetOrdinal("MentalReadiness")) ? null : DbRows.Text(r, "MentalReadiness"),
            r.IsDBNull(r.GetOrdinal("parent_message")) ? null : DbRows.Text(r, "parent_message"),
            DbRows.Int(r, "sent_to_parent") == 1);
    }

    public async Task<int> SaveStudentNoteAsync(SaveDailyNoteRequest req, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The note is refused for archived students before the stored procedure runs.
        await StudentArchiveGuard.EnsureNotArchivedAsync(conn, null, req.StudentID, ArchiveArea.DailyNote);
        await using var cmd = conn.CreateCommand(
            "CALL sp_upsert_student_daily_note(@s,@d,@m,@app,@nap,@toil,@beh,@hea,@ach,@pm,@b);");
        cmd.Parameters.AddWithValue("@s", req.StudentID); cmd.Parameters.AddWithValue("@d", req.NoteDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@m", req.Mood ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@app", req.Appetite ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@nap", req.NapMinutes ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@toil", req.Toileting ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@beh", req.BehaviorNote ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@hea", req.HealthNote ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ach", req.AchievementNote ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@pm", req.ParentMessage ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@b", userId);
        await cmd.ExecuteNonQueryAsync();
        // Returns whatever LAST_INSERT_ID reports for this connection after the call, converted to
        // int.
        await using var idCmd = conn.CreateCommand("SELECT LAST_INSERT_ID();");
        var id = await idCmd.ExecuteScalarAsync();
        return Convert.ToInt32(id);
    }

    public async Task MarkSentToParentAsync(int studentId, DateOnly date)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "UPDATE student_daily_notes SET sent_to_parent=1,sent_at=NOW() WHERE StudentID=@s AND note_date=@d;");
        cmd.Parameters.AddWithValue("@s", studentId); cmd.Parameters.AddWithValue("@d", date.ToString("yyyy-MM-dd"));
        await cmd.ExecuteNonQueryAsync();
    }

    // ===================== REPORTS =====================
    public async Task<IReadOnlyList<KindergartenDailyReport>> GetDailyReportsAsync(int yearId, DateOnly date, int? classId, int? sectionId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Activities are loaded once, through a separate connection, and the same list is shared
        // by every student's report.
        var activities = await GetActivitiesAsync(yearId, date, classId, sectionId);
        // The class filter applies to the joined class. The section filter also keeps enrollments
        // with no section, matching the way activities are filtered.
        var sidCond = sectionId is not null ? " AND (e.SectionID=@sc OR e.SectionID IS NULL)" : "";
        var cidCond = classId is not null ? " AND c.ClassID=@c" : "";
        await using var cmd = conn.CreateCommand($@"SELECT s.StudentID,s.FullName FROM students s
            JOIN student_class_enrollments e ON e.StudentID=s.StudentID AND e.AcademicYearID=@y
            JOIN classes c ON c.ClassID=e.ClassID WHERE 1=1 {cidCond} {sidCond};");
        cmd.Parameters.AddWithValue("@y", yearId);
        if (classId is not null) cmd.Parameters.AddWithValue("@c", classId.Value);
        if (sectionId is not null) cmd.Parameters.AddWithValue("@sc", sectionId.Value);
        var students = new List<(int Id, string Name)>();
        // The student reader is disposed in this block before the loop, so that conn is free to
        // run the per-student skill commands.
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) students.Add((DbRows.Int(r, "StudentID"), DbRows.Text(r, "FullName")));
        var result = new List<KindergartenDailyReport>();
        foreach (var st in students)
        {
            // Each student adds one note lookup, which opens its own connection, plus one skill
            // query on conn. The total query count therefore grows with the number of students.
            var note = await GetStudentNoteAsync(st.Id, date);
            await using var sc = conn.CreateCommand(
                "SELECT a.AssessmentID,a.StudentID,a.SkillID,s.SkillName,c.CategoryName,c.Icon,COALESCE(a.assessment_date,CURRENT_DATE) AS AssessmentDate,COALESCE(a.`Level`,a.proficiency_level) AS `Level`,a.Notes FROM student_skill_assessments a JOIN skills s ON s.SkillID=a.SkillID JOIN skill_categories c ON c.CategoryID=s.CategoryID WHERE a.StudentID=@s ORDER BY a.assessment_date DESC;");
            sc.Parameters.AddWithValue("@s", st.Id);
            var skills = new List<StudentSkillAssessment>();
            // This reader is declared inside the loop body, so it is disposed at the end of each
            // pass, before the next student's command runs on conn.
            await using var sr = await sc.ExecuteReaderAsync();
            while (await sr.ReadAsync())
                skills.Add(new StudentSkillAssessment(DbRows.Int(sr, "AssessmentID"), DbRows.Int(sr, "StudentID"), DbRows.Int(sr, "SkillID"),
                    DbRows.Text(sr, "SkillName"), DbRows.Text(sr, "CategoryName"), sr.IsDBNull(sr.GetOrdinal("Icon")) ? null : DbRows.Text(sr, "Icon"),
                    DateOnly.FromDateTime(DbRows.DateVal(sr, "AssessmentDate")), DbRows.Int(sr, "Level"), sr.IsDBNull(sr.GetOrdinal("Notes")) ? null : DbRows.Text(sr, "Notes")));
            result.Add(new KindergartenDailyReport(st.Id, st.Name, date, activities, note, skills));
        }
        return result;
    }

    public async Task<IReadOnlyList<StudentSkillAssessment>> GetSkillProgressAsync(int studentId, int? skillId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // With no skillId, every skill the student has been assessed on is returned. With a
        // skillId, only that skill's assessments are returned.
        var skillFilter = skillId is not null ? " AND a.SkillID=@sk" : "";
        await using var cmd = conn.CreateCommand(
            $@"SELECT a.AssessmentID,a.StudentID,a.SkillID,s.SkillName,c.CategoryName,c.Icon,COALESCE(a.assessment_date,CURRENT_DATE) AS AssessmentDate,
                       COALESCE(a.`Level`,a.proficiency_level) AS `Level`,a.Notes
               FROM student_skill_assessments a
               JOIN skills s ON s.SkillID=a.SkillID JOIN skill_categories c ON c.CategoryID=s.CategoryID
               WHERE a.StudentID=@s {skillFilter} ORDER BY a.assessment_date;");
        cmd.Parameters.AddWithValue("@s", studentId);
        if (skillId is not null) cmd.Parameters.AddWithValue("@sk", skillId.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<StudentSkillAssessment>();
        while (await r.ReadAsync())
            list.Add(new StudentSkillAssessment(DbRows.Int(r, "AssessmentID"), DbRows.Int(r, "StudentID"), DbRows.Int(r, "SkillID"),
                DbRows.Text(r, "SkillName"), DbRows.Text(r, "CategoryName"), r.IsDBNull(r.GetOrdinal("Icon")) ? null : DbRows.Text(r, "Icon"),
                DateOnly.FromDateTime(DbRows.DateVal(r, "AssessmentDate")), DbRows.Int(r, "Level"), r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes")));
        return list;
    }
}
