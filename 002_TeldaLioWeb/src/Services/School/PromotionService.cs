/*
 * Lists, promotes, graduates and transfers students between academic years and sections in a MySQL
 * database, and lists grades to promote into. Each public method opens its own connection from the
 * injected factory. The three write methods run each student's changes in a transaction and add a
 * row to student_promotions. Pass or fail comes from the transcript service's final results,
 * looked up by student ID. Stage and grade sort orders decide whether a move goes up, stays level
 * or goes down. The batch methods keep going after a failed student and return counts plus
 * messages in a PromotionResult.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;
using TeldaLio.Web.Services.Institutions;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// Keeps no state beyond its two injected services, and every method creates and disposes its own
/// connection, so no connection or reader is shared between calls.
/// </summary>
public sealed class PromotionService
{
    /// <summary>
    /// Supplies the connection each public method opens; each one is disposed when that method
    /// returns through await using.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Supplies final results per student, fetched once per call before any row is read or written.
    /// </summary>
    private readonly TranscriptService _transcripts;

    public PromotionService(MelroliaConnectionFactory db, TranscriptService transcripts)
    {
        _db = db;
        _transcripts = transcripts;
    }

    /// <summary>Students available for promotion from a given year+grade combination.</summary>
    public async Task<IReadOnlyList<PromotionCandidate>> GetCandidatesAsync(
        int yearId, int? gradeId, int? classId, int? sectionId, int? targetYearId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var where = new List<string>
        {
            "e.StatusCode='active'",
            "e.AcademicYearID=@yearId",
            "r.ID IS NULL" // not already promoted/retained
        };
        // Takes the grade from the section when it has one, else from the class, the same COALESCE
        // order used for GradeName and SourceClassGradeID in the select.
        if (gradeId.HasValue) where.Add("COALESCE(sec.GradeID,cl.GradeID) = @gradeId");
        if (classId.HasValue) where.Add("e.ClassID=@classId");
        if (sectionId.HasValue) where.Add("e.SectionID=@sectionId");

        // Only the fixed clause strings above are joined into the SQL text; every value goes in as
        // a parameter. Each correlated subquery takes the student's newest final-mark row (latest
        // UpdatedAt, then highest ID) from years with no promotion row, falling back to the source
        // year's student_marks code and its label. AbsenceDays counts 'Absent' attendance lines in
        // the source year. NextYearEnrolled is 1 when any enrolment exists in the target year.
        await using var cmd = conn.CreateCommand(
            $"""
            SELECT e.ID AS EnrollID, s.ID, s.FullName, cl.NameAr AS ClassName,
                   sec.NameAr AS SectionName, e.RollNo,
                   COALESCE((
                       SELECT fm.StatusCode
                       FROM iraqi_final_marks fm
                       LEFT JOIN student_promotions cp ON cp.StudentID=fm.StudentID AND cp.AcademicYearID=fm.AcademicYearID
                       WHERE fm.StudentID=s.ID AND cp.ID IS NULL
                       ORDER BY fm.UpdatedAt DESC, fm.ID DESC
                       LIMIT 1
                   ), sm.FinalStatusCode) AS FinalStatusCode,
                   COALESCE((
                       SELECT fm.StatusLabel
                       FROM iraqi_final_marks fm
                       LEFT JOIN student_promotions cp ON cp.StudentID=fm.StudentID AND cp.AcademicYearID=fm.AcademicYearID
                       WHERE fm.StudentID=s.ID AND cp.ID IS NULL
                       ORDER BY fm.UpdatedAt DESC, fm.ID DESC
                       LIMIT 1
                   ), fs.NameAr) AS FinalStatusLabel,
                   COALESCE(sec.GradeID, cl.GradeID, 0) AS SourceClassGradeID,
                   @targetYearId AS TargetYearID, g.NameAr AS GradeName,
                   (SELECT COUNT(*) FROM attendance_lines al JOIN attendance_sessions ats ON ats.attendance_session_id=al.attendance_session_id
                    WHERE al.student_id=s.ID AND ats.academic_year_id=e.AcademicYearID AND al.attendance_status='Absent') AS AbsenceDays,
                   EXISTS(SELECT 1 FROM student_enrollments ne WHERE ne.StudentID=s.ID AND ne.AcademicYearID=@targetYearId) AS NextYearEnrolled
            FROM student_enrollments e
            JOIN students s ON s.ID=e.StudentID
            LEFT JOIN classes cl ON cl.ID=e.ClassID
            LEFT JOIN sections sec ON sec.ID=e.SectionID
            LEFT JOIN grades g ON g.ID=COALESCE(sec.GradeID,cl.GradeID)
            LEFT JOIN student_versions sv ON sv.StudentID=s.ID AND sv.Purpose='class' AND sv.AcademicYearID=e.AcademicYearID AND sv.DeletedAt IS NULL
            LEFT JOIN student_admissions sa ON sa.ID=sv.AdmissionID
            LEFT JOIN student_promotions r ON r.StudentID=s.ID AND r.AcademicYearID=@targetYearId
            LEFT JOIN student_marks sm ON sm.StudentID=s.ID AND sm.AcademicYearID=e.AcademicYearID
            LEFT JOIN final_statuses fs ON fs.Code=sm.FinalStatusCode
            WHERE {string.Join(" AND ", where)}
            ORDER BY cl.NameAr, sec.NameAr, s.FullName
            """);
        DbParameterCollectionExtensions.AddWithValue(cmd.Parameters, "@yearId", yearId);
        // With no target year the -1 matches no promotion row and no enrolment, so nobody is
        // filtered out as already moved and nobody reads as enrolled next year.
        DbParameterCollectionExtensions.AddWithValue(cmd.Parameters, "@targetYearId", targetYearId ?? -1);
        if (gradeId.HasValue) DbParameterCollectionExtensions.AddWithValue(cmd.Parameters, "@gradeId", gradeId.Value);
        if (classId.HasValue) DbParameterCollectionExtensions.AddWithValue(cmd.Parameters, "@classId", classId.Value);
        if (sectionId.HasValue) DbParameterCollectionExtensions.AddWithValue(cmd.Parameters, "@sectionId", sectionId.Value);

        // Fetches final results with the same year, class, section and grade filters and keys them
        // by student ID (Item1). ToDictionary throws if one student appears twice in the results.
        var finals = (await _transcripts.GetFinalResultsAsync(yearId, classId, sectionId, gradeId, null))
            .ToDictionary(x => x.Item1);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<PromotionCandidate>();
        while (await r.ReadAsync())
        {
            // Matches each row to its final result by student ID, not by enrolment ID.
            var sid = DbRows.Int(r, "ID");
            var hasFinal = finals.TryGetValue(sid, out var final);
            // The boolean argument is true when the student has no final result or the result is
            // Passed. A failed student gets false, but a student missing from finals gets true, so
            // a missing result does not hold anyone back here. NextYearEnrolled comes back as 0 or
            // 1 and is read as an int, then compared with zero.
            list.Add(new PromotionCandidate(
                sid, DbRows.Text(r, "FullName"), DbRows.Text(r, "GradeName"), DbRows.Text(r, "ClassName"),
                DbRows.Text(r, "SectionName"), DbRows.Int(r, "EnrollID"), DbRows.Text(r, "FinalStatusCode"),
                hasFinal ? final.Item2 : null,
                !hasFinal || final.Item3.Status == FinalStatus.Passed,
                DbRows.Int(r, "AbsenceDays"), DbRows.Int(r, "NextYearEnrolled") > 0,
                hasFinal ? final.Item3.Status.ToString() : null,
                hasFinal ? final.Item3.StatusLabel : null));
        }
        // Rows keep the SQL order: class name, then section name, then student name.
        return list;
    }

    /// <summary>Perform batch promotion: move selected students to next class/year.</summary>
    public async Task<PromotionResult> ExecutePromotionAsync(PromotionRequest req, int userId)
    {
        // Request-level checks throw and stop the whole batch before any connection opens.
        // Per-student problems further down only add to the counts and messages.
        if (req.StudentIDs.Count == 0)
            throw new InvalidOperationException("لم يتم اختيار أي طالبات");
        if (req.TargetYearID == req.SourceYearID)
            throw new InvalidOperationException("لا يمكن الترفيع إلى نفس السنة الدراسية");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The target year must exist and then be open. Either failure throws before anything is
        // written.
        await using var yearCmd = conn.CreateCommand("SELECT ID FROM academic_years WHERE ID=@yearId");
        yearCmd.Parameters.AddWithValue("@yearId", req.TargetYearID);
        if (await yearCmd.ExecuteScalarAsync() == null)
            throw new InvalidOperationException("السنة الدراسية المقصودة غير موجودة");

        await AcademicYearGuard.EnsureOpenAsync(conn, null, req.TargetYearID, "لا يمكن نقل الطالبات إلى سنة دراسية مغلقة");

        // int.MaxValue stands for "no target grade resolved". The per-student steps compare
        // targetSequence with it to tell a resolved grade from none.
        int targetGrade = int.MaxValue;
        int targetSequence = int.MaxValue;
        var targetYearName = "";
        // A TargetGradeID of zero or below is treated as not given.
        int? targetGradeId = req.TargetGradeID is { } _tg && _tg > 0 ? req.TargetGradeID : null;
        if (targetGradeId is null && (req.TargetClassID is not null || req.TargetSectionID is not null))
        {
            // Selecting from a one-row derived table with LEFT JOINs always returns exactly one
            // row. A missing class or section therefore yields NULL rather than no row, and the
            // DBNull test leaves targetGradeId null. As in the candidate query, the section's
            // grade wins over the class's grade.
            await using var targetCmd = conn.CreateCommand("""
                SELECT COALESCE(sec.GradeID, cl.GradeID)
                FROM (SELECT 1) AS x
                LEFT JOIN classes cl ON cl.ID=@targetClassId
                LEFT JOIN sections sec ON sec.ID=@targetSectionId
                LIMIT 1
                """);
            targetCmd.Parameters.AddWithValue("@targetClassId", req.TargetClassID ?? (object)DBNull.Value);
            targetCmd.Parameters.AddWithValue("@targetSectionId", req.TargetSectionID ?? (object)DBNull.Value);
            if (await targetCmd.ExecuteScalarAsync() is { } g and not DBNull)
                targetGradeId = Convert.ToInt32(g);
        }
        // Looks up only a positive grade ID. The grade's stage order becomes targetGrade and its
        // own sort order becomes targetSequence. These two values are the keys compared in step 3.
        if (targetGradeId is { } tgId && tgId > 0)
        {
            // A grade with its own AcademicYearID joins that year, and one without joins the
            // request's target year. Stage order falls back to 0 when the grade has no curriculum
            // stage.
            await using var targetGradeCmd = conn.CreateCommand("""
                SELECT COALESCE(g.AcademicYearID, y.ID) AS AcademicYearID, y.NameAr, COALESCE(cs.SortOrder, 0) AS StageOrder, g.SortOrder
                FROM grades g
                JOIN academic_years y ON y.ID=COALESCE(g.AcademicYearID, @targetYearId)
                LEFT JOIN curriculum_stages cs ON cs.ID=g.CurriculumStageID
                WHERE g.ID=@tgId
                """ + InstitutionScope.StageSql("cs") + " LIMIT 1");
            targetGradeCmd.Parameters.AddWithValue("@tgId", tgId);
            // Grades kept for every year (no year of their own) take the request's target year.
            targetGradeCmd.Parameters.AddWithValue("@targetYearId", req.TargetYearID);
            await using var tr = await targetGradeCmd.ExecuteReaderAsync();
            if (!await tr.ReadAsync())
                throw new InvalidOperationException("الصف المحدد غير موجود أو مؤرشف");
            // Rejects a grade whose year ID reads as 0 as archived.
            if (Convert.ToInt32(tr["AcademicYearID"]) == 0)
                throw new InvalidOperationException($"الصف '{tr["NameAr"]}' مؤرشف ولا يمكن استخدامه للترقية");
            targetGrade = Convert.ToInt32(tr["StageOrder"]);
            targetSequence = Convert.ToInt32(tr["SortOrder"]);
            // The year name filled in here appears in the per-student messages in step 3.
            targetYearName = tr["NameAr"]?.ToString() ?? tgId.ToString();
        }
        // Only active classes and sections match here. The section's year wins over the class's
        // year, and the year found must equal the target year; otherwise the method throws before
        // any student is processed.
        if (req.TargetClassID is not null || req.TargetSectionID is not null)
        {
            await using var placeCmd = conn.CreateCommand("""
                SELECT COALESCE(sec.AcademicYearID, cl.AcademicYearID) AS AcademicYearID, sec.ClassID
                FROM (SELECT 1) AS x
                LEFT JOIN classes cl ON cl.ID=@targetClassId AND cl.StatusCode='active'
                LEFT JOIN sections sec ON sec.ID=@targetSectionId AND sec.StatusCode='active'
                WHERE cl.ID IS NOT NULL OR sec.ID IS NOT NULL
                LIMIT 1
                """);
            placeCmd.Parameters.AddWithValue("@targetClassId", req.TargetClassID ?? (object)DBNull.Value);
            placeCmd.Parameters.AddWithValue("@targetSectionId", req.TargetSectionID ?? (object)DBNull.Value);
            await using var sr = await placeCmd.ExecuteReaderAsync();
            if (!await sr.ReadAsync()) throw new InvalidOperationException("الفصل المحدد غير موجود");
            if (Convert.ToInt32(sr["AcademicYearID"]) != req.TargetYearID)
                throw new InvalidOperationException("الفصل لا ينتمي إلى السنة الدراسية المقصودة");
            // This check applies only when both a class and a section are given. The section must
            // belong to that class; a section with no class, or with another class, throws.
            if (req.TargetSectionID is not null && req.TargetClassID is { } selectedClassId
                && (sr["ClassID"] is DBNull || Convert.ToInt32(sr["ClassID"]) != selectedClassId))
                throw new InvalidOperationException("الفصل المحدد لا ينتمي إلى الشعبة المحددة");
        }

        // Each completed iteration adds one to promoted or to skipped. Silent skips add no
        // message, so errors can hold fewer entries than skipped: no current source enrolment, or
        // an existing target-year enrolment.
        var promoted = 0;
        var skipped = 0;
        var errors = new List<string>();

        // Final results cover the whole source year and are keyed by student. A student missing
        // from this map is never blocked by the pass check in step 3.
        var finals = (await _transcripts.GetFinalResultsAsync(req.SourceYearID, null, null, null, null))
            .ToDictionary(x => x.Item1, x => x.Item3);

        // Each student gets a separate transaction on the one connection, so a failure rolls back
        // only that student. Earlier commits stay in place.
        foreach (var studentId in req.StudentIDs)
        {
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Locks the student row first. Another transaction promoting the same student has
                // to wait until this one commits or rolls back.
                await using (var lockCmd = conn.CreateCommand("SELECT ID FROM students WHERE ID=@sid FOR UPDATE", tx))
                {
                    lockCmd.Parameters.AddWithValue("@sid", studentId);
                    await lockCmd.ExecuteScalarAsync();
                }

                // If the guard throws, the catch below rolls back this student and records the
                // message.
                await StudentArchiveGuard.EnsureNotArchivedAsync(conn, tx, studentId,
                    "لا يمكن ترفيع طالبة مؤرشفة. أعد تشغيلها بأمر تشغيل الطالبة أولاً.");
                // 1. Current enrollment — get enroll id, source grade and section
                await using var eCmd = conn.CreateCommand("""
                    SELECT e.ID, e.GradeID, e.SectionID, s.FullName
                    FROM student_enrollments e
                    JOIN students s ON s.ID=e.StudentID
                    WHERE e.StudentID=@sid AND e.AcademicYearID=@yearId AND e.IsCurrent=1
                    LIMIT 1 FOR UPDATE
                    """, tx);
                eCmd.Parameters.AddWithValue("@sid", studentId);
                eCmd.Parameters.AddWithValue("@yearId", req.SourceYearID);
                await using var er = await eCmd.ExecuteReaderAsync();
                // A student with no current enrolment in the source year is skipped without a
                // message. The reader is closed before the rollback because the connection can
                // have only one open reader.
                if (!await er.ReadAsync())
                { skipped++; await er.CloseAsync(); await tx.RollbackAsync(); continue; }
                var existEnrollId = DbRows.Int(er, "ID");
                // fromGrade is the enrolment row's own GradeID, not the section or class grade
                // that the candidate query uses.
                int? fromGrade = er.IsDBNull(er.GetOrdinal("GradeID")) ? null : DbRows.Int(er, "GradeID");
                int? fromSection = er.IsDBNull(er.GetOrdinal("SectionID")) ? null : DbRows.Int(er, "SectionID");
                var studentName = DbRows.Text(er, "FullName");
                // The reader must be closed here; the next command on this connection cannot run
                // while it is open.
                await er.CloseAsync();

                // 2. A student with a current grade needs a resolved target grade
                if (fromGrade.HasValue && targetSequence == int.MaxValue)
                {
                    // Only students whose enrolment has a grade reach this branch. A student with
                    // no grade skips this check and step 3, and is promoted with no grade
                    // comparison.
                    errors.Add(studentName + ": لم يتم تحديد الصف المقصود");
                    skipped++;
                    await tx.RollbackAsync();
                    continue;
                }

                // 3. Source grade guard — no moving down, and moving up requires a pass
                if (fromGrade is { } sourceGradeId && targetSequence != int.MaxValue)
                {
                    await using var sgCmd = conn.CreateCommand("""
                        SELECT COALESCE(cs.SortOrder, 0) AS StageOrder, g.SortOrder, g.NameAr
                        FROM grades g
                        LEFT JOIN curriculum_stages cs ON cs.ID=g.CurriculumStageID
                        WHERE g.ID=@tgId
                        LIMIT 1
                        """, tx);
                    sgCmd.Parameters.AddWithValue("@tgId", sourceGradeId);
                    await using var sgr = await sgCmd.ExecuteReaderAsync();
                    // If the source grade row is missing, neither check applies and the student
                    // goes on to step 4.
                    if (await sgr.ReadAsync())
                    {
                        var sourceStage = Convert.ToInt32(sgr["StageOrder"]);
                        var sourceOrder = Convert.ToInt32(sgr["SortOrder"]);
                        // The stage is compared first, then the sort order within a stage. For
                        // example, with a source of stage 2, order 3: a target of stage 2, order 1
                        // is lower and rejected; stage 3, order 1 is higher and needs a pass;
                        // stage 2, order 3 is the same grade and passes with no result check.
                        if (targetGrade < sourceStage || (targetGrade == sourceStage && targetSequence < sourceOrder))
                        {
                            errors.Add($"{studentName}: الصف الحالي ({sgr["NameAr"]}) أعلى من الصف المقصود ({targetYearName})");
                            skipped++;
                            // The grade reader is closed before the rollback, for the same
                            // one-reader rule as with the enrolment reader.
                            await sgr.CloseAsync();
                            await tx.RollbackAsync();
                            continue;
                        }
                        if ((targetGrade > sourceStage || (targetGrade == sourceStage && targetSequence > sourceOrder))
                            && finals.TryGetValue(studentId, out var finalResult)
                            && finalResult.Status != FinalStatus.Passed)
                        {
                            errors.Add($"{studentName}: {finalResult.StatusLabel} ولا يمكن ترفيعها إلى ({targetYearName})");
                            skipped++;
                            await sgr.CloseAsync();
                            await tx.RollbackAsync();
                            continue;
                        }
                    }
                }

                // 4. Skip students already enrolled in the target year
                await using var existsCmd = conn.CreateCommand(
                    "SELECT COUNT(*) FROM student_enrollments WHERE StudentID=@sid AND AcademicYearID=@targetYearId", tx);
                existsCmd.Parameters.AddWithValue("@sid", studentId);
                existsCmd.Parameters.AddWithValue("@targetYearId", req.TargetYearID);
                // Any enrolment in the target year counts, current or not, and the student is
                // skipped silently.
                if (Convert.ToInt32(await existsCmd.ExecuteScalarAsync()) > 0)
                { skipped++; await tx.RollbackAsync(); continue; }

                // 5. Target section capacity
                await SectionCapacityGuard.EnsureRoomAsync(conn, tx, req.TargetSectionID, studentId, 1);

                // 6. Close current enrollment
                await using var closeEnroll = conn.CreateCommand(
                    "UPDATE student_enrollments SET IsCurrent=0, StatusCode='promoted', EndedAt=NOW(), EndedBy=@u WHERE ID=@id", tx);
                closeEnroll.Parameters.AddWithValue("@u", userId);
                closeEnroll.Parameters.AddWithValue("@id", existEnrollId);
                await closeEnroll.ExecuteNonQueryAsync();

                // 7. Create new enrollment
                await using var newEnroll = conn.CreateCommand("""
                    INSERT INTO student_enrollments
                      (StudentID, AcademicYearID, GradeID, ClassID, SectionID, IsCurrent, EnteredAt, EnteredBy)
                    VALUES (@sid, @targetYearId, @grade, @targetClassId, @sec, 1, NOW(), @u)
                    """, tx);
                newEnroll.Parameters.AddWithValue("@sid", studentId);
                newEnroll.Parameters.AddWithValue("@targetYearId", req.TargetYearID);
                // This is the resolved target grade. It is null when no grade was given and none
                // could be inferred from the class or section.
                newEnroll.Parameters.AddWithValue("@grade", targetGradeId ?? (object)DBNull.Value);
                newEnroll.Parameters.AddWithValue("@targetClassId", req.TargetClassID ?? (object)DBNull.Value);
                newEnroll.Parameters.AddWithValue("@sec", req.TargetSectionID ?? (object)DBNull.Value);
                newEnroll.Parameters.AddWithValue("@u", userId);
                await newEnroll.ExecuteNonQueryAsync();

                // 8. Record promotion history
                await using var pCmd = conn.CreateCommand("""
                    INSERT INTO student_promotions
                      (StudentID, AcademicYearID, SourceEnrollmentID, FromGradeID, ToGradeID, FromSectionID, ToSectionID, TransitionCode, Reason, CreatedBy)
                    SELECT @sid, e.AcademicYearID, @id, @fromGrade, @toGrade, @fromSec, @toSec, 'promoted', @reason, @u
                    FROM student_enrollments e
                    WHERE e.StudentID=@sid AND e.IsCurrent=1
                    LIMIT 1
                    """, tx);
                pCmd.Parameters.AddWithValue("@sid", studentId);
                pCmd.Parameters.AddWithValue("@id", existEnrollId);
                pCmd.Parameters.AddWithValue("@fromGrade", fromGrade ?? (object)DBNull.Value);
                pCmd.Parameters.AddWithValue("@toGrade", targetGradeId ?? (object)DBNull.Value);
                pCmd.Parameters.AddWithValue("@fromSec", fromSection ?? (object)DBNull.Value);
                pCmd.Parameters.AddWithValue("@toSec", req.TargetSectionID ?? (object)DBNull.Value);
                // A null reason is stored as an empty string.
                pCmd.Parameters.AddWithValue("@reason", req.Reason ?? "");
                pCmd.Parameters.AddWithValue("@u", userId);
                await pCmd.ExecuteNonQueryAsync();

                await tx.CommitAsync();
                promoted++;
            }
            catch (Exception ex)
            {
                // Any exception, from a guard or from SQL, rolls back this student. The message
                // uses the student ID because the name may not have been read yet.
                await tx.RollbackAsync();
                errors.Add($"الطالبة {studentId}: {ex.Message}");
                skipped++;
            }
        }

        return new PromotionResult(promoted, skipped, errors);
    }

    /// <summary>Mark a student as graduated from the final grade.</summary>
    public async Task<PromotionResult> ExecuteGraduationAsync(int yearId, IReadOnlyList<int> studentIds, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var promoted = 0;
        var skipped = 0;
        var errors = new List<string>();

        // Students with a final result other than Passed are turned away here, before any
        // transaction opens. Students with no result go ahead.
        var finals = (await _transcripts.GetFinalResultsAsync(yearId, null, null, null, null))
            .ToDictionary(x => x.Item1, x => x.Item3);

        foreach (var studentId in studentIds)
        {
            if (finals.TryGetValue(studentId, out var finalResult) && finalResult.Status != FinalStatus.Passed)
            {
                errors.Add($"الطالبة {studentId}: {finalResult.StatusLabel}");
                skipped++;
                continue;
            }

            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                await StudentArchiveGuard.EnsureNotArchivedAsync(conn, tx, studentId,
                    "لا يمكن تخريج طالبة مؤرشفة.");
                // Closes every enrolment the student has in the year, not only the current one. If
                // no row changes, the student has no enrolment in that year and is skipped without
                // a message.
                await using var cmd = conn.CreateCommand(
                    "UPDATE student_enrollments SET IsCurrent=0, StatusCode='completed', EndedAt=NOW(), EndedBy=@u WHERE StudentID=@sid AND AcademicYearID=@yearId", tx);
                cmd.Parameters.AddWithValue("@sid", studentId);
                cmd.Parameters.AddWithValue("@yearId", yearId);
                cmd.Parameters.AddWithValue("@u", userId);
                if (await cmd.ExecuteNonQueryAsync() == 0)
                {
                    skipped++;
                    await tx.RollbackAsync();
                    continue;
                }

                // The history row takes its year from the student's highest-ID enrolment and its
                // grade from the student's current class, falling back to the current section. It
                // has no target grade. Because the rows come from students, nothing is inserted if
                // that student row is missing.
                await using var pCmd = conn.CreateCommand("""
                    INSERT INTO student_promotions (StudentID,AcademicYearID,FromGradeID,ToGradeID,TransitionCode,Reason,CreatedBy)
                    SELECT @sid,
                      (SELECT e.AcademicYearID FROM student_enrollments e WHERE e.StudentID=st.ID ORDER BY e.ID DESC LIMIT 1),
                      COALESCE((SELECT GradeID FROM classes WHERE ID=st.CurrentClassID), (SELECT GradeID FROM sections WHERE ID=st.CurrentSectionID)),
                      NULL,'completed','تخرج',@u
                    FROM students st WHERE st.ID=@sid
                    """, tx);
                pCmd.Parameters.AddWithValue("@sid", studentId);
                pCmd.Parameters.AddWithValue("@u", userId);
                // Bus assignments are ended through the lifecycle service only when the history
                // row was inserted.
                if (await pCmd.ExecuteNonQueryAsync() > 0)
                    await StudentLifecycleService.EndBusAssignmentsAsync(conn, tx, studentId, userId, "انتهاء السنة الدراسية");

                // Also retire active bus assignments for graduating students.
                await using var busCmd = conn.CreateCommand(
                    "UPDATE transport_assignments SET IsActive=0, EndDate=CURDATE(), UpdatedBy=@u WHERE StudentID=@sid AND IsActive=1", tx);
                // This update runs whether or not the history row was written, so any still-active
                // assignment ends with today's date.
                busCmd.Parameters.AddWithValue("@sid", studentId);
                busCmd.Parameters.AddWithValue("@u", userId);
                await busCmd.ExecuteNonQueryAsync();

                await tx.CommitAsync();
                promoted++;
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                errors.Add($"الطالبة {studentId}: {ex.Message}");
                skipped++;
            }
        }
        // promoted counts graduated students here. Students rejected by the final-result check
        // appear in both skipped and errors.
        return new PromotionResult(promoted, skipped, errors);
    }

    /// <summary>Transfer a student to a different section without re-enrollment.</summary>
    public async Task TransferSectionAsync(int studentId, int newSectionId, string reason, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // A single transaction covers the reads and both writes. Unlike the batch methods, any
        // failure rolls back and is rethrown to the caller.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Uses MySqlConnector's ?name placeholders, with the parameter names given without a
            // prefix. The current enrolment is taken without a year filter.
            await using var q = conn.CreateCommand(
                "SELECT ID, SectionID, AcademicYearID FROM student_enrollments WHERE StudentID=?student AND IsCurrent=1 LIMIT 1", tx);
            q.Parameters.Add(new MySqlParameter { ParameterName = "student", Value = studentId });
            await using var r = await q.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                throw new InvalidOperationException("الطالبة غير مقيدة في سنة حالية");
            var enrollId = DbRows.Int(r, "ID");
            int? fromSection = r.IsDBNull(r.GetOrdinal("SectionID")) ? null : DbRows.Int(r, "SectionID");
            var yearId = DbRows.Int(r, "AcademicYearID");
            await r.CloseAsync();

            // Equal section IDs are rejected. A null current section never equals the new ID, so a
            // student with no section can be placed into one.
            if (fromSection == newSectionId)
                throw new InvalidOperationException("الفصل الجديد مطابق للفصل الحالي");
            // The open-year check applies to the year of the current enrolment.
            await AcademicYearGuard.EnsureOpenAsync(conn, tx, yearId, "لا يمكن نقل طالبة قي سنة مغلقة");

            // ClassID comes from the section's own class, else from an active class in the same
            // year and grade whose Arabic name equals the grade's name. The year name falls back
            // to an empty string for the message below.
            await using var s = conn.CreateCommand("""
                SELECT sec.GradeID,
                       COALESCE(cl.ID, target_cl.ID) AS ClassID,
                       sec.AcademicYearID,
                       COALESCE(y.NameAr, '') AS AcademicYearName
                FROM sections sec
                LEFT JOIN classes cl ON cl.ID=sec.ClassID
                LEFT JOIN grades grade ON grade.ID=sec.GradeID
                LEFT JOIN academic_years y ON y.ID=sec.AcademicYearID
                LEFT JOIN classes target_cl ON target_cl.AcademicYearID=sec.AcademicYearID
                     AND target_cl.GradeID=sec.GradeID
                     AND target_cl.StatusCode='active'
                     AND target_cl.NameAr=grade.NameAr
                WHERE sec.ID=?sj
                LIMIT 1
                """, tx);
            s.Parameters.Add(new MySqlParameter { ParameterName = "sj", Value = newSectionId });
            await using var sr = await s.ExecuteReaderAsync();
            if (!await sr.ReadAsync()) throw new InvalidOperationException("الفصل الجديد غير موجود");
            var newClassId = DbRows.Int(sr, "ClassID");
            var secYearId = DbRows.Int(sr, "AcademicYearID");
            int? secGradeId = sr.IsDBNull(sr.GetOrdinal("GradeID")) ? null : DbRows.Int(sr, "GradeID");
            var secYearName = sr.GetString(sr.GetOrdinal("AcademicYearName"));
            await sr.CloseAsync();

            // The new section must be in the same year as the current enrolment; a section from
            // another year throws with that year's name.
            if (secYearId != yearId)
                throw new InvalidOperationException("الفصل الجديد من سنة دراسية مختلفة (" + secYearName + ")");

            await SectionCapacityGuard.EnsureRoomAsync(conn, tx, newSectionId, studentId, 1);

            // Updates the enrolment row in place, keeping its ID, so its class and grade follow
            // the new section.
            await using var upd = conn.CreateCommand("""
                UPDATE student_enrollments
                SET SectionID=?sj, ClassID=?cid, GradeID=?g,
                    UpdatedAt=CURRENT_TIMESTAMP(), UpdatedBy=?u
                WHERE ID=?eid
                """, tx);
            upd.Parameters.Add(new MySqlParameter { ParameterName = "sj", Value = newSectionId });
            upd.Parameters.Add(new MySqlParameter { ParameterName = "cid", Value = newClassId });
            upd.Parameters.Add(new MySqlParameter { ParameterName = "g", Value = (object?)secGradeId ?? DBNull.Value });
            upd.Parameters.Add(new MySqlParameter { ParameterName = "u", Value = userId });
            upd.Parameters.Add(new MySqlParameter { ParameterName = "eid", Value = enrollId });
            await upd.ExecuteNonQueryAsync();

            // The history row points at the same enrolment ID because no new enrolment is created.
            // This command uses @ names where the commands above use ? names.
            await using var aCmd = conn.CreateCommand("""
                INSERT INTO student_promotions
                  (StudentID, AcademicYearID, SourceEnrollmentID, FromSectionID, ToSectionID, TransitionCode, Reason, CreatedBy)
                SELECT @sid, e.AcademicYearID, e.ID, @fromSj, @toSec, 'transfer', @reason, @u
                FROM student_enrollments e
                WHERE e.ID=@eid
                """, tx);
            aCmd.Parameters.AddWithValue("@sid", studentId);
            aCmd.Parameters.AddWithValue("@eid", enrollId);
            aCmd.Parameters.AddWithValue("@fromSj", fromSection ?? (object)DBNull.Value);
            aCmd.Parameters.AddWithValue("@toSec", newSectionId);
            // A null reason falls back to a fixed default text.
            aCmd.Parameters.AddWithValue("@reason", reason ?? "نقل فصل");
            aCmd.Parameters.AddWithValue("@u", userId);
            await aCmd.ExecuteNonQueryAsync();

            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>Return next grade IDs for promotion targeting.</summary>
    public async Task<IReadOnlyList<GradeOption>> GetNextGradeOptionsAsync(int currentGradeId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Returns the current grade plus every grade with a higher SortOrder, across all stages
        // and years, ordered by SortOrder. The InstitutionScope.StageSql text is appended after
        // the bracketed condition. If currentGradeId does not exist, the subquery gives NULL,
        // neither part of the bracketed condition holds, and no grade matches.
        await using var cmd = conn.CreateCommand(
            "SELECT grade.ID, grade.NameAr, grade.SortOrder, cs.NameAr AS StageName, grade.AcademicYearID, y.NameAr AS AcademicYearName FROM grades grade LEFT JOIN academic_years y ON y.ID=grade.AcademicYearID LEFT JOIN curriculum_stages cs ON cs.ID=grade.CurriculumStageID WHERE (grade.SortOrder > (SELECT cur.SortOrder FROM grades cur WHERE cur.ID=@cur) OR grade.ID=@cur)" + InstitutionScope.StageSql("cs") + " ORDER BY grade.SortOrder");
        cmd.Parameters.AddWithValue("@cur", currentGradeId);
        await using var r = await cmd.ExecuteReaderAsync();
        var all = new List<GradeOption>();
        while (await r.ReadAsync())
            all.Add(new GradeOption(
                DbRows.Int(r, "ID"), DbRows.Text(r, "NameAr"),
                DbRows.Int(r, "SortOrder"), DbRows.Text(r, "StageName")));
        // The year columns are read by the query but not placed in the options; each option
        // carries ID, name, sort order and stage name.
        return all;
    }
}
