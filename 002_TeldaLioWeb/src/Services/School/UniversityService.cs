/*
 * Provides the MySQL data access for university-style course registration, grading and graduation
 * checks. Each public method opens its own connection from the factory. The private helpers take
 * that open connection so that guards, score-to-grade lookups and writes all run on it. A
 * registration's status text is the hinge: WithdrawAsync sets the withdrawn status, and the grade
 * savers set the passed, repeat or blank-score status. GetStudentGpaAsync reads those rows back,
 * leaves out withdrawn rows and replaced attempts, and turns them into semester and cumulative
 * GPA. GetGraduationProgressAsync then compares that GPA with a stage's requirement rule.
 */
using System.Data.Common;
using MySqlConnector;
using TeldaLio.Web.Data;
using static TeldaLio.Web.Data.DbConnectionExtensions;

namespace TeldaLio.Web.Services.School;

public sealed class UniversityService
{
    /// <summary>
    /// Factory for the connections that every public method opens and disposes within its own call.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    public UniversityService(MelroliaConnectionFactory db) { _db = db; }

    /// <summary>
    /// Looks up the registration's academic year on the caller's connection and rejects
    /// the action when that year is closed.
    /// </summary>
    private static async Task EnsureRegYearOpenAsync(DbConnection conn, int regId, string action)
    {
        // Resolves the year through the registration row because callers pass only a registration
        // id. An unknown id throws here, before any later check or write.
        await using var c = conn.CreateCommand("SELECT AcademicYearID FROM courseregistrations WHERE CourseRegID=@id");
        c.Parameters.AddWithValue("@id", regId);
        var ay = await c.ExecuteScalarAsync();
        if (ay is null or DBNull) throw new InvalidOperationException($"course registration #{regId} not found");
        // Passes null for the transaction argument, so the guard runs outside any transaction on
        // the same connection.
        await AcademicYearGuard.EnsureOpenAsync(conn, null, Convert.ToInt32(ay), action);
    }

    /// <summary>
    /// Returns true when the registration's section, subject and academic year match a
    /// section_subjects row assigned to the given staff member. Otherwise the scalar comes back
    /// null.
    /// </summary>
    public async Task<bool> IsRegInTeacherLoadAsync(int staffId, int regId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT cr.CourseRegID FROM courseregistrations cr " +
            "JOIN section_subjects ss ON ss.SectionID=cr.SectionID AND ss.SubjectID=cr.SubjectID AND ss.AcademicYearID=cr.AcademicYearID " +
            "WHERE cr.CourseRegID=@id AND ss.StaffID=@sid");
        cmd.Parameters.AddWithValue("@id", regId);
        cmd.Parameters.AddWithValue("@sid", staffId);
        return await cmd.ExecuteScalarAsync() is not null;
    }

    public async Task<IReadOnlyList<GpaScaleRow>> GetGpaScaleAsync()
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT GpaScaleID, MinScore, LetterGrade, GradePoints, IsPassing FROM gpa_scale ORDER BY MinScore DESC");
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<GpaScaleRow>();
        while (await r.ReadAsync())
            list.Add(new GpaScaleRow(DbRows.Int(r, "GpaScaleID"), DbRows.Decimal(r, "MinScore"),
                DbRows.Text(r, "LetterGrade"), DbRows.Decimal(r, "GradePoints"), DbRows.Int(r, "IsPassing") == 1));
        return list;
    }

    public async Task SaveGpaScaleAsync(IReadOnlyList<GpaScaleRow> rows)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // The delete and all inserts share one transaction, so nothing is kept unless CommitAsync
        // is reached. Disposing an uncommitted transaction rolls it back.
        await using var tx = await conn.BeginTransactionAsync();

        // Replaces the whole scale: every existing band is removed, and an empty list leaves the
        // table empty.
        await using var del = conn.CreateCommand("DELETE FROM gpa_scale", tx);
        await del.ExecuteNonQueryAsync();

        foreach (var g in rows.OrderByDescending(x => x.MinScore))
        {
            // GpaScaleID is not supplied, so each saved band gets a newly generated id rather than
            // the one it was read with.
            await using var ins = conn.CreateCommand(
                "INSERT INTO gpa_scale (MinScore, LetterGrade, GradePoints, IsPassing) " +
                "VALUES (@min, @letter, @pts, @pass)", tx);
            ins.Parameters.AddWithValue("@min", g.MinScore); ins.Parameters.AddWithValue("@letter", g.LetterGrade.Trim());
            ins.Parameters.AddWithValue("@pts", g.GradePoints); ins.Parameters.AddWithValue("@pass", g.IsPassing ? 1 : 0);
            await ins.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }

    private async Task<(string letter, decimal points, bool passed)> ScoreToGradeAsync(
        DbConnection conn, decimal score)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT LetterGrade, GradePoints, IsPassing FROM gpa_scale WHERE MinScore <= @s ORDER BY MinScore DESC LIMIT 1");
        cmd.Parameters.AddWithValue("@s", score);
        await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
            return (DbRows.Text(r, "LetterGrade"), DbRows.Decimal(r, "GradePoints"),
                    DbRows.Int(r, "IsPassing") == 1);
        // A score below every band's MinScore, or an empty scale, falls back to a failing F with 0
        // points.
        return ("F", 0m, false);
    }

    public async Task<IReadOnlyList<CourseRegRow>> GetRegistrationsAsync(
        int? studentId, int? yearId, int? gradeId, int? sectionId, int? semesterNo)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // IsDeleted=0 is always present, so the WHERE clause is never empty and soft-deleted rows
        // never appear.
        var where = new List<string> { "cr.IsDeleted=0" };
        if (studentId is not null) where.Add("cr.StudentID=@sid");
        if (yearId is not null) where.Add("cr.AcademicYearID=@yid");
        if (semesterNo is not null) where.Add("cr.SemesterNo=@sem");
        // The grade filter uses alias s, and the ordering uses sub. Both aliases, like cr, must be
        // defined by the CourseSql.Course text.
        if (gradeId is not null) where.Add("s.GradeID=@gid");
        if (sectionId is not null) where.Add("cr.SectionID=@secid");

        await using var cmd = conn.CreateCommand(
            CourseSql.Course +
            " WHERE " + string.Join(" AND ", where) + " ORDER BY sub.SubjectName");
        // Parameters are added under the same null checks as the conditions above; the two blocks
        // must stay in step.
        if (studentId is not null) cmd.Parameters.AddWithValue("@sid", studentId.Value);
        if (yearId is not null) cmd.Parameters.AddWithValue("@yid", yearId.Value);
        if (semesterNo is not null) cmd.Parameters.AddWithValue("@sem", semesterNo.Value);
        if (gradeId is not null) cmd.Parameters.AddWithValue("@gid", gradeId.Value);
        if (sectionId is not null) cmd.Parameters.AddWithValue("@secid", sectionId.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<CourseRegRow>();
        while (await r.ReadAsync()) list.Add(ReadRegRow(r));
        return list;
    }

    /// <summary>Read a row from the full course registration view query.</summary>
    private static CourseRegRow ReadRegRow(DbDataReader r)
    {
        // Score, LetterGrade, GradePoints and IsPassed stay null for a registration with no grade
        // yet, so each is tested with IsDBNull first.
        decimal? score = r.IsDBNull(r.GetOrdinal("Score")) ? null : DbRows.Decimal(r, "Score");
        string? letter = r.IsDBNull(r.GetOrdinal("LetterGrade")) ? null : DbRows.Text(r, "LetterGrade");
        decimal? gradePoints = r.IsDBNull(r.GetOrdinal("GradePoints")) ? null : DbRows.Decimal(r, "GradePoints");
        // Only a stored 1 becomes true. NULL stays null, so an ungraded row is distinct from a
        // failed one.
        bool? passed = r.IsDBNull(r.GetOrdinal("IsPassed"))
            ? null : DbRows.Int(r, "IsPassed") == 1;
        return new CourseRegRow(
            DbRows.Int(r, "CourseRegID"), DbRows.Int(r, "StudentID"),
            DbRows.Text(r, "StudentName"), DbRows.Text(r, "NationalCode"),
            DbRows.Int(r, "SubjectID"), DbRows.Text(r, "SubjectCode"),
            DbRows.Text(r, "SubjectName"), DbRows.Text(r, "SubjectType"),
            DbRows.Int(r, "SemesterNo"), DbRows.Int(r, "CreditHours"),
            DbRows.Text(r, "RegistrationType"),
            score, letter, gradePoints, passed,
            r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
            false);
    }

    /// <summary>Register a student for a single course.</summary>
    public async Task RegisterCourseAsync(int studentId, int subjectId, int yearId, int semesterNo, int userId)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // Archived students cannot be registered.
        await StudentArchiveGuard.EnsureNotArchivedAsync(conn, null, studentId, "course registration");
        await AcademicYearGuard.EnsureOpenAsync(conn, null, yearId, "course registration");
        await using var chCmd = conn.CreateCommand(
            "SELECT CreditHours FROM subjects WHERE SubjectID=@sid", null);
        chCmd.Parameters.AddWithValue("@sid", subjectId);
        // A subject with no row makes ExecuteScalarAsync return null, and the registration is then
        // stored with 3 credit hours.
        var credits = Convert.ToInt32(await chCmd.ExecuteScalarAsync() ?? 3);
        await using var ins = conn.CreateCommand(
            "INSERT INTO courseregistrations (StudentID, AcademicYearID, SubjectID, SemesterNo, CreditHours, CreatedBy) " +
            "VALUES (@sid, @yid, @sub, @sem, @cr, @uid)");
        ins.Parameters.AddWithValue("@sid", studentId); ins.Parameters.AddWithValue("@yid", yearId);
        ins.Parameters.AddWithValue("@sub", subjectId); ins.Parameters.AddWithValue("@sem", semesterNo);
        ins.Parameters.AddWithValue("@cr", credits); ins.Parameters.AddWithValue("@uid", userId);
        await ins.ExecuteNonQueryAsync();
    }

    /// <summary>Bulk-register the given subjects for every student in a grade (whole grade, or one section).
    /// The inserts run in a single transaction.</summary>
    public async Task BulkRegisterAsync(BulkRegisterRequest req)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // Checked once for the whole request, before any students are read.
        await AcademicYearGuard.EnsureOpenAsync(conn, null, req.AcademicYearID, "course registration");

        // The table name contains spaces, so it must stay wrapped in backticks.
        await using var studCmd = conn.CreateCommand(
            "SELECT StudentID FROM `grade year section` WHERE AcademicYearID=@yid AND GradeID=@gid" +
            (req.SectionID is not null ? " AND SectionID=@secid" : ""));
        studCmd.Parameters.AddWithValue("@yid", req.AcademicYearID); studCmd.Parameters.AddWithValue("@gid", req.GradeID);
        if (req.SectionID is not null) studCmd.Parameters.AddWithValue("@secid", req.SectionID.Value);
        var studentIds = new List<int>();
        // The reader is disposed in its own block, which frees the connection for the commands
        // that follow.
        await using (var r = await studCmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync()) studentIds.Add(r.GetInt32(0));
        }

        // With no matching students the method returns before opening a transaction, so no credit
        // lookups run.
        if (studentIds.Count == 0) return;

        await using var tx = await conn.BeginTransactionAsync();
        // Credits are looked up once per subject and reused for every student. Two subjects across
        // 30 students give 2 lookups and 60 inserts.
        foreach (var subjectId in req.SubjectIDs)
        {
            await using var chCmd = conn.CreateCommand(
                "SELECT CreditHours FROM subjects WHERE SubjectID=@sid", tx);
            chCmd.Parameters.AddWithValue("@sid", subjectId);
            var credits = Convert.ToInt32(await chCmd.ExecuteScalarAsync() ?? 3);

            foreach (var stuId in studentIds)
            {
                await using var ins = conn.CreateCommand(
                    "INSERT INTO courseregistrations (StudentID, AcademicYearID, SubjectID, SemesterNo, CreditHours, CreatedBy) " +
                    "VALUES (@sid, @yid, @sub, @sem, @cr, @uid)", tx);
                ins.Parameters.AddWithValue("@sid", stuId); ins.Parameters.AddWithValue("@yid", req.AcademicYearID);
                ins.Parameters.AddWithValue("@sub", subjectId); ins.Parameters.AddWithValue("@sem", req.SemesterNo);
                ins.Parameters.AddWithValue("@cr", credits); ins.Parameters.AddWithValue("@uid", req.CreatedBy);
                await ins.ExecuteNonQueryAsync();
            }
        }
        await tx.CommitAsync();
    }

    /// <summary>Withdraw a live registration. Only allowed while the grade is still
    /// blank (score NULL) and the row isn't marked passed or repeat.</summary>
    public async Task WithdrawAsync(int regId, int userId)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // Runs first, so a missing registration or a closed year throws before the status check.
        await EnsureRegYearOpenAsync(conn, regId, "course registration");
        await using (var chk = conn.CreateCommand(
            "SELECT Score, RegistrationType FROM courseregistrations WHERE CourseRegID=@id"))
        {
            chk.Parameters.AddWithValue("@id", regId);
            await using var rr = await chk.ExecuteReaderAsync();
            if (!await rr.ReadAsync()) throw new InvalidOperationException("course registration not found");
            // Column 0 is Score. Any stored score, or a passed or repeat status, blocks
            // withdrawal.
            if (!rr.IsDBNull(0) || DbRows.Text(rr, "RegistrationType") is "قبول" or "مجدد")
                throw new InvalidOperationException("only a blank, live registration can be withdrawn");
        }
        // Withdrawal keeps the row and only changes its status. GetStudentGpaAsync later filters
        // that status out.
        await using var cmd = conn.CreateCommand(
            "UPDATE courseregistrations SET RegistrationType='انصراف', UpdatedBy=@uid WHERE CourseRegID=@id");
        cmd.Parameters.AddWithValue("@uid", userId); cmd.Parameters.AddWithValue("@id", regId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Delete a course registration. Allowed only when no grade has been
    /// issued for it (score is NULL).</summary>
    public async Task DeleteRegistrationAsync(int regId)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // An unknown registration id throws inside the year guard, so the scalar below always
        // refers to an existing row.
        await EnsureRegYearOpenAsync(conn, regId, "course registration");
        await using (var chk = conn.CreateCommand(
            "SELECT Score FROM courseregistrations WHERE CourseRegID=@id"))
        {
            chk.Parameters.AddWithValue("@id", regId);
            var score = await chk.ExecuteScalarAsync();
            if (score is not null && score is not DBNull)
                throw new InvalidOperationException("grade issued — cannot delete (withdraw the course first)");
        }

        // A soft delete: the row stays in the table with IsDeleted=1 and a timestamp. Both the
        // registration list and the GPA query skip such rows.
        await using var cmd = conn.CreateCommand(
            "UPDATE courseregistrations SET IsDeleted=1, DeletedAt=NOW() WHERE CourseRegID=@id");
        cmd.Parameters.AddWithValue("@id", regId);
        await cmd.ExecuteNonQueryAsync();
    }

    private static void EnsureScore(decimal? score)
    {
        // A null score is allowed and means the grade is cleared. Bounds are inclusive, so 0 and
        // 100 both pass while 100.5 throws.
        if (score.HasValue && (score < 0 || score > 100))
            throw new InvalidOperationException($"score {score} out of range (0–100)");
    }

    /// <summary>Normalize and save a grade — re-derive LetterGrade/GradePoints/IsPassed from
    /// the score via gpa_scale and set RegistrationType accordingly.</summary>
    public async Task SaveGradeAsync(int regId, decimal? finalScore, int userId)
    {
        EnsureScore(finalScore);
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // Year guard: reject before any score write.
        await EnsureRegYearOpenAsync(conn, regId, "grade update");

        // These stay null when the score is cleared, so the UPDATE writes NULL into all three
        // grade columns.
        string? letter = null;
        decimal? points = null;
        bool? passed = null;
        if (finalScore is not null)
        {
            var g = await ScoreToGradeAsync(conn, finalScore.Value);
            letter = g.letter; points = g.points; passed = g.passed;
        }

        // A null score sets the blank-score status. Otherwise the passed status is used when the
        // scale band passes, and the repeat status when it does not; a score of 0 is a real grade
        // and gets the repeat status.
        var statType = finalScore is null ? "تعلیق" :
            passed == true ? "قبول" : "مجدد";

        await using var cmd = conn.CreateCommand(
            "UPDATE courseregistrations SET Score=@s, LetterGrade=@lg, GradePoints=@gp, IsPassed=@ip, " +
            "RegistrationType=@rt, UpdatedBy=@uid WHERE CourseRegID=@id");
        // Nullable values are sent as DBNull.Value because a bare null does not bind as SQL NULL.
        cmd.Parameters.AddWithValue("@s", finalScore ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@lg", letter ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@gp", points ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ip", passed ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@rt", statType);
        cmd.Parameters.AddWithValue("@uid", userId);
        cmd.Parameters.AddWithValue("@id", regId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Bulk-save grades on a single connection. Each entry is
    /// (courseRegID, score-or-null); null ⇒ blank.</summary>
    public async Task<int> BulkSaveGradesAsync(
        IReadOnlyList<(int regId, decimal? score)> grades, int userId)
    {
        // Every score is range-checked before the connection opens, so one bad entry rejects the
        // batch with nothing written.
        foreach (var g in grades) EnsureScore(g.score);
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // Year guard BEFORE the first UPDATE: a closed year must reject the WHOLE batch.
        foreach (var rid in grades.Select(g => g.regId).Distinct())
            await EnsureRegYearOpenAsync(conn, rid, "grade update");
        int updated = 0;
        // Entries are applied in list order. A repeated registration id is checked once, written
        // once per entry, and the last entry's score remains.
        foreach (var (regId, score) in grades)
        {
            await SaveGradeInConnAsync(conn, regId, score, userId);
            updated++;
        }
        // Counts list entries, including repeats, rather than rows the database reports as
        // changed.
        return updated;
    }

    /// <summary>
    /// Applies the same score-to-grade and status rules as SaveGradeAsync but does no year check of
    /// its own. Callers must run EnsureRegYearOpenAsync first.
    /// </summary>
    private async Task SaveGradeInConnAsync(DbConnection conn, int regId, decimal? score, int userId)
    {
        string? letter = null;
        decimal? points = null;
        bool? passed = null;
        if (score is not null)
        {
            var g = await ScoreToGradeAsync(conn, score.Value);
            letter = g.letter; points = g.points; passed = g.passed;
        }
        var statType = score is null ? "تعلیق" : passed == true ? "قبول" : "مجدد";

        await using var cmd = conn.CreateCommand(
            "UPDATE courseregistrations SET Score=@s, LetterGrade=@lg, GradePoints=@gp, IsPassed=@ip, " +
            "RegistrationType=@rt, UpdatedBy=@uid WHERE CourseRegID=@id");
        cmd.Parameters.AddWithValue("@s", score ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@lg", letter ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@gp", points ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ip", passed ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@rt", statType);
        cmd.Parameters.AddWithValue("@uid", userId);
        cmd.Parameters.AddWithValue("@id", regId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<StudentGpaSummary?> GetStudentGpaAsync(int studentId)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        await using var nameCmd = conn.CreateCommand(
            "SELECT CONCAT(SchoolerFirstName, ' ', SchoolerLastName) AS NameOfSchooler FROM schoolers WHERE SchoolerID=@sid");
        nameCmd.Parameters.AddWithValue("@sid", studentId);
        // The cast yields null when no student row exists, and the method then returns null. Under
        // MySQL, CONCAT also returns NULL when either name part is NULL.
        var name = await nameCmd.ExecuteScalarAsync() as string;
        if (name is null) return null;

        await using var regsCmd = conn.CreateCommand(
            CourseSql.Course +
            " WHERE cr.IsDeleted=0 AND cr.StudentID=@sid AND (RegistrationType IS NULL OR RegistrationType <> 'انصراف') ORDER BY cr.AcademicYearID, cr.SemesterNo, sub.SubjectName");
        regsCmd.Parameters.AddWithValue("@sid", studentId);
        regsCmd.Parameters.AddWithValue("@pn", name);

        // Groups rows by (year, semester) and keeps the year's display name next to that term's
        // course list.
        var semMap = new Dictionary<(int year, int semester), (string year, List<CourseRegRow> courses)>();
        await using (var r = await regsCmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                int year = DbRows.Int(r, "AcademicYearID"), sem = DbRows.Int(r, "SemesterNo");
                var row = ReadRegRow(r);
                if (!semMap.TryGetValue((year, sem), out var slot))
                    semMap[(year, sem)] = slot = (DbRows.Text(r, "YearName"), new List<CourseRegRow>());
                slot.courses.Add(row);
            }
        }

        // Flag replaced attempts: a graded registration counts only if it is the last attempt
        // for its subject in year/semester order.
        var latestBySubject = semMap
            .SelectMany(kv => kv.Value.courses
                .Where(c => c.RegStatus != "انصراف" && c.GradePoints is not null)
                .Select(c => (kv.Key, c)))
            .GroupBy(x => x.c.SubjectID)
            .ToDictionary(g => g.Key, g => g.Last().c.RegID);
        foreach (var kv in semMap)
        {
            var courses = kv.Value.courses;
            for (int i = 0; i < courses.Count; i++)
            {
                var c = courses[i];
                // Marks every earlier graded attempt as replaced. A subject graded in year 1 and
                // again in year 2 flags the year-1 row, while the year-2 row stays live.
                if (c.RegStatus is not "انصراف" && c.GradePoints is not null
                    && latestBySubject.TryGetValue(c.SubjectID, out var latest)
                    && latest != c.RegID)
                    courses[i] = c with { IsReplaced = true };
            }
        }

        var semesters = new List<SemesterGpa>();
        decimal totalPoints = 0; int totalCredits = 0, totalPassed = 0;
        foreach (var ((yearId, semid), (yearName, courses)) in semMap)
        {
            // Term figures include replaced attempts. Only graded credits count, so an ungraded
            // 3-credit course adds nothing to semCred or semPoints.
            int semCred = courses.Where(c => c.RegStatus != "انصراف" && c.GradePoints is not null).Sum(c => c.CreditHours);
            int semPassed = courses.Where(c => c.IsPassed == true).Sum(c => c.CreditHours);
            decimal semPoints = courses.Where(c => c.RegStatus != "انصراف" && c.GradePoints is not null)
                .Sum(c => c.GradePoints!.Value * c.CreditHours);
            // A credit-weighted average: 3 credits at 4.0 plus 2 credits at 3.0 give 18 / 5 =
            // 3.600. A term with no graded credits reports 0.
            decimal semGpa = semCred > 0 ? Math.Round(semPoints / semCred, 3) : 0;

            // Replaced attempts are left out of the cumulative totals.
            var liveCourses = courses.Where(c => !c.IsReplaced).ToList();
            totalCredits += liveCourses.Where(c => c.RegStatus != "انصراف" && c.GradePoints is not null).Sum(c => c.CreditHours);
            totalPassed += liveCourses.Where(c => c.IsPassed == true).Sum(c => c.CreditHours);
            totalPoints += liveCourses.Where(c => c.RegStatus != "انصراف" && c.GradePoints is not null)
                .Sum(c => c.GradePoints!.Value * c.CreditHours);

            semesters.Add(new SemesterGpa(yearId, yearName, semid, semGpa, semCred, semPassed, courses));
        }
        // Rounded to 3 decimals like the term GPA, and 0 when the student has no graded credits.
        decimal cumulative = totalCredits > 0 ? Math.Round(totalPoints / totalCredits, 3) : 0;
        return new StudentGpaSummary(studentId, name, semesters, cumulative, totalCredits, totalPassed);
    }

    public async Task<IReadOnlyList<GradRequirement>> GetGradRequirementsAsync(int? stageId)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // An empty string when no stage is given, so the query then returns every rule.
        var where = stageId is null ? "" : "WHERE StageID=@sid";
        await using var cmd = conn.CreateCommand(
            "SELECT ReqID, StageID, ProgramName, TotalCreditsRequired, MinimumGPA, MaxYears, Notes " +
            "FROM graduation_requirements " + where + " ORDER BY ProgramName");
        if (stageId is not null) cmd.Parameters.AddWithValue("@sid", stageId.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<GradRequirement>();
        while (await r.ReadAsync())
            list.Add(new GradRequirement(DbRows.Int(r, "ReqID"), DbRows.Int(r, "StageID"), DbRows.Text(r, "ProgramName"),
                DbRows.Int(r, "TotalCreditsRequired"), DbRows.Decimal(r, "MinimumGPA"),
                r.IsDBNull(r.GetOrdinal("MaxYears")) ? null : DbRows.Int(r, "MaxYears"),
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes")));
        return list;
    }

    /// <summary>Upsert a graduation requirement rule holding the total-credits
    /// and cumulative-GPA thresholds. ReqID > 0 updates that row; ReqID 0 inserts a new row
    /// and returns its id.</summary>
    public async Task<int> SaveGradRequirementAsync(GradRequirement req, int userId)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // ReqID 0 inserts. Any other value, including a negative one, goes to the UPDATE branch.
        if (req.ReqID == 0)
        {
            await using var cmd = conn.CreateCommand(
                "INSERT INTO graduation_requirements (StageID, ProgramName, TotalCreditsRequired, MinimumGPA, MaxYears, Notes, CreatedBy) " +
                "VALUES (@sid, @pn, @tc, @gpa, @my, @no, @uid)");
            cmd.Parameters.AddWithValue("@sid", req.StageID); cmd.Parameters.AddWithValue("@pn", req.ProgramName);
            cmd.Parameters.AddWithValue("@tc", req.TotalCreditsRequired); cmd.Parameters.AddWithValue("@gpa", req.MinimumGPA);
            cmd.Parameters.AddWithValue("@my", req.MaxYears ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@no", req.Notes ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@uid", userId);
            await cmd.ExecuteNonQueryAsync();
            // LAST_INSERT_ID is tracked per connection in MySQL, so it must run on this same open
            // connection right after the insert.
            await using var idCmd = conn.CreateCommand("SELECT LAST_INSERT_ID()");
            return Convert.ToInt32(await idCmd.ExecuteScalarAsync());
        }
        else
        {
            // The UPDATE leaves CreatedBy untouched, so userId only matters for new rows. An id
            // that matches no row changes nothing and is still returned.
            await using var cmd = conn.CreateCommand(
                "UPDATE graduation_requirements SET StageID=@sid, ProgramName=@pn, TotalCreditsRequired=@tc, " +
                "MinimumGPA=@gpa, MaxYears=@my, Notes=@no WHERE ReqID=@id");
            cmd.Parameters.AddWithValue("@sid", req.StageID); cmd.Parameters.AddWithValue("@pn", req.ProgramName);
            cmd.Parameters.AddWithValue("@tc", req.TotalCreditsRequired); cmd.Parameters.AddWithValue("@gpa", req.MinimumGPA);
            cmd.Parameters.AddWithValue("@my", req.MaxYears ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@no", req.Notes ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@id", req.ReqID);
            await cmd.ExecuteNonQueryAsync();
            return req.ReqID;
        }
    }

    public async Task DeleteGradRequirementAsync(int reqId)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // A hard delete, unlike DeleteRegistrationAsync, which only flags the row.
        await using var cmd = conn.CreateCommand("DELETE FROM graduation_requirements WHERE ReqID=@id");
        cmd.Parameters.AddWithValue("@id", reqId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Check a student's graduation eligibility against their stage's requirement rule —
    /// enforces the total-credits and cumulative-GPA thresholds.
    /// Returns null if the student is not found.</summary>
    public async Task<GraduationProgress?> GetGraduationProgressAsync(int studentId)
    {
        // Reuses the full GPA calculation on its own connection. A student that does not exist
        // ends the method with null.
        var gpa = await GetStudentGpaAsync(studentId);
        if (gpa is null) return null;

        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // The schoolers.GradeID value is what this method uses as the stage id for matching a
        // requirement rule.
        await using var stageCmd = conn.CreateCommand("SELECT GradeID FROM schoolers WHERE SchoolerID=@sid");
        stageCmd.Parameters.AddWithValue("@sid", studentId);
        var stageVal = await stageCmd.ExecuteScalarAsync();
        int? stageId = stageVal is not null and not DBNull ? Convert.ToInt32(stageVal) : null;
        GradRequirement? req = null;
        if (stageId is not null)
            req = (await GetGradRequirementsAsync(stageId)).FirstOrDefault();

        // Without a matching rule the check falls back to 120 credits and a 2.00 minimum GPA, and
        // the rule id and name are returned as null.
        int totalNeeded = req?.TotalCreditsRequired ?? 120;
        decimal minGpa = req?.MinimumGPA ?? 2.00m;
        // Progress is a percentage rounded to one decimal: 90 credits out of 120 gives 75.0. It
        // can pass 100, and eligibility needs at least 100 together with the GPA threshold.
        decimal progress = totalNeeded > 0 ? Math.Round((decimal)gpa.TotalCreditsEarned / totalNeeded * 100, 1) : 0;
        bool gpaOk = gpa.CumulativeGpa >= minGpa;
        bool eligible = progress >= 100 && gpaOk;
        return new GraduationProgress(studentId, gpa.StudentName, req?.ReqID, req?.ProgramName,
            totalNeeded, gpa.TotalCreditsEarned, progress, gpa.CumulativeGpa, minGpa, gpaOk, eligible);
    }

    public async Task<IReadOnlyList<object>> GetAvailableSubjectsAsync(int studentId, int yearId, int semesterNo)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // Reads the view for one student, year and semester, including a flag that marks subjects
        // the student is already registered for.
        await using var cmd = conn.CreateCommand(
            "SELECT SubjectID, SubjectName, SubjectCode, Stages, CreditHours, SubjectType, " +
            "IsAlreadyRegistered " +
            "FROM vw_registration_view WHERE StudentID=@sid AND AcademicYearID=@yid AND SemesterNo=@sem " +
            "ORDER BY SubjectName");
        cmd.Parameters.AddWithValue("@sid", studentId); cmd.Parameters.AddWithValue("@yid", yearId); cmd.Parameters.AddWithValue("@sem", semesterNo);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<object>();
        while (await r.ReadAsync())
            list.Add(new { SubjectID = DbRows.Int(r, "SubjectID"), SubjectName = DbRows.Text(r, "SubjectName"),
                SubjectCode = DbRows.Text(r, "SubjectCode"), Type = DbRows.Text(r, "SubjectType"),
                CreditHours = DbRows.Int(r, "CreditHours"), SectionName = r.IsDBNull(r.GetOrdinal("Stages")) ? null : DbRows.Text(r, "Stages"),
                IsRegistered = DbRows.Int(r, "IsAlreadyRegistered") == 1 });
        return list;
    }
}
