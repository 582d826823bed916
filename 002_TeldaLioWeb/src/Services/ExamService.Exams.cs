/*
 * Manages exam terms, exams and per-student grade entry by running SQL text from MelroliaSql.Exam
 * and mapping the rows into ExamTermItem, ExamItem and ExamGradeItem records. Write methods follow
 * the same gate order. They first read or validate the target, then AcademicYearGuard rejects a
 * closed year, then lock and scope checks run, and changes are made last, inside a transaction
 * where several statements must succeed together. Exam creation first passes the request through
 * ResolveKindAsync and then through ValidateExamScopeAsync. Each returns an adjusted copy of the
 * request, and later steps use that copy. KindOf decides an exam's kind when reading, from the
 * stored value or else from its title, term name and round.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.School;

namespace TeldaLio.Web.Services;

/// <summary>
/// Holds no state besides the connection factory. Every public method opens and disposes its own
/// connection, and no transaction lives beyond a single call.
/// </summary>
public sealed class ExamService
{
    /// <summary>
    /// Connection factory; each method calls OpenAsync on the connection it returns before issuing
    /// any command.
    /// </summary>
    private readonly MelroliaConnectionFactory db;

    public ExamService(MelroliaConnectionFactory db) => this.db = db;

    /// <summary>هل الامتحان ضمن حمل هذا الموظف (مقرر يدرّسه في عام امتحانه)؟</summary>
    public async Task<bool> IsExamInTeacherLoadAsync(int staffId, int examId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(MelroliaSql.Exam.IsExamInTeacherLoad);
        cmd.Parameters.AddWithValue("@examId", examId);
        cmd.Parameters.AddWithValue("@staffId", staffId);
        // Only null versus non-null matters here. A query that finds no row returns null, which
        // gives false, and the scalar's value is never inspected.
        var cnt = await cmd.ExecuteScalarAsync();
        return cnt is not null;
    }

    /// <summary>شعب الامتحان داخل «حمل المعلم في عام امتحانه» (لقيود الدخول للدرجات).</summary>
    public async Task<IReadOnlyList<int>> GetTeacherExamSectionsAsync(int staffId, int examId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(MelroliaSql.Exam.GetTeacherExamSections);
        cmd.Parameters.AddWithValue("@examId", examId);
        cmd.Parameters.AddWithValue("@staffId", staffId);
        // The first column of each row is read as a section id. An empty list means none of this
        // exam's sections fall in the teacher's load. The list fits the onlySections argument of
        // GetExamGradesAsync and SaveExamGradesAsync.
        var list = new List<int>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(r.GetInt32(0));
        return list;
    }

    // -- فترات الامتحانات --

    public async Task<IReadOnlyList<ExamTermItem>> GetExamTermsAsync(int yearId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(MelroliaSql.Exam.GetExamTerms);
        cmd.Parameters.AddWithValue("@yearId", yearId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<ExamTermItem>();
        // Rows are kept in the order the query returns them. Flag columns arrive as integers and
        // only the value 1 maps to true. A NULL notes column becomes null instead of going through
        // DbRows.Text.
        while (await r.ReadAsync())
        {
            list.Add(new ExamTermItem(
                DbRows.Int(r, "examtermid"),
                DbRows.Int(r, "academicyearid"),
                DbRows.Text(r, "yearname"),
                DbRows.Text(r, "termcode"),
                DbRows.Text(r, "termname"),
                DbRows.DateVal(r, "start_date"),
                DbRows.DateVal(r, "end_date"),
                DbRows.Int(r, "isactive") == 1,
                DbRows.Int(r, "is_locked") == 1,
                DbRows.Int(r, "examcount"),
                r.IsDBNull(r.GetOrdinal("notes")) ? null : DbRows.Text(r, "notes")));
        }
        return list;
    }

    public async Task<ExamTermItem> CreateExamTermAsync(SaveExamTermRequest req, int userId)
    {
        // Input is checked before any connection is opened, so bad requests cost no database round
        // trip.
        if (string.IsNullOrWhiteSpace(req.TermCode) || string.IsNullOrWhiteSpace(req.TermName))
            throw new InvalidOperationException("الرجاء إدخال رمز الفترة واسمها.");
        // Equal start and end values are rejected as well as reversed ones.
        if (req.StartDate >= req.EndDate)
            throw new InvalidOperationException("تاريخ نهاية الفترة يجب أن يكون بعد تاريخ بدايتها.");

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // The year check runs outside the transaction (null transaction argument), so a closed
        // year stops the call before anything is begun.
        await AcademicYearGuard.EnsureOpenAsync(conn, null, req.AcademicYearID, "السنة الدراسية مقفلة؛ لا يمكن إضافة فترة امتحانية.");

        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            var cmd = conn.CreateCommand(MelroliaSql.Exam.CreateExamTerm, tx);
            cmd.Parameters.AddWithValue("@yearId", req.AcademicYearID);
            // Code and name are trimmed and the dates keep only their date part. Only an explicit
            // false for IsActive stores 0; any other value stores 1.
            cmd.Parameters.AddWithValue("@code", req.TermCode.Trim());
            cmd.Parameters.AddWithValue("@name", req.TermName.Trim());
            cmd.Parameters.AddWithValue("@start", req.StartDate.Date);
            cmd.Parameters.AddWithValue("@end", req.EndDate.Date);
            cmd.Parameters.AddWithValue("@active", req.IsActive == false ? 0 : 1);
            cmd.Parameters.AddWithValue("@notes", (object?)req.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@uid", userId);
            // The insert returns the new term id as its scalar.
            var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());

            await tx.CommitAsync();
            // The term is reloaded through GetExamTermsAsync so the returned item carries the same
            // joined fields as the list, such as year name and exam count. First throws if the new
            // id is not in that list.
            var list = await GetExamTermsAsync(req.AcademicYearID);
            return list.First(t => t.ExamTermID == id);
        }
        catch
        {
            // The rollback runs before rethrowing, and the bare throw keeps the original exception
            // and stack.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns one page of exams plus the total match count. Both come from the same WHERE clause,
    /// so the page and the count always describe the same filter.
    /// </summary>
    public async Task<(IReadOnlyList<ExamItem> items, int total)> SearchExamsAsync(
        int? termId, int? yearId, int? classId, int? subjectId,
        int page = 1, int pageSize = 30, int? teacherStaffId = null)
    {
        // Normalises paging. A page below 1 becomes 1, and the size is forced into 5..100. For
        // example, page 0 with size 500 becomes page 1 with size 100 and offset 0, and page 3 with
        // size 20 gives offset 40.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 5, 100);
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        // Each supplied filter adds a fixed SQL fragment and the fragments are joined with AND.
        // Filter values travel only as parameters. With no filters whereStr is empty and every
        // exam matches.
        var where = new List<string>();
        if (termId.HasValue) where.Add(MelroliaSql.Exam.GenWhereTerm);
        if (yearId.HasValue) where.Add(MelroliaSql.Exam.GenWhereYear);
        if (classId.HasValue) where.Add(MelroliaSql.Exam.GenWhereClass);
        if (subjectId.HasValue) where.Add(MelroliaSql.Exam.GenWhereSubject);
        if (teacherStaffId.HasValue) where.Add(MelroliaSql.Exam.GenWhereTeacher);
        var whereStr = where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where);

        // The count command gets the same WHERE text, so it needs exactly the same parameters as
        // the page query. A null scalar counts as 0.
        await using var cntCmd = conn.CreateCommand(MelroliaSql.Exam.GenCountSql + whereStr);
        AddExamParams(cntCmd, termId, yearId, classId, subjectId);
        // The teacher parameter is added here because AddExamParams only handles the four basic
        // filters.
        if (teacherStaffId.HasValue) cntCmd.Parameters.AddWithValue("@tpStaff", teacherStaffId.Value);
        var cntScalar = await cntCmd.ExecuteScalarAsync();
        var total = Convert.ToInt32(cntScalar ?? 0);

        // The fixed sort order keeps pages stable between requests; LIMIT and OFFSET then select
        // the page.
        await using var cmd = conn.CreateCommand(MelroliaSql.Exam.GenSelectSql + whereStr
            + @" ORDER BY year_name, class_name, subjectname, secname LIMIT @lim OFFSET @off");
        AddExamParams(cmd, termId, yearId, classId, subjectId);
        if (teacherStaffId.HasValue) cmd.Parameters.AddWithValue("@tpStaff", teacherStaffId.Value);
        cmd.Parameters.AddWithValue("@lim", pageSize);
        cmd.Parameters.AddWithValue("@off", (page - 1) * pageSize);

        await using var r = await cmd.ExecuteReaderAsync();
        var items = new List<ExamItem>();
        while (await r.ReadAsync())
        {
            // Nullable id columns are read only when non-NULL. Graded and student counts come from
            // the query, unlike SearchExamByIdAsync, which reports zeros.
            items.Add(new ExamItem(
                DbRows.Int(r, "examid"),
                DbRows.Int(r, "examtermid"),
                DbRows.Text(r, "academicyearname"),
                DbRows.Int(r, "academicyearid"),
                DbRows.Text(r, "termcode"),
                r.IsDBNull(r.GetOrdinal("gradecourseid"))
                    ? null : DbRows.Int(r, "gradecourseid"),
                DbRows.Text(r, "gradecoursename"),
                r.IsDBNull(r.GetOrdinal("sectioncourseid"))
                    ? null : DbRows.Int(r, "sectioncourseid"),
                DbRows.Text(r, "sectioncoursename"),
                r.IsDBNull(r.GetOrdinal("streamid"))
                    ? null : DbRows.Int(r, "streamid"),
                DbRows.Text(r, "streamentryguiderlanguagedescription"),
                DbRows.Text(r, "examtitle"),
                DbRows.Text(r, "title"),
                DbRows.DateVal(r, "examdate"),
                DbRows.Time(r, "from_time"),
                DbRows.Int(r, "duration"),
                DbRows.Decimal(r, "max_grade"),
                DbRows.Decimal(r, "min_pass_grade"),
                DbRows.Int(r, "is_locked") == 1,
                DbRows.Int(r, "graded_count"),
                DbRows.Int(r, "student_count"),
                r.IsDBNull(r.GetOrdinal("notes")) ? null : DbRows.Text(r, "notes"),
                DbRows.Int(r, "exam_round"),
                KindOf(r)));
        }
        return (items, total);
    }

    /// <summary>إنشاء امتحان واحد مع رفض التكرار.</summary>
    public async Task<ExamItem?> CreateExamAsync(SaveExamRequest req, int userId)
    {
        // Field-level rules come first and need no database, so malformed requests fail fast.
        ValidateExam(req);

        if (req.SubjectID == null || req.SubjectID <= 0)
            throw new InvalidOperationException("المادة الدراسية مطلوبة");

        // An exam must target at least a class or a section. Because of this check, the
        // section-linking step below runs on every path that reaches it.
        if (req.ClassID == null && req.SectionID == null)
            throw new InvalidOperationException("يجب تحديد صف أو شعبة للامتحان");

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        // A closed academic year blocks creation before any other query runs.
        await AcademicYearGuard.EnsureOpenAsync(conn, null, req.AcademicYearID, "السنة الدراسية مقفلة؛ لا يمكن إضافة الامتحان.");

        // The kind is resolved before scope validation because ResolveKindAsync may rewrite
        // ExamRound. ValidateExamScopeAsync then checks that rewritten round against the year's
        // limit.
        req = await ResolveKindAsync(conn, req);

        // The scope check returns the grade id used by the insert and a request whose grade scale
        // may have been rescaled for early primary grades.
        var (gradeId, resolvedReq) = await ValidateExamScopeAsync(conn, req);
        req = resolvedReq;

        // The signature depends only on the year; for example, year 12 gives exam_lock_12, so
        // every create in the same year uses the same value. It goes to CheckExamDuplicate here
        // and to ReleaseExamDuplicateLock in the finally block.
        var existsCheck = $"exam_lock_{req.AcademicYearID}";

        await using (var checkCmd = conn.CreateCommand(MelroliaSql.Exam.CheckExamDuplicate))
        {
            checkCmd.Parameters.AddWithValue("@sig", existsCheck);
            // Creation continues only when the scalar equals 1, with null read as 0. This throw
            // happens before the try/finally is entered, so the release command is not run on this
            // path.
            var cnt = Convert.ToInt32(await checkCmd.ExecuteScalarAsync() ?? 0);
            if (cnt != 1) throw new InvalidOperationException("يوجد أكثر من امتحان بنفس الكود");
        }

        try
        {
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // فحص التكرار داخل الـ tx (Idempotent).
                await using (var dupeCmd = conn.CreateCommand(MelroliaSql.Exam.InTxDuplicateCheck, tx))
                {
                    // The duplicate key covers year, trimmed code, term, subject, round, class,
                    // section and trimmed title. A missing class or section is sent as DBNull.
                    dupeCmd.Parameters.AddWithValue("@yid", req.AcademicYearID);
                    dupeCmd.Parameters.AddWithValue("@code", req.ExamCode.Trim());
                    dupeCmd.Parameters.AddWithValue("@termId", req.ExamTermID);
                    dupeCmd.Parameters.AddWithValue("@subjId", req.SubjectID.Value);
                    dupeCmd.Parameters.AddWithValue("@round", req.ExamRound);
                    dupeCmd.Parameters.AddWithValue("@cls", req.ClassID ?? (object)DBNull.Value);
                    dupeCmd.Parameters.AddWithValue("@sec", req.SectionID ?? (object)DBNull.Value);
                    dupeCmd.Parameters.AddWithValue("@title", req.ExamName.Trim());
                    var dupeScalar = await dupeCmd.ExecuteScalarAsync();
                    // Any real value is taken as the id of an existing exam. Throwing here reaches
                    // the catch below, which rolls the transaction back.
                    if (dupeScalar is not null and not DBNull)
                        throw new InvalidOperationException($"الامتحان موجود مسبقاً immediately (ID={dupeScalar})");
                }

                var insCmd = conn.CreateCommand(MelroliaSql.Exam.InTxCreateExam, tx);
                // SetExamParams fills the shared exam columns. The grade id from the scope check
                // may be null, and the kind falls back to "default" only if the resolved kind is
                // null.
                SetExamParams(insCmd, req, userId);
                insCmd.Parameters.AddWithValue("@gid", (object?)gradeId ?? DBNull.Value);
                insCmd.Parameters.AddWithValue("@kind", (object?)req.ExamKind ?? "default");
                var newId = Convert.ToInt32(await insCmd.ExecuteScalarAsync());

                // ربط الشعب تلقائياً
                if (req.ClassID is not null || req.SectionID is not null)
                {
                    // Section links are created in the same transaction as the exam row, so a
                    // failure here also undoes the insert.
                    var linkCmd = conn.CreateCommand(MelroliaSql.Exam.AutoLinkSections, tx);
                    linkCmd.Parameters.AddWithValue("@examId", newId);
                    linkCmd.Parameters.AddWithValue("@yearId", req.AcademicYearID);
                    linkCmd.Parameters.AddWithValue("@cls", req.ClassID ?? (object)DBNull.Value);
                    linkCmd.Parameters.AddWithValue("@sec", req.SectionID ?? (object)DBNull.Value);
                    await linkCmd.ExecuteNonQueryAsync();
                }

                await tx.CommitAsync();
                await SearchExamsAsync(null, null, null, null, 1, 1);
                // The created exam is read back on a separate connection after commit.
                // SearchExamByIdAsync returns null only if the row cannot be found, and it reports
                // graded and student counts as 0.
                await using var detailConn = db.CreateConnection();
                await detailConn.OpenAsync();
                return await SearchExamByIdAsync(detailConn, newId);
            }
            catch
            {
                // Any failure inside the transaction, including a detected duplicate, rolls back
                // both the insert and the section links.
                await tx.RollbackAsync();
                throw;
            }
        }
        finally
        {
            // The release command runs whether the transaction block returned or threw, using the
            // same year signature that was checked before it.
            await using var releaseCmd = conn.CreateCommand(MelroliaSql.Exam.ReleaseExamDuplicateLock);
            releaseCmd.Parameters.AddWithValue("@sig", existsCheck);
            await releaseCmd.ExecuteScalarAsync();
        }
    }

    // -- رصد درجات الامتحان --

    public async Task<IReadOnlyList<ExamGradeItem>> GetExamGradesAsync(int examId, IReadOnlyCollection<int>? onlySections = null)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // -1 is appended before Distinct so the IN list is never empty, which keeps the SQL valid.
        // An empty set gives IN (-1), and {4, 4, 7} gives 4,7,-1. Section ids are integers joined
        // into the SQL text.
        var sectionIds = onlySections is null ? null : string.Join(",", onlySections.Append(-1).Distinct());
        var sectionFilter = sectionIds is null ? "" : " AND s.sectionid IN (" + sectionIds + ")";
        // The same id list restricts both the students' sections and the exam's section links.
        // When onlySections is null, both filters are empty strings and all sections are included.
        var gsecFilter = sectionIds is null ? "" : " AND esc.section_id IN (" + sectionIds + ")";
        // The query is assembled from fixed fragments in a set order. Each optional filter sits
        // right after the fragment whose clause it extends.
        await using var cmd = conn.CreateCommand($"{MelroliaSql.Exam.GradesSelectHead}{MelroliaSql.Exam.GradesStudentNameExpr}{MelroliaSql.Exam.GradesSelectFrom}{sectionFilter}{MelroliaSql.Exam.GradesSelectMid}{gsecFilter}{MelroliaSql.Exam.GradesSelectTail}");
        cmd.Parameters.AddWithValue("@examId", examId);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<ExamGradeItem>();
        // A NULL grade stays null, meaning not entered, rather than 0. Exempt is true only when
        // the column is present and equals 1.
        while (await r.ReadAsync()) list.Add(new ExamGradeItem(
            DbRows.Int(r, "studentid"),
            DbRows.Int(r, "sectionid"),
            DbRows.Int(r, "roll_number"),
            DbRows.Text(r, "student_name"),
            DbRows.Text(r, "national_id"),
            r.IsDBNull(r.GetOrdinal("gradeobtained")) ? null : DbRows.Decimal(r, "gradeobtained"),
            DbRows.Int(r, "isabsent") == 1,
            DbRows.Decimal(r, "exammax"),
            DbRows.Decimal(r, "exampass"),
            !r.IsDBNull(r.GetOrdinal("exempt")) && DbRows.Int(r, "exempt") == 1,
            r.IsDBNull(r.GetOrdinal("notes")) ? null : DbRows.Text(r, "notes"),
            DbRows.Text(r, "catalog_language"),
            DbRows.Int(r, "is_excused") == 1));
        return list;
    }

    /// <summary>
    /// Validates a batch of grades against exam lock, year, range, enrollment and optional teacher
    /// scope, then upserts what remains in one transaction. It either returns true or throws.
    /// </summary>
    public async Task<bool> SaveExamGradesAsync(int examId, IReadOnlyList<SaveExamGradeRequest> grades, int userId, IReadOnlyCollection<int>? onlySections = null)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        int lockedCount;
        decimal maxExamGrade;
        int yearId;
        int? classId;
        int? sectionId;
        var lockCmd = conn.CreateCommand(MelroliaSql.Exam.GradesLockedCheck);
        lockCmd.Parameters.AddWithValue("@examId", examId);
        // One read yields lock state, max grade, year and the exam's class and section scope. A
        // missing exam throws before any other check.
        await using (var lr = await lockCmd.ExecuteReaderAsync())
        {
            if (!await lr.ReadAsync()) throw new InvalidOperationException("الامتحان غير موجود");
            // A NULL lock column counts as unlocked and a NULL max grade as 100.
            lockedCount = lr.IsDBNull(0) ? 0 : Convert.ToInt32(lr.GetValue(0));
            maxExamGrade = lr.IsDBNull(1) ? 100 : DbRows.Decimal(lr, "max_grade");
            yearId = DbRows.Int(lr, "academicyearid");
            classId = lr.IsDBNull(lr.GetOrdinal("gradecourseid")) ? null : DbRows.Int(lr, "gradecourseid");
            sectionId = lr.IsDBNull(lr.GetOrdinal("sectioncourseid")) ? null : DbRows.Int(lr, "sectioncourseid");
        }

        // The year check comes before the lock check, so a closed year is reported even for a
        // locked exam.
        await AcademicYearGuard.EnsureOpenAsync(conn, null, yearId,
            "السنة الدراسية مقفلة؛ لا يمكن رصد درجات هذا الامتحان.");

        if (lockedCount > 0)
            throw new InvalidOperationException("الامتحان مقفل؛ لا يمكن رصد درجاته.");

        // A zero or negative stored max is also treated as 100, so the range check always has a
        // positive ceiling.
        if (maxExamGrade <= 0) maxExamGrade = 100;
        // The whole batch is range-checked before anything is written. Absent students and blank
        // scores skip the check. With a max of 20, a score of 20 passes, while 20.5 or -1 throws
        // and names the student.
        foreach (var g in grades)
        {
            if (!g.IsAbsent && g.Score is not null && (g.Score < 0 || g.Score > maxExamGrade))
                throw new InvalidOperationException($"الدرجة {g.Score.Value:0.##} للطالب {g.StudentID} خارج النطاق 0-{maxExamGrade:0.##}.");
        }

        // Distinct ids feed the enrollment query; an empty batch skips both membership checks.
        var ids = grades.Select(g => g.StudentID).Distinct().ToList();
        if (ids.Count > 0)
        {
            var scope = "";
            // Section scope takes precedence over class scope. With neither, only the year limits
            // who counts as enrolled.
            if (sectionId.HasValue) scope = MelroliaSql.Exam.EnrolledScopeSection;
            else if (classId.HasValue) scope = MelroliaSql.Exam.EnrolledScopeClass;
            var ec = conn.CreateCommand(string.Concat(MelroliaSql.Exam.EnrolledStudentsForGradesCheck, string.Join(",", ids), MelroliaSql.Exam.EnrolledStudentsForGradesMid, scope));
            ec.Parameters.AddWithValue("@yid", yearId);
            if (sectionId.HasValue) ec.Parameters.AddWithValue("@sectionId", sectionId.Value);
            else if (classId.HasValue) ec.Parameters.AddWithValue("@classId", classId.Value);
            var enrolled = new HashSet<int>();
            await using (var er = await ec.ExecuteReaderAsync())
                while (await er.ReadAsync()) enrolled.Add(er.GetInt32(0));
            // Strangers are submitted students the enrollment query did not return.
            var strangers = ids.Where(id => !enrolled.Contains(id)).ToList();
            if (strangers.Count > 0)
            {
                // Stored grades for strangers are loaded so that entries the client merely echoed
                // back can be ignored rather than rejected.
                var stored = new Dictionary<int, (decimal? Score, bool Absent, bool Excused)>();
                var sc = conn.CreateCommand(MelroliaSql.Exam.StrangerGradesSelect + string.Join(",", strangers) + ")");
                sc.Parameters.AddWithValue("@examId", examId);
                await using (var sr = await sc.ExecuteReaderAsync())
                    while (await sr.ReadAsync()) stored[sr.GetInt32(0)] =
                        (sr.IsDBNull(1) ? null : sr.GetDecimal(1), Convert.ToInt32(sr.GetValue(2)) == 1, Convert.ToInt32(sr.GetValue(3)) == 1);
                var revert = strangers.Where(id =>
                {
                    // For a repeated id, the last submitted entry is compared. It is first
                    // normalised the way the upsert stores it: absence clears the score, and
                    // excused counts only when absent.
                    var s = grades.Last(x => x.StudentID == id);
                    // A stranger with no stored row is compared against blank, present and not
                    // excused. Submitting a null score while not absent matches and is dropped,
                    // while a score of 12 differs and throws.
                    var old = stored.TryGetValue(id, out var o) ? o : (Score: null, Absent: false, Excused: false);
                    var score = s.IsAbsent ? null : s.Score;
                    return score != old.Score || s.IsAbsent != old.Absent
                        || (s.IsAbsent && s.IsExcused) != old.Excused;
                }).ToList();
                if (revert.Count > 0)
                    throw new InvalidOperationException("الطلاب الآتي ذكرهم غير مسجلين في هذا الامتحان: " + string.Join("، ", revert) + ".");
                // Unchanged strangers are removed from the batch so the upsert never writes them.
                grades = grades.Where(g => !strangers.Contains(g.StudentID)).ToList();
            }
        }

        // The teacher-scope check runs only when onlySections is given, and only on entries that
        // passed enrollment. It uses the same -1 padding for the section list.
        if (onlySections is not null && grades.Count > 0)
        {
            var studentIds = grades.Select(g => g.StudentID).Distinct().ToList();
            var myStudents = new HashSet<int>();
            var sectionList = string.Join(",", onlySections.Append(-1).Distinct());
            var scopeCmd = conn.CreateCommand($"{MelroliaSql.Exam.GradesStudentScopeCheck}{string.Join(",", studentIds)}{MelroliaSql.Exam.GradesStudentScopeMid}{sectionList})");
            scopeCmd.Parameters.AddWithValue("@yid", yearId);
            await using (var sr = await scopeCmd.ExecuteReaderAsync())
                while (await sr.ReadAsync()) myStudents.Add(sr.GetInt32(0));
            // Outsiders are students not found in the allowed sections for this year. Their
            // entries are compared with stored values exactly as for strangers.
            var outsiders = studentIds.Where(id => !myStudents.Contains(id)).ToList();
            if (outsiders.Count > 0)
            {
                var stored = new Dictionary<int, (decimal? Score, bool Absent, bool Excused)>();
                var sc = conn.CreateCommand(MelroliaSql.Exam.StrangerGradesSelect + string.Join(",", outsiders) + ")");
                sc.Parameters.AddWithValue("@examId", examId);
                await using (var sr = await sc.ExecuteReaderAsync())
                    while (await sr.ReadAsync()) stored[sr.GetInt32(0)] =
                        (sr.IsDBNull(1) ? null : sr.GetDecimal(1), Convert.ToInt32(sr.GetValue(2)) == 1, Convert.ToInt32(sr.GetValue(3)) == 1);
                var revert = outsiders.Where(id =>
                {
                    var s = grades.Last(x => x.StudentID == id);
                    var old = stored.TryGetValue(id, out var o) ? o : (Score: null, Absent: false, Excused: false);
                    var score = s.IsAbsent ? null : s.Score;
                    return score != old.Score || s.IsAbsent != old.Absent
                        || (s.IsAbsent && s.IsExcused) != old.Excused;
                }).ToList();
                if (revert.Count > 0)
                    throw new UnauthorizedAccessException("الطلاب الآتي ذكرهم لا يدرسون في شُعَب امتحانك: " + string.Join("، ", revert) + ".");
                grades = grades.Where(g => !outsiders.Contains(g.StudentID)).ToList();
            }
        }

        // All upserts share one transaction, so a failure on any student undoes the whole batch. A
        // batch emptied by the filters commits nothing and still returns true.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            foreach (var g in grades)
            {
                var cmd = conn.CreateCommand(MelroliaSql.Exam.GradeUpsert, tx);
                cmd.Parameters.AddWithValue("@examId", examId);
                cmd.Parameters.AddWithValue("@stuId", g.StudentID);
                // An absent student is stored with no score even if one was sent. The excused flag
                // is stored as 1 only together with absence.
                cmd.Parameters.AddWithValue("@score", g.IsAbsent ? DBNull.Value : (object?)g.Score ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@abs", g.IsAbsent ? 1 : 0);
                cmd.Parameters.AddWithValue("@ex2", g.IsAbsent && g.IsExcused ? 1 : 0);
                cmd.Parameters.AddWithValue("@notes", (object?)g.Notes ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@uid", userId);
                await cmd.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
            return true;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Sets or clears the lock flag in a single update. Returns true only when the update reports
    /// at least one affected row.
    /// </summary>
    public async Task<bool> LockExamAsync(int examId, bool lockIt, int userId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand(MelroliaSql.Exam.LockExam);
        cmd.Parameters.AddWithValue("@lock", lockIt ? 1 : 0);
        cmd.Parameters.AddWithValue("@uid", userId);
        cmd.Parameters.AddWithValue("@examId", examId);
        var n = await cmd.ExecuteNonQueryAsync();
        return n > 0;
    }

    /// <summary>
    /// Deletion proceeds only if the exam exists, its year is open, it is unlocked and it has no
    /// stored grades. The checks run in that order, so the first failing rule is the one reported.
    /// </summary>
    public async Task DeleteExamAsync(int examId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        int yearId;
        int locked;
        await using (var gone = conn.CreateCommand(MelroliaSql.Exam.ExamExistsCheck))
        {
            gone.Parameters.AddWithValue("@examId", examId);
            await using var gr = await gone.ExecuteReaderAsync();
            if (!await gr.ReadAsync()) throw new InvalidOperationException("الامتحان غير موجود.");
            yearId = DbRows.Int(gr, "academicyearid");
            locked = DbRows.Int(gr, "is_locked");
        }
        await AcademicYearGuard.EnsureOpenAsync(conn, null, yearId, "السنة الدراسية مقفلة؛ لا يمكن حذف الامتحان.");
        if (locked == 1)
            throw new InvalidOperationException("الامتحان مقفل؛ أعد فتحه في إدارة الامتحانات قبل الحذف.");

        await using (var gc = conn.CreateCommand(MelroliaSql.Exam.ExamGradesCount))
        {
            gc.Parameters.AddWithValue("@examId", examId);
            // Any stored grade blocks deletion, and the message states how many grades must be
            // cleared first.
            var scores = Convert.ToInt32(await gc.ExecuteScalarAsync());
            if (scores > 0)
                throw new InvalidOperationException($"الامتحان له {scores} درجة مرصودة؛ صفّر الدرجات على الشاشة أولاً (الحذف الجماعي للدرجات يشترط امتحاناً مقفلاً).");
        }

        // The delete is a single statement run without an explicit transaction.
        await using var cmd = conn.CreateCommand(MelroliaSql.Exam.DeleteExamSql);
        cmd.Parameters.AddWithValue("@examId", examId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Verifies that term, class and section all belong to the chosen year and to each other. It
    /// derives the grade id, may rescale the grade range, and enforces the year's round limit,
    /// returning the grade id with the possibly changed request.
    /// </summary>
    private static async Task<(int? gradeId, SaveExamRequest req)> ValidateExamScopeAsync(DbConnection conn, SaveExamRequest req)
    {
        // التحقق: الفترة تخص السنة المختارة
        await using (var chk = conn.CreateCommand(MelroliaSql.Exam.TermOwnershipCheck))
        {
            chk.Parameters.AddWithValue("@termId", req.ExamTermID);
            var scalar = await chk.ExecuteScalarAsync();
            // A missing term and a term from another year produce different messages.
            if (scalar is null or DBNull) throw new InvalidOperationException("فترة الامتحان غير موجودة");
            if (Convert.ToInt32(scalar) != req.AcademicYearID)
                throw new InvalidOperationException("فترة الامتحان لا تنتمي للسنة الدراسية المختارة");
        }

        // التحقق: الصف يخص السنة
        int? gradeId = null;
        if (req.ClassID is int classId)
        {
            await using var chk = conn.CreateCommand(MelroliaSql.Exam.ClassOwnershipGradeIdCheck);
            chk.Parameters.AddWithValue("@cid", classId);
            await using var cr = await chk.ExecuteReaderAsync();
            if (!await cr.ReadAsync()) throw new InvalidOperationException("الصف غير موجود");
            if (DbRows.Int(cr, "academicyearid") != req.AcademicYearID)
                throw new InvalidOperationException("الصف لا ينتمي للسنة الدراسية المختارة");
            // The class supplies the grade id when it has one; a NULL gradeid leaves it null.
            gradeId = cr.IsDBNull(cr.GetOrdinal("gradeid")) ? null : DbRows.Int(cr, "gradeid");
        }

        // التحقق: الشعبة تخص الصف/السنة
        if (req.SectionID is int sectionId)
        {
            await using var chk = conn.CreateCommand(MelroliaSql.Exam.SectionOwnershipCheck);
            chk.Parameters.AddWithValue("@sid", sectionId);
            await using var sr = await chk.ExecuteReaderAsync();
            if (!await sr.ReadAsync()) throw new InvalidOperationException("الشعبة غير موجودة");
            if (DbRows.Int(sr, "academicyearid") != req.AcademicYearID)
                throw new InvalidOperationException("الشعبة لا تنتمي للسنة الدراسية المختارة");
            // When both class and section are given, the section must belong to that class.
            if (req.ClassID is int cid && DbRows.Int(sr, "gradecourseid") != cid)
                throw new InvalidOperationException("الشعبة لا تنتمي للصف المختار");
            // The class's grade id takes precedence; the section's grade id is used only when none
            // was found yet.
            gradeId ??= sr.IsDBNull(sr.GetOrdinal("gradeid")) ? null : DbRows.Int(sr, "gradeid");
        }

        string? stageCode = null, gradeCode = null, gradeName = null;
        int gradeOrder = 0;
        // Grade details feed the primary-grades test below. A missing row leaves the codes null
        // and the order at 0.
        if (gradeId is int gidForStage)
        {
            await using var chk = conn.CreateCommand(MelroliaSql.Exam.GradeStageInfo);
            chk.Parameters.AddWithValue("@gid", gidForStage);
            await using var gr = await chk.ExecuteReaderAsync();
            if (await gr.ReadAsync())
            {
                gradeCode = gr.IsDBNull(0) ? null : gr.GetString(0);
                gradeName = gr.IsDBNull(1) ? null : gr.GetString(1);
                gradeOrder = gr.IsDBNull(2) ? 0 : gr.GetInt32(2);
                stageCode = gr.IsDBNull(3) ? null : gr.GetString(3);
                _ = gr.IsDBNull(4) ? null : gr.GetString(4);
            }
        }

        if (req.SubjectID is int subjectIdForCrossCheck && gradeId is not null)
        {
            await using var subj = conn.CreateCommand(MelroliaSql.Exam.SubjectNameCodeInfo);
            subj.Parameters.AddWithValue("@subId", subjectIdForCrossCheck);
            await using var sr = await subj.ExecuteReaderAsync();
            if (await sr.ReadAsync())
            {
                _ = sr.GetString(0);
                _ = sr.GetString(1);
            }
        }

        // For grades that IraqiCurriculumCatalog.IsPrimary1To3 accepts, the default 100/50 scale
        // becomes 10/5. By operator precedence the test reads (max 100 and pass 50) or max <= 0,
        // so a custom scale such as 60/30 is kept.
        if (gradeId is not null && IraqiCurriculumCatalog.IsPrimary1To3(stageCode, gradeName, gradeOrder, gradeCode))
        {
            if (req.MaxGrade == 100 && req.MinPassGrade == 50 || req.MaxGrade <= 0)
                req = req with { MaxGrade = 10, MinPassGrade = 5 };
        }

        // Math.Max lets round 1 through even when the setting is 0 or negative. With a setting of
        // 2, round 3 throws.
        var setting = await TranscriptService.GetOrDefaultSettingAsync(conn, req.AcademicYearID);
        if (req.ExamRound > Math.Max(1, setting.MaxExamRounds))
            throw new InvalidOperationException($"رقم الدور {req.ExamRound} يتجاوز الحد الأعلى للدورات في هذه السنة ({setting.MaxExamRounds}).");

        return (gradeId, req);
    }

    /// <summary>
    /// Reads one exam by id for returning after a write. It yields null when no row exists, and
    /// both counts are fixed at 0.
    /// </summary>
    private static async Task<ExamItem?> SearchExamByIdAsync(DbConnection conn, int id)
    {
        await using var cmd = conn.CreateCommand(MelroliaSql.Exam.SearchExamById);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new ExamItem(
            DbRows.Int(r, "examid"),
            DbRows.Int(r, "examtermid"),
            DbRows.Text(r, "academicyearname"),
            DbRows.Int(r, "academicyearid"),
            DbRows.Text(r, "termcode"),
            r.IsDBNull(r.GetOrdinal("gradecourseid"))
                ? null : DbRows.Int(r, "gradecourseid"),
            DbRows.Text(r, "gradecoursename"),
            r.IsDBNull(r.GetOrdinal("sectioncourseid"))
                ? null : DbRows.Int(r, "sectioncourseid"),
            DbRows.Text(r, "sectioncoursename"),
            r.IsDBNull(r.GetOrdinal("streamid"))
                ? null : DbRows.Int(r, "streamid"),
            DbRows.Text(r, "streamentryguiderlanguagedescription"),
            DbRows.Text(r, "examtitle"),
            DbRows.Text(r, "title"),
            DbRows.DateVal(r, "examdate"),
            DbRows.Time(r, "from_time"),
            DbRows.Int(r, "duration"),
            DbRows.Decimal(r, "max_grade"),
            DbRows.Decimal(r, "min_pass_grade"),
            DbRows.Int(r, "is_locked") == 1,
            0,
            0,
            r.IsDBNull(r.GetOrdinal("notes")) ? null : DbRows.Text(r, "notes"),
            DbRows.Int(r, "exam_round"),
            KindOf(r));
    }

    /// <summary>
    /// Prefers the stored exam_kind after normalisation. A NULL column or an unrecognised value
    /// falls back to inference from title, term name and round.
    /// </summary>
    private static string KindOf(DbDataReader r) =>
        (r.IsDBNull(r.GetOrdinal("exam_kind")) ? null : ExamKinds.Normalize(DbRows.Text(r, "exam_kind")))
        ?? ExamKinds.Infer(
            DbRows.Text(r, "title"),
            DbRows.Text(r, "termname"),
            DbRows.Int(r, "exam_round"));

    private static async Task<SaveExamRequest> ResolveKindAsync(DbConnection conn, SaveExamRequest req)
    {
        string kind;
        // A blank kind is inferred from the exam name, the term name and the requested round. A
        // term the query cannot find gives an empty term name.
        if (string.IsNullOrWhiteSpace(req.ExamKind))
        {
            // من اسم الفترة أو من عنوان الامتحان.
            var termName = "";
            {
                await using var tc = conn.CreateCommand(MelroliaSql.Exam.TermNameForKind);
                tc.Parameters.AddWithValue("@termId", req.ExamTermID);
                termName = (await tc.ExecuteScalarAsync())?.ToString() ?? "";
            }
            kind = ExamKinds.Infer(req.ExamName, termName, req.ExamRound);
        }
        else
        {
            // An explicit kind must normalise, or the call fails. For rounds 2 and above it must
            // also match the round.
            kind = ExamKinds.Normalize(req.ExamKind)
                ?? throw new InvalidOperationException("صنف الاختبار غير معروف.");
            if (req.ExamRound >= 2 && ExamKinds.RoundOf(kind) != req.ExamRound)
                throw new InvalidOperationException("صنف الاختبار لا يوافق رقم الدور.");
        }
        // The round is always re-derived from the kind. For example, round 1 with a kind whose
        // RoundOf is 2 passes the check above and ends as round 2. A new record is returned and
        // the caller's request is left unchanged.
        return req with { ExamKind = kind, ExamRound = ExamKinds.RoundOf(kind) };
    }

    public async Task<ExamItem?> ChangeExamKindAsync(int examId, string kindRaw, int userId)
    {
        // The kind is normalised before any database work, so unknown kinds fail without a
        // connection.
        var kind = ExamKinds.Normalize(kindRaw)
            ?? throw new InvalidOperationException("صنف الاختبار غير معروف.");

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        int yearId, locked;
        await using (var c = conn.CreateCommand(MelroliaSql.Exam.ExamExistsCheck))
        {
            c.Parameters.AddWithValue("@examId", examId);
            await using var r = await c.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException("الامتحان غير موجود.");
            yearId = DbRows.Int(r, "academicyearid");
            locked = DbRows.Int(r, "is_locked");
        }
        // As in DeleteExamAsync, existence, open year and unlocked state are checked in that order
        // before changing anything.
        await AcademicYearGuard.EnsureOpenAsync(conn, null, yearId, "السنة الدراسية مقفلة؛ لا يمكن تغيير صنف الامتحان.");
        if (locked == 1)
            throw new InvalidOperationException("الامتحان مقفل؛ أعد فتحه في إدارة الامتحانات قبل التغيير.");

        // Kind and round are written together so they stay consistent, and the derived round is
        // checked against the year's limit first.
        var round = ExamKinds.RoundOf(kind);
        var setting = await TranscriptService.GetOrDefaultSettingAsync(conn, yearId);
        if (round > Math.Max(1, setting.MaxExamRounds))
            throw new InvalidOperationException($"رقم الدور {round} يتجاوز الحد الأعلى للدورات في هذه السنة ({setting.MaxExamRounds}).");

        await using (var c = conn.CreateCommand(MelroliaSql.Exam.ChangeExamKindUpdate))
        {
            c.Parameters.AddWithValue("@kind", kind);
            c.Parameters.AddWithValue("@round", round);
            c.Parameters.AddWithValue("@uid", userId);
            c.Parameters.AddWithValue("@examId", examId);
            await c.ExecuteNonQueryAsync();
        }
        // The updated exam is reread on the same connection; its counts are reported as 0.
        return await SearchExamByIdAsync(conn, examId);
    }

    /// <summary>
    /// Pure request checks with no database access. For example, max 50 with pass 60 fails and pass
    /// 50 passes; rounds outside 1..3 are rejected.
    /// </summary>
    private static void ValidateExam(SaveExamRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.ExamCode)) throw new InvalidOperationException("كود الامتحان مطلوب");
        if (string.IsNullOrWhiteSpace(req.ExamName)) throw new InvalidOperationException("عنوان الامتحان مطلوب");
        if (req.MaxGrade <= 0) throw new InvalidOperationException("الدرجة النهائية يجب أن تكون أكبر من 0");
        if (req.DurationMinutes <= 0) throw new InvalidOperationException("المدة يجب أن تكون أكبر من 0");
        if (req.MinPassGrade < 0) throw new InvalidOperationException("درجة النجاح لا يمكن أن تكون سالبة");
        if (req.MinPassGrade > req.MaxGrade) throw new InvalidOperationException("درجة النجاح لا يمكن أن تتجاوز الدرجة النهائية");
        if (req.ExamRound is < 1 or > 3) throw new InvalidOperationException("رقم الدور يجب أن يكون 1..3");
    }

    /// <summary>
    /// The parameter names must match the exam insert SQL. Nullable ids are sent as DBNull, and a
    /// round below 1 is sent as 1.
    /// </summary>
    private static void SetExamParams(DbCommand cmd, SaveExamRequest req, int userId)
    {
        cmd.Parameters.AddWithValue("@term", req.ExamTermID);
        cmd.Parameters.AddWithValue("@yid", req.AcademicYearID);
        cmd.Parameters.AddWithValue("@cls", req.ClassID.HasValue ? req.ClassID.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@sec", req.SectionID.HasValue ? req.SectionID.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@subj", req.SubjectID.HasValue ? req.SubjectID.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@code", req.ExamCode.Trim());
        cmd.Parameters.AddWithValue("@title", req.ExamName.Trim());
        cmd.Parameters.AddWithValue("@round", req.ExamRound < 1 ? 1 : req.ExamRound);
        cmd.Parameters.AddWithValue("@date", req.ExamDate.Date);
        cmd.Parameters.AddWithValue("@from", req.StartTime);
        cmd.Parameters.AddWithValue("@dur", req.DurationMinutes);
        cmd.Parameters.AddWithValue("@maxG", req.MaxGrade);
        cmd.Parameters.AddWithValue("@minP", req.MinPassGrade);
        cmd.Parameters.AddWithValue("@notes", (object?)req.Notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@uid", userId);
    }

    /// <summary>
    /// Adds a parameter only for filters that SearchExamsAsync also placed in its WHERE list, which
    /// keeps both in step. The caller adds the teacher parameter.
    /// </summary>
    private static void AddExamParams(DbCommand cmd, int? termId, int? yearId, int? classId, int? subjectId)
    {
        if (termId.HasValue) cmd.Parameters.AddWithValue("@term", termId.Value);
        if (yearId.HasValue) cmd.Parameters.AddWithValue("@yid", yearId.Value);
        if (classId.HasValue) cmd.Parameters.AddWithValue("@cls", classId.Value);
        if (subjectId.HasValue) cmd.Parameters.AddWithValue("@subj", subjectId.Value);
    }
}
