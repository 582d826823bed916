/*
 * Reads and writes attendance sessions and their per-student lines on a MySQL-style database,
 * using GET_LOCK, RELEASE_LOCK, LAST_INSERT_ID and the null-safe <=> operator. A session is keyed
 * by year, class, section, subject and date. Each public method opens its own connection from the
 * injected factory and builds its WHERE clause from a list of fragments. The parameters for those
 * fragments are added only for the filters that were given. Saving validates the lines, takes a
 * named lock for the session key, upserts the session and its lines in one transaction, then reads
 * the result back through the session search. Reports compute their counts live from the lines,
 * and an empty allowed-section list short-circuits to an empty result.
 */
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Records, searches, edits, deletes and reports on attendance sessions
/// and their lines.
/// </summary>
public sealed class AttendanceManagementService
{
    /// <summary>
    /// Connection factory; every method creates, opens and disposes its own connection, so no
    /// connection or transaction is shared between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public AttendanceManagementService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns one page of sessions, newest date first with the id as tie-breaker, plus the count
    /// of all sessions that match the same filters. Null filters are left out of the query. A null
    /// allowedSectionIds means no section restriction.
    /// </summary>
    public async Task<(IReadOnlyList<AttendanceSessionItem> Items, int Total)> SearchSessionsAsync(
        int? yearId, int? classId, int? sectionId, int? subjectId,
        DateTime? from, DateTime? to, int page = 1, int pageSize = 30,
        IReadOnlyList<int>? allowedSectionIds = null, int? sessionId = null)
    {
        // An empty allowed list means the caller may see no section, so nothing is queried;
        // building the scope clause from it would give an empty IN list.
        if (allowedSectionIds is { Count: 0 })
        {
            return (Array.Empty<AttendanceSessionItem>(), 0);
        }
        // Page is at least 1. Page size is forced into 5..100: 500 becomes 100, and 1 becomes 5. A
        // page of 3 with size 30 skips 60 rows.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 5, 100);

        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The constant true seed keeps "WHERE " + whereStr valid when no filter is given.
        var where = new List<string> { "1=1" };
        if (yearId.HasValue) { where.Add("s.academic_year_id = @Year"); }
        if (classId.HasValue) { where.Add("s.class_id = @ClassId"); }
        if (sectionId.HasValue) { where.Add("s.section_id = @SectionId"); }
        if (subjectId.HasValue) { where.Add("s.subject_id = @SubjectId"); }
        if (from.HasValue) { where.Add("s.attendance_date >= @From"); }
        if (to.HasValue) { where.Add("s.attendance_date <= @To"); }
        if (sessionId.HasValue) { where.Add("s.attendance_session_id = @SessionId"); }
        if (allowedSectionIds is not null)
        {
            where.Add(ScopeClause("s.section_id", allowedSectionIds));
        }
        var whereStr = string.Join(" AND ", where);

        // The count runs with the same WHERE string and parameters as the page query, so Total
        // covers every matching session, not just this page.
        using (var cntCmd = conn.CreateCommand("SELECT COUNT(*) FROM attendance_sessions s WHERE " + whereStr, null))
        {
            // The parameter helper adds exactly the names whose filters were added above; the two
            // lists must stay in step or the command fails on a missing parameter.
            AddSessionParams(cntCmd, yearId, classId, sectionId, subjectId, from, to, sessionId);
            var total = Convert.ToInt32(await cntCmd.ExecuteScalarAsync() ?? 0);

            // Per-session counts come from a subquery that groups all lines by session. The LEFT
            // JOIN plus COALESCE turns a session with no lines into zeros. total_sessions is the
            // number of lines, one per student recorded in that session.
            using var cmd = conn.CreateCommand(@"
SELECT s.attendance_session_id, s.academic_year_id, y.name AS year_name,
       s.class_id, c.class_name, s.section_id, sec.section_name,
       s.subject_id, sub.subject_name, sub.subject_code,
       s.attendance_date, s.class_teacher_id, t.full_name AS teacher_name,
       COALESCE(cnt.total_sessions, 0) AS total_sessions,
       COALESCE(cnt.present_count, 0) AS present_count,
       COALESCE(cnt.absent_count, 0) AS absent_count,
       COALESCE(cnt.late_count, 0) AS late_count,
       COALESCE(cnt.excused, 0) AS excused
  FROM attendance_sessions s
  JOIN academic_years y ON y.academic_year_id = s.academic_year_id
  LEFT JOIN subjects sub ON sub.subject_id = s.subject_id
  LEFT JOIN classes c ON c.class_id = s.class_id
  LEFT JOIN sections sec ON sec.section_id = s.section_id
  JOIN class_teachers t ON t.class_teacher_id = s.class_teacher_id
  LEFT JOIN (SELECT l.attendance_session_id,
                    COUNT(*) AS total_sessions,
                    SUM(CASE WHEN l.attendance_status = 'Present' THEN 1 ELSE 0 END) AS present_count,
                    SUM(CASE WHEN l.attendance_status = 'Absent' THEN 1 ELSE 0 END) AS absent_count,
                    SUM(CASE WHEN l.attendance_status = 'Late' THEN 1 ELSE 0 END) AS late_count,
                    SUM(CASE WHEN l.attendance_status = 'Excused' THEN 1 ELSE 0 END) AS excused
               FROM attendance_lines l
              GROUP BY l.attendance_session_id) cnt
         ON cnt.attendance_session_id = s.attendance_session_id
 WHERE " + whereStr + @"
 ORDER BY s.attendance_date DESC, s.attendance_session_id DESC
 LIMIT @Limit OFFSET @Off", null);
            AddSessionParams(cmd, yearId, classId, sectionId, subjectId, from, to, sessionId);
            cmd.Parameters.AddWithValue("@Limit", pageSize);
            // Offset is (page - 1) * pageSize, e.g. page 2 of size 30 starts at row 30.
            cmd.Parameters.AddWithValue("@Off", (page - 1) * pageSize);

            using var r = await cmd.ExecuteReaderAsync();
            var items = new List<AttendanceSessionItem>();
            while (await r.ReadAsync())
            {
                // Class, section and subject ids are nullable on the session, so each is checked
                // for NULL before being read as an int.
                items.Add(new AttendanceSessionItem(
                    DbRows.Int(r, "attendance_session_id"),
                    DbRows.Int(r, "academic_year_id"),
                    DbRows.Text(r, "year_name"),
                    r.IsDBNull(r.GetOrdinal("class_id")) ? null : DbRows.Int(r, "class_id"),
                    DbRows.Text(r, "class_name"),
                    r.IsDBNull(r.GetOrdinal("section_id")) ? null : DbRows.Int(r, "section_id"),
                    DbRows.Text(r, "section_name"),
                    r.IsDBNull(r.GetOrdinal("subject_id")) ? null : DbRows.Int(r, "subject_id"),
                    DbRows.Text(r, "subject_name"),
                    DbRows.DateVal(r, "attendance_date"),
                    DbRows.Text(r, "teacher_name"),
                    DbRows.Int(r, "present_count"),
                    DbRows.Int(r, "absent_count"),
                    DbRows.Int(r, "late_count"),
                    DbRows.Int(r, "excused"),
                    DbRows.Int(r, "total_sessions")));
            }
            return (items, total);
        }
    }

    /// <summary>
    /// Returns every line of one session, sorted by student name. An unknown session id yields an
    /// empty list, and a NULL note stays null.
    /// </summary>
    public async Task<IReadOnlyList<AttendanceLineItem>> GetSessionLinesAsync(int sessionId)
    {
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand(@"
SELECT l.attendance_line_id, st.student_id, st.full_name, st.admission_number,
       l.attendance_status, l.notes
  FROM attendance_lines l
  JOIN students st ON st.student_id = l.student_id
 WHERE l.attendance_session_id = @Sid
 ORDER BY st.full_name", null);
        cmd.Parameters.AddWithValue("@Sid", sessionId);
        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AttendanceLineItem>();
        while (await r.ReadAsync())
        {
            list.Add(new AttendanceLineItem(
                DbRows.Int(r, "attendance_line_id"),
                DbRows.Int(r, "student_id"),
                DbRows.Text(r, "admission_number"),
                DbRows.Text(r, "full_name"),
                DbRows.Text(r, "attendance_status"),
                r.IsDBNull(r.GetOrdinal("notes")) ? null : DbRows.Text(r, "notes")));
        }
        return list;
    }

    /// <summary>
    /// Returns the session's section id. Null comes back both when the session does not exist and
    /// when its section column is NULL.
    /// </summary>
    public async Task<int?> GetSessionSectionIdAsync(int sessionId)
    {
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand(
            "SELECT section_id FROM attendance_sessions WHERE attendance_session_id = @SessionId", null);
        cmd.Parameters.AddWithValue("@SessionId", sessionId);
        var s = await cmd.ExecuteScalarAsync();
        return s is null || s is DBNull ? null : Convert.ToInt32(s);
    }

    /// <summary>
    /// Deletes a whole attendance session and its lines. Refused while the
    /// session's academic year is Closed.
    /// </summary>
    public async Task<bool> DeleteSessionAsync(int sessionId)
    {
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The year check and both deletes share one transaction, so a failure at any step leaves
        // the session and its lines untouched.
        using var tx = await conn.BeginTransactionAsync();
        try
        {
            // When the session does not exist, no year is found and the guard is skipped. Both
            // deletes then affect nothing and the method returns false.
            using (var yc = conn.CreateCommand(
                "SELECT academic_year_id FROM attendance_sessions WHERE attendance_session_id = @SessionId", tx))
            {
                yc.Parameters.AddWithValue("@SessionId", sessionId);
                var y = await yc.ExecuteScalarAsync();
                if (y is not null and not DBNull)
                {
                    // Nothing here inspects a return value from the guard, so it can only stop the
                    // deletion by throwing. That lands in the catch below before any row is
                    // deleted.
                    await AcademicYearGuard.EnsureOpenAsync(conn, tx, Convert.ToInt32(y),
                        "حذف حضور این روز");
                }
            }

            // Lines are deleted before their session row, so no line is left pointing at a removed
            // session.
            using (var lc = conn.CreateCommand(
                "DELETE FROM attendance_lines WHERE attendance_session_id = @SessionId", tx))
            {
                lc.Parameters.AddWithValue("@SessionId", sessionId);
                await lc.ExecuteNonQueryAsync();
            }
            using var sc = conn.CreateCommand(
                "DELETE FROM attendance_sessions WHERE attendance_session_id = @SessionId", tx);
            sc.Parameters.AddWithValue("@SessionId", sessionId);
            var affected = await sc.ExecuteNonQueryAsync();

            await tx.CommitAsync();
            // True only when the session row itself was removed, regardless of how many lines went
            // with it.
            return affected > 0;
        }
        catch
        {
            // Any failure, including a closed-year refusal, rolls back and rethrows to the caller.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Saves one attendance session (found by year, class, section, subject
    /// and date, or created) and replaces its lines with the submitted ones.
    /// Returns the saved session as the review list shows it.
    /// </summary>
    public async Task<AttendanceSessionItem> SaveAttendanceAsync(SaveAttendanceRequest req, int userId)
    {
        // BR-ATT-09: an empty save may not create a session silently
        if (!req.Lines.Any())
        {
            // Rejecting an empty list here also guarantees the IN list built later for the roster
            // check is never empty.
            throw new InvalidOperationException("حضور بدون رکورد دانش‌آموز ذخیره نمی‌شود.");
        }

        // Status strings are matched with the default case-sensitive comparer, so "present" is
        // rejected. These checks all run before a connection is opened.
        var allowed = new HashSet<string> { "Present", "Absent", "Late", "Excused" };
        foreach (var l in req.Lines)
        {
            if (!allowed.Contains(l.AttendanceStatus))
            {
                throw new InvalidOperationException("نوع حضور نامعتبر است: " + l.AttendanceStatus + ".");
            }
        }
        // Duplicates are detected by count. Lines for students 7, 7 and 9 give 2 distinct ids
        // against 3 lines, so the save is refused.
        if (req.Lines.Select(l => l.StudentID).Distinct().Count() != req.Lines.Count)
        {
            throw new InvalidOperationException("یک دانش‌آموز در فهرست «دانش‌آموزان این نوبت» بیش از یک‌بار آمده است.");
        }
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The lock name uses the date without its time. Year 3, section 12 and no subject give
        // "melrolia_att_3_s12_0_" followed by the date as yyyyMMdd. Without a section, a null
        // class appears as c0.
        var lockName = SessionLockName(req.AcademicYearID, req.SectionID, req.ClassID, req.SubjectID, req.AttendanceDate.Date);
        // The lock is taken on this connection before the transaction begins and released in the
        // finally below. It therefore spans the whole find-check-write sequence, so two saves of
        // the same key cannot both miss the find and insert twice.
        await AcquireSessionLockAsync(conn, lockName);
        // Assigned on both the insert and the update branch; it is needed after commit to read the
        // saved session back.
        int sessionId;
        try
        {
            using var tx = await conn.BeginTransactionAsync();
            try
            {
                await AcademicYearGuard.EnsureOpenAsync(conn, tx, req.AcademicYearID, "حضور این روز");
                // Compared with the server's local date, so any date after today is refused and
                // today itself is accepted.
                if (req.AttendanceDate.Date > DateTime.Today)
                {
                    throw new InvalidOperationException("تاریخ حضور در آینده قابل ثبت نیست.");
                }
                await EnsureDateInYearAsync(conn, tx, req.AcademicYearID, req.AttendanceDate.Date);

                // BR-ATT-08: SectionID resolves the class (and must belong to the year)
                if (req.SectionID is int sectionId)
                {
                    // The section must exist and belong to the requested year; otherwise the save
                    // throws and the transaction rolls back.
                    using var sc = conn.CreateCommand(
                        "SELECT class_id, academic_year_id FROM sections WHERE section_id = @S", tx);
                    sc.Parameters.AddWithValue("@S", sectionId);
                    // The reader is declared inside the if block, so it is disposed when the block
                    // ends, before the next command runs on this connection.
                    using var sr = await sc.ExecuteReaderAsync();
                    if (!await sr.ReadAsync())
                    {
                        throw new InvalidOperationException("بخش انتخاب‌شده یافت نشد.");
                    }
                    if (DbRows.Int(sr, "academic_year_id") != req.AcademicYearID)
                    {
                        throw new InvalidOperationException("بخش با سال تحصیلی انتخاب‌شده یکی نیست.");
                    }
                    // The request is replaced by a copy whose ClassID is the section's class,
                    // overriding what the caller sent. The lock name was built from the section
                    // and ignores ClassID on this path, so the lock is unaffected.
                    req = req with { ClassID = DbRows.Int(sr, "class_id") };
                }

                // BR-ATT-02a: we do NOT silently drop unknown students. The admin
                // must always see back exactly what they sent him.
                //
                // BR-ATT-07: membership is checked against the enrollment
                // roster join, not just students.{year, class, section} — a
                // student whose enrollment record is not Active is no longer
                // attendable.
                var ids = req.Lines.Select(l => l.StudentID).Distinct().ToList();
                // Collects the submitted ids that pass the enrollment check.
                var valid = new HashSet<int>();
                {
                    // The ids are ints and at least one is guaranteed by the check at the top, so
                    // joining them straight into the IN list always yields a well-formed list.
                    var sql = @"
SELECT DISTINCT st.student_id
  FROM students st
  JOIN enrollments e ON e.student_id = st.student_id
                    AND e.academic_year_id = @Id AND e.status = 'Active'
 WHERE st.academic_year_id = @Id
   AND st.student_id IN (" + string.Join(",", ids) + ")";
                    // A section narrows the roster ahead of a class. With neither, any Active
                    // enrollment in the year qualifies.
                    if (req.SectionID is not null)
                    {
                        sql += " AND e.section_id = @S";
                    }
                    else if (req.ClassID is not null)
                    {
                        sql += " AND e.class_id = @C";
                    }
                    using var cmd = conn.CreateCommand(sql, tx);
                    cmd.Parameters.AddWithValue("@Id", req.AcademicYearID);
                    if (req.SectionID is int sidO)
                    {
                        cmd.Parameters.AddWithValue("@S", sidO);
                    }
                    else if (req.ClassID is int cidO)
                    {
                        cmd.Parameters.AddWithValue("@C", cidO);
                    }
                    using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    {
                        valid.Add(r.GetInt32(0));
                    }
                    // Closed explicitly because the connection must be free of open readers before
                    // the session lookup below.
                    await r.CloseAsync();
                    // Sending 4, 5 and 6 when only 4 and 6 are enrolled gives unknown [5]. The
                    // throw then rejects the whole save, with no partial write.
                    var unknown = ids.Where(i => !valid.Contains(i)).ToList();
                    if (unknown.Count > 0)
                    {
                        throw new InvalidOperationException(
                            "این دانش‌آموز/دانش‌آموزان به نوبت ثبت‌شده تعلق ندارند: " +
                            string.Join(", ", unknown) + ". هیچ حضوری ذخیره نشد.");
                    }
                }

                // Upsert the session (BR-ATT-01.2): update in place, never duplicate
                using var find = conn.CreateCommand(
                    "SELECT attendance_session_id FROM attendance_sessions " +
                    "WHERE academic_year_id = @Year AND class_id <=> @ClassId " +
                    "  AND section_id <=> @SectionId AND subject_id <=> @SubjectId " +
                    "  AND attendance_date = @Date LIMIT 1", tx);
                // The <=> comparison treats two NULLs as equal, so passing DBNull for a missing
                // class, section or subject matches a stored NULL. Plain = would never find such a
                // session and would insert a second one.
                find.Parameters.AddWithValue("@Year", req.AcademicYearID);
                find.Parameters.AddWithValue("@ClassId", (object?)req.ClassID ?? DBNull.Value);
                find.Parameters.AddWithValue("@SectionId", (object?)req.SectionID ?? DBNull.Value);
                find.Parameters.AddWithValue("@SubjectId", (object?)req.SubjectID ?? DBNull.Value);
                find.Parameters.AddWithValue("@Date", req.AttendanceDate.Date);

                var found = await find.ExecuteScalarAsync();
                // No session exists for the key, so one is created. The saving user's id is stored
                // as class_teacher_id, and the batched SELECT LAST_INSERT_ID() returns the new id.
                if (found is null || found is DBNull)
                {
                    using var ins = conn.CreateCommand(
                        "INSERT INTO attendance_sessions (academic_year_id, class_id, section_id, subject_id, " +
                        "attendance_date, class_teacher_id) VALUES (@Year, @ClassId, @SectionId, @SubjectId, @Date, @User);" +
                        "SELECT LAST_INSERT_ID();", tx);
                    ins.Parameters.AddWithValue("@Year", req.AcademicYearID);
                    ins.Parameters.AddWithValue("@ClassId", (object?)req.ClassID ?? DBNull.Value);
                    ins.Parameters.AddWithValue("@SectionId", (object?)req.SectionID ?? DBNull.Value);
                    ins.Parameters.AddWithValue("@SubjectId", (object?)req.SubjectID ?? DBNull.Value);
                    ins.Parameters.AddWithValue("@Date", req.AttendanceDate.Date);
                    ins.Parameters.AddWithValue("@User", userId);
                    sessionId = Convert.ToInt32(await ins.ExecuteScalarAsync());
                }
                else
                {
                    // For an existing session all its lines are removed first, so after the
                    // inserts the stored lines equal the submitted ones exactly. A student left
                    // out of the submission loses their line.
                    sessionId = Convert.ToInt32(found);
                    using var clr = conn.CreateCommand(
                        "DELETE FROM attendance_lines WHERE attendance_session_id = @Sid", tx);
                    clr.Parameters.AddWithValue("@Sid", sessionId);
                    await clr.ExecuteNonQueryAsync();
                }

                // One INSERT per line inside the transaction; a null note is stored as NULL.
                foreach (var line in req.Lines)
                {
                    using var li = conn.CreateCommand(
                        "INSERT INTO attendance_lines (attendance_session_id, student_id, attendance_status, notes) " +
                        "VALUES (@Sid, @StudentId, @St, @N)", tx);
                    li.Parameters.AddWithValue("@Sid", sessionId);
                    li.Parameters.AddWithValue("@StudentId", line.StudentID);
                    li.Parameters.AddWithValue("@St", line.AttendanceStatus);
                    li.Parameters.AddWithValue("@N", (object?)line.Notes ?? DBNull.Value);
                    await li.ExecuteNonQueryAsync();
                }

                // No separate Summary table: totals are computed live by SearchSessionsAsync.
                await tx.CommitAsync();
            }
            catch
            {
                // Rolling back undoes any session insert and line deletions made before the
                // failure.
                await tx.RollbackAsync();
                throw;
            }
        }
        finally
        {
            // Runs on success and failure alike, after the transaction has committed or rolled
            // back, so a failed save never leaves the lock held on this connection.
            await ReleaseSessionLockAsync(conn, lockName);
        }
        // The read-back runs after the lock is released and the transaction committed, on a fresh
        // connection, filtered to the saved session's id too: a null class, section or subject
        // filter alone also matches the day's other sessions.
        var result = await SearchSessionsAsync(
            req.AcademicYearID, req.ClassID, req.SectionID, req.SubjectID,
            req.AttendanceDate.Date, req.AttendanceDate.Date, 1, 1, null, sessionId);
        // The session was just committed, so the read-back is expected to find it. The requested
        // page size of 1 is clamped to 5, but the session id filter leaves at most one row.
        return result.Items.First();
    }

    // ---- Locking & date-sanity helpers (BR-ATT-01.2a / BR-ATT-12) ----------
    // The session key columns are nullable, so a UNIQUE KEY would not
    // dedupe them; concurrent saves of the same session are serialized
    // with an advisory lock instead.

    /// <summary>
    /// A stable per-session identifier: two callers saving the same
    /// class+date (or section+date) concurrently get the same name, so
    /// they serialize. The s/c prefix keeps the section path's key space
    /// apart from the class-only path's.
    /// </summary>
    internal static string SessionLockName(int yearId, int? sectionId, int? classId,
        int? subjectId, DateTime date)
        => "melrolia_att_" + yearId + "_" + (sectionId is int s ? "s" + s : "c" + classId.GetValueOrDefault()) + "_" +
           subjectId.GetValueOrDefault() + "_" + date.ToString("yyyyMMdd");

    /// <summary>
    /// Waits up to 10 seconds for the named lock. GET_LOCK returns 1 when the lock is granted, and
    /// any other value, such as 0 on timeout, throws before a transaction is opened.
    /// </summary>
    internal static async Task AcquireSessionLockAsync(System.Data.Common.DbConnection conn, string name)
    {
        using var cmd = conn.CreateCommand("SELECT GET_LOCK(@Name, 10)", null);
        cmd.Parameters.AddWithValue("@Name", name);
        var got = Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0);
        if (got != 1)
        {
            throw new InvalidOperationException("ثبت حضور این نوبت در حال انجام توسط کاربر دیگری است. دوباره تلاش کنید.");
        }
    }

    /// <summary>
    /// Errors are swallowed so a failed release cannot replace the exception that ended the save or
    /// fail a save that already committed.
    /// </summary>
    internal static async Task ReleaseSessionLockAsync(System.Data.Common.DbConnection conn, string name)
    {
        try
        {
            using var cmd = conn.CreateCommand("SELECT RELEASE_LOCK(@Name)", null);
            cmd.Parameters.AddWithValue("@Name", name);
            await cmd.ExecuteScalarAsync();
        }
        catch
        {
            // best-effort: a connection returned to the pool releases on its own
        }
    }

    /// <summary>
    /// Prevents a typo'd far-future or far-past date from silently
    /// polluting a year's history (BR-ATT-12). Only enforced when
    /// the year actually declares a bound.
    /// </summary>
    internal static async Task EnsureDateInYearAsync(System.Data.Common.DbConnection conn,
        System.Data.Common.DbTransaction tx, int yearId, DateTime date)
    {
        // When no year row is found, the reader yields nothing and the method returns without
        // checking the date.
        using var cmd = conn.CreateCommand(
            "SELECT name, start_date, end_date FROM academic_years WHERE academic_year_id = @Id", tx);
        cmd.Parameters.AddWithValue("@Id", yearId);
        using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            // Each bound is truncated to a date and checked only when present. With a start but a
            // NULL end, only the lower bound is enforced.
            DateTime? start = r.IsDBNull(1) ? null : r.GetDateTime(1).Date;
            DateTime? end = r.IsDBNull(2) ? null : r.GetDateTime(2).Date;
            if ((start is null || date >= start) && (end is null || date <= end))
            {
                return;
            }
            // The message quotes the year's name and whichever bounds exist; a missing bound
            // prints as empty text.
            throw new InvalidOperationException("تاریخ حضور (" + date.ToString("yyyy-MM-dd") +
                ") خارج از بازه‌ی سال تحصیلی " + r.GetString(0) +
                " است (" + start?.ToString("yyyy-MM-dd") + " تا " + end?.ToString("yyyy-MM-dd") + ").");
        }
    }

    /// <summary>
    /// Lists the students with an Active enrollment in the year, each as a line defaulted to
    /// Present with line id 0. These rows come from enrollments, not from stored lines. Class and
    /// section filters may both apply at once.
    /// </summary>
    public async Task<IReadOnlyList<AttendanceLineItem>> GetEnrolledStudentsAsync(
        int yearId, int? classId, int? sectionId, IReadOnlyList<int>? allowedSectionIds = null)
    {
        if (allowedSectionIds is { Count: 0 })
        {
            return Array.Empty<AttendanceLineItem>();
        }
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Year and Active status are always required; the other fragments are appended only when
        // given.
        var where = new List<string> { "e.academic_year_id = @Year", "e.status = 'Active'" };
        if (classId.HasValue)
        {
            where.Add("e.class_id = @ClassId");
        }
        if (sectionId.HasValue)
        {
            where.Add("e.section_id = @SectionId");
        }
        if (allowedSectionIds is not null)
        {
            where.Add(ScopeClause("e.section_id", allowedSectionIds));
        }

        using var cmd = conn.CreateCommand(
            "SELECT s.student_id, s.full_name, s.admission_number " +
            "FROM students s " +
            "JOIN enrollments e ON e.student_id = s.student_id " +
            "WHERE " + string.Join(" AND ", where) +
            " ORDER BY s.full_name",
            null);
        // Only the parameters whose fragments were added are bound; the scope clause inlines its
        // ids and needs none.
        cmd.Parameters.AddWithValue("@Year", yearId);
        if (classId.HasValue)
        {
            cmd.Parameters.AddWithValue("@ClassId", classId.Value);
        }
        if (sectionId.HasValue)
        {
            cmd.Parameters.AddWithValue("@SectionId", sectionId.Value);
        }
        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AttendanceLineItem>();
        while (await r.ReadAsync())
        {
            list.Add(new AttendanceLineItem(0, DbRows.Int(r, "student_id"),
                DbRows.Text(r, "admission_number"), DbRows.Text(r, "full_name"),
                "Present", null));
        }
        return list;
    }

    /// <summary>
    /// One row per student of the year, with counts from that year's lines. present_count includes
    /// Late: 3 Present, 1 Late and 2 Absent give total 6, present 4, late 1, absent 2.
    /// </summary>
    public async Task<IReadOnlyList<StudentAbsenceSummary>> GetStudentAbsenceReportAsync(
        int yearId, int? classId, int? sectionId, DateTime? from, DateTime? to,
        IReadOnlyList<int>? allowedSectionIds = null)
    {
        if (allowedSectionIds is { Count: 0 })
        {
            return Array.Empty<StudentAbsenceSummary>();
        }
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Starts empty because the year condition is written into the SQL itself.
        var where = new List<string>();
        if (classId.HasValue) { where.Add("s.class_id = @ClassId"); }
        if (sectionId.HasValue) { where.Add("s.section_id = @SectionId"); }
        if (from.HasValue) { where.Add("s.attendance_date >= @From"); }
        if (to.HasValue) { where.Add("s.attendance_date <= @To"); }
        if (allowedSectionIds is not null)
        {
            where.Add(ScopeClause("s.section_id", allowedSectionIds));
        }
        // The session filters sit in the outer WHERE on the joined session columns. A student with
        // no matching line has NULL there and drops out once any filter is given; with none, such
        // students appear with zeros.
        var whereStr = string.Join(" AND ", where);

        using var cmd = conn.CreateCommand(@"
SELECT st.student_id, st.full_name, st.admission_number, c.class_name, sec.section_name,
       COUNT(l.attendance_line_id) AS total_sessions,
       SUM(CASE WHEN l.attendance_status IN ('Present','Late') THEN 1 ELSE 0 END) AS present_count,
       SUM(CASE WHEN l.attendance_status = 'Absent' THEN 1 ELSE 0 END) AS absent_count,
       SUM(CASE WHEN l.attendance_status = 'Late' THEN 1 ELSE 0 END) AS late_count,
       SUM(CASE WHEN l.attendance_status = 'Excused' THEN 1 ELSE 0 END) AS excused_count
  FROM students st
  LEFT JOIN (attendance_lines l
  JOIN attendance_sessions s ON s.attendance_session_id = l.attendance_session_id
       AND s.academic_year_id = @Year) ON l.student_id = st.student_id
  LEFT JOIN classes c ON c.class_id = st.class_id
  LEFT JOIN sections sec ON sec.section_id = st.section_id
 WHERE st.academic_year_id = @Year " + (whereStr.Length > 0 ? "AND " + whereStr : "") + @"
 GROUP BY st.student_id
 ORDER BY c.class_name, sec.section_name, st.full_name", null);

        // @Year is used twice in the SQL, both to limit sessions to the year inside the join and
        // to limit students in the WHERE; one binding serves both.
        cmd.Parameters.AddWithValue("@Year", yearId);
        if (classId.HasValue) { cmd.Parameters.AddWithValue("@ClassId", classId.Value); }
        if (sectionId.HasValue) { cmd.Parameters.AddWithValue("@SectionId", sectionId.Value); }
        if (from.HasValue) { cmd.Parameters.AddWithValue("@From", from.Value.Date); }
        if (to.HasValue) { cmd.Parameters.AddWithValue("@To", to.Value.Date); }

        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<StudentAbsenceSummary>();
        while (await r.ReadAsync())
        {
            list.Add(new StudentAbsenceSummary(
                DbRows.Int(r, "student_id"),
                DbRows.Text(r, "admission_number"),
                DbRows.Text(r, "full_name"),
                DbRows.Text(r, "class_name"),
                DbRows.Text(r, "section_name"),
                DbRows.Int(r, "present_count"),
                DbRows.Int(r, "absent_count"),
                DbRows.Int(r, "late_count"),
                DbRows.Int(r, "excused_count"),
                DbRows.Int(r, "total_sessions")));
        }
        return list;
    }

    /// <summary>
    /// Students of the year with at least minAbsenceDays Absent lines, most absences first. Inner
    /// joins mean a student with no lines never appears. Counts are of lines, so two Absent
    /// sessions on one date count as 2. Rows come back as column-name dictionaries.
    /// </summary>
    public async Task<IReadOnlyList<object>> GetAbsenceAlertStudentsAsync(int yearId, int minAbsenceDays = 5)
    {
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand(@"
SELECT s.student_id, s.full_name, s.admission_number, c.class_name, sec.section_name,
       COUNT(ses.attendance_session_id) AS total_days,
       SUM(CASE WHEN l.attendance_status = 'Absent' THEN 1 ELSE 0 END) AS absent_days
  FROM students s
  JOIN attendance_lines l ON l.student_id = s.student_id
  JOIN attendance_sessions ses ON ses.attendance_session_id = l.attendance_session_id AND ses.academic_year_id = @Year
  LEFT JOIN classes c ON c.class_id = s.class_id
  LEFT JOIN sections sec ON sec.section_id = s.section_id
 WHERE s.academic_year_id = @Year
 GROUP BY s.student_id
 HAVING absent_days >= @MinDays
 ORDER BY absent_days DESC", null);

        cmd.Parameters.AddWithValue("@Year", yearId);
        cmd.Parameters.AddWithValue("@MinDays", minAbsenceDays);

        return await ReadObjectsAsync(cmd);
    }

    /// <summary>
    /// Returns an anonymous object holding every line for the student, newest first, plus a count
    /// per status. Statuses Present, Present, Absent give {Present: 2, Absent: 1}.
    /// </summary>
    public async Task<object> GetStudentAttendanceReportAsync(int studentId, int? yearId, DateTime? from, DateTime? to)
    {
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var where = new List<string> { "l.student_id = @StudentId" };
        if (yearId.HasValue) { where.Add("s.academic_year_id = @Year"); }
        if (from.HasValue) { where.Add("s.attendance_date >= @From"); }
        if (to.HasValue) { where.Add("s.attendance_date <= @To"); }
        var whereStr = string.Join(" AND ", where);

        using var cmd = conn.CreateCommand(@"
SELECT s.attendance_date, l.attendance_status, l.notes,
       s.class_id, c.class_name, s.section_id, sec.section_name
  FROM attendance_lines l
  JOIN attendance_sessions s ON s.attendance_session_id = l.attendance_session_id
  LEFT JOIN classes c ON c.class_id = s.class_id
  LEFT JOIN sections sec ON sec.section_id = s.section_id
 WHERE " + whereStr + @"
 ORDER BY s.attendance_date DESC, s.attendance_session_id DESC", null);

        // @StudentId is always bound; the optional fragments above add the others.
        cmd.Parameters.AddWithValue("@StudentId", studentId);
        if (yearId.HasValue) { cmd.Parameters.AddWithValue("@Year", yearId.Value); }
        if (from.HasValue) { cmd.Parameters.AddWithValue("@From", from.Value.Date); }
        if (to.HasValue) { cmd.Parameters.AddWithValue("@To", to.Value.Date); }

        var details = await ReadObjectsAsync(cmd);

        // The cast holds because the row reader stores each row as a dictionary keyed by column
        // name. A NULL status groups under "Unknown".
        var summary = details.GroupBy(x => ((Dictionary<string, object>)x)["attendance_status"]?.ToString())
                             .ToDictionary(g => g.Key ?? "Unknown", g => g.Count());

        return new { student_id = studentId, details, summary };
    }

    /// <summary>
    /// Builds a month grid in two queries: the days that have any session, and each student's worst
    /// status per day. The two are merged in memory, so every student row has one entry per listed
    /// day.
    /// </summary>
    public async Task<MonthlyAttendanceReport> GetMonthlyReportAsync(
        int yearId, int year, int month, int? gradeId, int? classId, int? sectionId,
        IReadOnlyList<int>? allowedSectionIds = null)
    {
        // No visible section yields an empty grid for the requested month rather than a query with
        // an empty IN list.
        if (allowedSectionIds is { Count: 0 })
        {
            return new MonthlyAttendanceReport(year, month, Array.Empty<int>(), Array.Empty<MonthlyStudentRow>());
        }
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The day list has no grade concept, so gradeId only narrows the
        // student rows below.
        var dWhere = new List<string> { "ses.academic_year_id = @Year", "YEAR(ses.attendance_date) = @Y", "MONTH(ses.attendance_date) = @M" };
        if (classId.HasValue) { dWhere.Add("ses.class_id = @ClassId"); }
        if (sectionId.HasValue) { dWhere.Add("ses.section_id = @Section"); }
        if (allowedSectionIds is not null)
        {
            // The same distinct, sorted, inlined int list as the scope helper builds, written here
            // without the outer parentheses.
            dWhere.Add("ses.section_id IN (" +
                string.Join(",", allowedSectionIds.Distinct().OrderBy(x => x)) + ")");
        }
        // Only days that have at least one recorded session, in date order.
        using var dCmd = conn.CreateCommand(
            "SELECT DISTINCT DAY(ses.attendance_date) AS d FROM attendance_sessions ses " +
            "WHERE " + string.Join(" AND ", dWhere) + " ORDER BY d", null);
        dCmd.Parameters.AddWithValue("@Year", yearId);
        dCmd.Parameters.AddWithValue("@Y", year);
        dCmd.Parameters.AddWithValue("@M", month);
        if (classId.HasValue) { dCmd.Parameters.AddWithValue("@ClassId", classId.Value); }
        if (sectionId.HasValue) { dCmd.Parameters.AddWithValue("@Section", sectionId.Value); }

        // The reader is disposed at the end of the block, before the student query runs on the
        // same connection.
        List<int> days;
        using (var dr = await dCmd.ExecuteReaderAsync())
        {
            days = new List<int>();
            while (await dr.ReadAsync()) { days.Add(dr.GetInt32(0)); }
        }

        // Students must belong to the year and so must the session. The class and section filters
        // here test the student's own columns, while the day list above tests the session's.
        var where = new List<string> { "s.academic_year_id = @Year", "ses.academic_year_id = @Year", "YEAR(ses.attendance_date) = @Y", "MONTH(ses.attendance_date) = @M" };
        if (gradeId.HasValue) { where.Add("s.grade_id = @GradeId"); }
        if (classId.HasValue) { where.Add("s.class_id = @ClassId"); }
        if (sectionId.HasValue) { where.Add("s.section_id = @Section"); }
        if (allowedSectionIds is not null)
        {
            where.Add("s.section_id IN (" +
                string.Join(",", allowedSectionIds.Distinct().OrderBy(x => x)) + ")");
        }

        // Absent (rank 1) beats Late(2) beats Excused(3) beats Present(4)
        // when one student has more than one line on the same day, e.g.
        // class + section both recorded for the same period.
        using var sCmd = conn.CreateCommand(@"
SELECT s.student_id, s.full_name, s.admission_number, ses.class_id, c.class_name AS class_label,
       ses.section_id, sec.section_name,
       DAY(ses.attendance_date) AS day,
       MIN(CASE l.attendance_status
             WHEN 'Absent' THEN 1 WHEN 'Late' THEN 2 WHEN 'Excused' THEN 3 WHEN 'Present' THEN 4 END) AS status_rank
  FROM students s
  JOIN attendance_lines l ON l.student_id = s.student_id
  JOIN attendance_sessions ses ON ses.attendance_session_id = l.attendance_session_id
  LEFT JOIN classes c ON c.class_id = s.class_id
  LEFT JOIN sections sec ON sec.section_id = s.section_id
 WHERE " + string.Join(" AND ", where) + @"
 GROUP BY s.student_id, day", null);

        sCmd.Parameters.AddWithValue("@Year", yearId);
        sCmd.Parameters.AddWithValue("@Y", year);
        sCmd.Parameters.AddWithValue("@M", month);
        if (gradeId.HasValue) { sCmd.Parameters.AddWithValue("@GradeId", gradeId.Value); }
        if (classId.HasValue) { sCmd.Parameters.AddWithValue("@ClassId", classId.Value); }
        if (sectionId.HasValue) { sCmd.Parameters.AddWithValue("@Section", sectionId.Value); }

        // Rows arrive one per student per day, with status_rank being the lowest rank among that
        // day's lines.
        using var sr = await sCmd.ExecuteReaderAsync();
        var rawRows = new List<(int StudentId, string Name, string ClassName, string SectionName, int Day, string Status)>();
        while (await sr.ReadAsync())
        {
            // A NULL rank, from a status outside the four known ones, becomes 5 and maps to an
            // empty status.
            rawRows.Add((DbRows.Int(sr, "student_id"), DbRows.Text(sr, "full_name"),
                DbRows.Text(sr, "class_label"), DbRows.Text(sr, "section_name"),
                sr.GetInt32(sr.GetOrdinal("day")), StatusFromRank(sr.IsDBNull(sr.GetOrdinal("status_rank")) ? 5 : Convert.ToInt32(sr.GetValue(sr.GetOrdinal("status_rank"))))));
        }
        await sr.CloseAsync();

        // Each student's day map has one key per listed day, and a day without a row gets "". With
        // days [3, 5, 9] and rows Absent on 3 and Present on 9, the map is {3: Absent, 5: "", 9:
        // Present}, with absent 1 and present 1.
        var list = rawRows
            .GroupBy(r => (r.StudentId, r.Name, r.ClassName, r.SectionName))
            .Select(g => new MonthlyStudentRow(
                g.Key.StudentId, g.Key.Name, g.Key.ClassName, g.Key.SectionName,
                days.ToDictionary(d => d, d => g.FirstOrDefault(x => x.Day == d).Status ?? ""),
                g.Count(x => x.Status == "Present"),
                g.Count(x => x.Status == "Absent"),
                g.Count(x => x.Status == "Late"),
                g.Count(x => x.Status == "Excused")))
            .ToList();

        return new MonthlyAttendanceReport(year, month, days, list);
    }

    /// <summary>
    /// Turns the SQL rank back into its status name, the inverse of the CASE in the monthly query;
    /// any other rank gives an empty string.
    /// </summary>
    private static string StatusFromRank(int rank) => rank switch
    {
        1 => "Absent",
        2 => "Late",
        3 => "Excused",
        4 => "Present",
        _ => ""
    };

    /// <summary>A parenthesised `column IN (...)` filter limiting rows to the allowed sections.</summary>
    private static string ScopeClause(string column, IReadOnlyList<int> allowedSectionIds)
        => "(" + column + " IN (" +
           string.Join(",", allowedSectionIds.Distinct().OrderBy(x => x)) + "))";

    /// <summary>
    /// Binds only the parameters whose filters are set, mirroring the fragments the session search
    /// adds; both queries of that search call it.
    /// </summary>
    private static void AddSessionParams(System.Data.Common.DbCommand cmd, int? yearId,
        int? classId, int? sectionId, int? subjectId, DateTime? from, DateTime? to, int? sessionId)
    {
        if (yearId.HasValue) { cmd.Parameters.AddWithValue("@Year", yearId.Value); }
        if (classId.HasValue) { cmd.Parameters.AddWithValue("@ClassId", classId.Value); }
        if (sectionId.HasValue) { cmd.Parameters.AddWithValue("@SectionId", sectionId.Value); }
        if (subjectId.HasValue) { cmd.Parameters.AddWithValue("@SubjectId", subjectId.Value); }
        if (from.HasValue) { cmd.Parameters.AddWithValue("@From", from.Value.Date); }
        if (to.HasValue) { cmd.Parameters.AddWithValue("@To", to.Value.Date); }
        if (sessionId.HasValue) { cmd.Parameters.AddWithValue("@SessionId", sessionId.Value); }
    }

    /// <summary>
    /// Reads every row into a dictionary keyed by column name, with database NULL stored as null.
    /// The list is typed as object so callers can return rows without a fixed shape.
    /// </summary>
    private static async Task<IReadOnlyList<object>> ReadObjectsAsync(System.Data.Common.DbCommand cmd)
    {
        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<object>();
        while (await r.ReadAsync())
        {
            var dict = new Dictionary<string, object?>();
            for (int i = 0; i < r.FieldCount; i++)
            {
                dict[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            }
            list.Add(dict);
        }
        return list;
    }
}
