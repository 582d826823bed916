/*
 * Moves students between lifecycle states and class placements, one database transaction per call,
 * and reads back the history rows those moves write. Each public mutating method opens its own
 * connection and transaction, loops over the given student ids, writes one history row per changed
 * student, and commits only when the whole loop finishes; an exception that escapes the loop rolls
 * everything back and is rethrown. Graduation and the other lifecycle actions call the static
 * SyncEnrollmentsToStatusAsync on the caller's connection and transaction, so enrollment and bus
 * updates commit or roll back with the status change. Promotion adds a savepoint per student, so a
 * failure inside one student's writes undoes only that student's work and is reported in the
 * result instead of aborting the batch.
 */
using TeldaLio.Web.Models;
using MySqlConnector;
using System.Data.Common;

namespace TeldaLio.Web.Services;

using TeldaLio.Web.Data;
public sealed partial class StudentLifecycleService
{
    /// <summary>
    /// Factory for the connections each public method opens and disposes itself; no connection is
    /// kept between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Used only by promotion, to load final results for a student's current year.
    /// </summary>
    private readonly TranscriptService _transcripts;
    public StudentLifecycleService(MelroliaConnectionFactory db, TranscriptService transcripts)
    {
        _db = db;
        _transcripts = transcripts;
    }

    // ─────────────────────────────────────────────────────────────────────
    // Lifecycle → enrollment synchronisation.
    //
    // Every lifecycle mutation also reconciles the student's enrollment rows
    // (and ends bus assignments where the student stops attending).
    // Operates on the caller's open connection + transaction.
    // ─────────────────────────────────────────────────────────────────────
    internal static async Task<int> SyncEnrollmentsToStatusAsync(
        DbConnection conn, DbTransaction tx, int studentId, string newStatus, int? userId)
    {
        // Picks the enrollment fragment for the new status: Active gets one, Withdrawn and
        // Graduated share the other, and any other status gets null and falls through to the
        // Alumni branch below.
        string? flag = newStatus switch
        {
            StudentStatus.Active    => SQ.ActiveEnrollmentFlag(),
            StudentStatus.Withdrawn => SQ.InactiveEnrollmentFlag(),
            StudentStatus.Graduated => SQ.InactiveEnrollmentFlag(),
            _                       => null,
        };
        if (flag is not null)
        {
            // The command text is the start and end fragments with the chosen flag between them;
            // the flag comes from the fixed switch above, while status, student and user travel as
            // parameters.
            await using var cmd = conn.CreateCommand(SQ.SyncEnrollmentsSqlStart() + flag + SQ.SyncEnrollmentsSqlEnd(), tx);
            cmd.Parameters.AddWithValue(DbParamNames.NewStatus, newStatus);
            cmd.Parameters.AddWithValue(DbParamNames.StudentID,  studentId);
            // A missing or non-positive user id is written as NULL rather than as a number; for
            // example userId 0 and userId null both bind DBNull.
            cmd.Parameters.AddWithValue(DbParamNames.UserID,     userId is > 0 ? userId.Value : DBNull.Value);
            // n is the number of enrollment rows the statement changed and becomes the return
            // value; bus rows ended below are not added to it.
            int n = await cmd.ExecuteNonQueryAsync();
            // Only the two leaving statuses end bus assignments, and the reason passed along
            // records which of the two caused it; reactivation leaves bus rows alone.
            if (newStatus is StudentStatus.Withdrawn or StudentStatus.Graduated)
            {
                await EndBusAssignmentsAsync(conn, tx, studentId, userId,
                    newStatus == StudentStatus.Withdrawn ? SQ.BusEndReasonWithdrawn() : SQ.BusEndReasonGraduated());
            }
            return n;
        }

        // Statuses other than Active, Withdrawn, Graduated and Alumni change nothing and report 0
        // rows.
        if (newStatus != StudentStatus.Alumni)
            return 0;

        // Alumni closes a single enrollment in two steps: look up the student's current enrollment
        // id, then close that row by id.
        await using var lookupCmd = conn.CreateCommand(SQ.CurrentEnrollmentSql(), tx);
        lookupCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
        var currentEnrollment = await lookupCmd.ExecuteScalarAsync();
        // No row gives null and a NULL column gives DBNull; either means there is nothing to
        // close, so 0 rows are reported.
        if (currentEnrollment == null || currentEnrollment is DBNull)
            return 0;

        await using var updateCmd = conn.CreateCommand(SQ.CloseEnrollmentSql(), tx);
        // Convert.ToInt32 accepts whatever numeric type the scalar comes back as, where a direct
        // unboxing cast would need the exact type.
        updateCmd.Parameters.AddWithValue(DbParamNames.EnrollmentID, Convert.ToInt32(currentEnrollment));
        updateCmd.Parameters.AddWithValue(DbParamNames.UserID, userId is > 0 ? userId.Value : DBNull.Value);
        return await updateCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Ends the student's bus assignments on the caller's connection and transaction, storing the
    /// given reason and the user id (NULL when missing or not positive); returns the affected row
    /// count, which the sync method above does not use.
    /// </summary>
    internal static async Task<int> EndBusAssignmentsAsync(
        DbConnection conn, DbTransaction tx, int studentId, int? userId, string reason)
    {
        await using var cmd = conn.CreateCommand(SQ.EndBusAssignmentsSql(), tx);
        cmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
        cmd.Parameters.AddWithValue(DbParamNames.UserID, userId is > 0 ? userId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue(DbParamNames.EndReason, reason);
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Moves the students' current enrollment to another class/section of the same academic year
    /// and logs each move.
    /// </summary>
    public async Task<bool> TransferStudentsAsync(
        List<int> studentIds, int classId, int sectionId, int userId, string? remarks = null,
        Func<DbConnection, DbTransaction, int, int, Task>? afterMove = null)
    {
        // Every move, history row and afterMove callback below joins this one transaction, so the
        // batch commits as a whole or not at all.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Reads the target class and section names plus the target's academic year id and
            // closed flag, taking only the first row.
            var cmd = conn.CreateCommand(SQ.TransferTargetSql(), tx);
            cmd.Parameters.AddWithValue(DbParamNames.ClassID, classId);
            cmd.Parameters.AddWithValue(DbParamNames.SectionID, sectionId);
            // These defaults stay in place when no row comes back, and targetYearId 0 then marks
            // the target as not found.
            string className = SQ.EmptyString, sectionName = SQ.EmptyString, academicYear = SQ.EmptyString; bool ay_closed = false; int targetYearId = 0;
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                if (await reader.ReadAsync())
                {
                    className = DbRows.Text(reader, SQ.ClassNameColumn());
                    sectionName = DbRows.Text(reader, SQ.SectionNameColumn());
                    academicYear = DbRows.Text(reader, SQ.YearNameColumn());
                    ay_closed = DbRows.Int(reader, SQ.IsClosedColumn()) == 1;
                    targetYearId = DbRows.Int(reader, SQ.AcademicYearIdColumn());
                }
            }
            if (targetYearId == 0) throw new InvalidOperationException(SQ.TransferTargetNotFound());
            // Moves into a closed year are refused for the whole batch before any student is
            // touched.
            if (ay_closed) throw new InvalidOperationException(SQ.AcademicYearPrefix() + academicYear + SQ.TransferYearClosedSuffix());

            int moved = 0;
            foreach (var studentId in studentIds)
            {
                // Per student, reads the current enrollment id, its year and the current class and
                // section names, which feed the from-text of the history row.
                var curCmd = conn.CreateCommand(SQ.StudentCurrentEnrollmentSql(), tx);
                curCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                string currentClassName = SQ.Unassigned(), currentSectionName = SQ.Unassigned();
                int enrollmentId = 0, currentYearId = 0;
                await using (var reader = await curCmd.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        enrollmentId = DbRows.Int(reader, SQ.EnrollmentIdColumn());
                        currentYearId = DbRows.Int(reader, SQ.AcademicYearIdColumn());
                        // The null checks use ordinals 1 and 2, so the query must return class
                        // name and section name in those positions; a NULL there reads as the
                        // unassigned label.
                        currentClassName = reader.IsDBNull(1) ? SQ.Unassigned() : DbRows.Text(reader, SQ.ClassNameColumn());
                        currentSectionName = reader.IsDBNull(2) ? SQ.Unassigned() : DbRows.Text(reader, SQ.SectionNameColumn());
                    }
                }

                // Students with no current enrollment are skipped without error and are not
                // counted as moved.
                if (enrollmentId <= 0) continue;
                // A transfer stays within one academic year; a single student enrolled in another
                // year aborts the whole batch, including students already moved earlier in this
                // loop.
                if (currentYearId != targetYearId)
                    throw new InvalidOperationException(SQ.YearMismatchPrefix() + academicYear + SQ.YearMismatchSuffix());

                // Capacity is checked for one more student before each move, on the same
                // connection and transaction as the writes.
                await SectionCapacityGuard.EnsureRoomAsync(conn, tx, sectionId, studentId, 1);

                // The enrollment row is updated in place by id, so the student keeps the same
                // enrollment record with a new class and section.
                await using (var moveCmd = conn.CreateCommand(SQ.MoveEnrollmentSql(), tx))
                {
                    moveCmd.Parameters.AddWithValue(DbParamNames.ClassID, classId);
                    moveCmd.Parameters.AddWithValue(DbParamNames.SectionID, sectionId);
                    moveCmd.Parameters.AddWithValue(DbParamNames.EnrollmentID, enrollmentId);
                    moveCmd.Parameters.AddWithValue(DbParamNames.UserID, userId);
                    await moveCmd.ExecuteNonQueryAsync();

                    await using (var logCmd = conn.CreateCommand(SQ.TransferHistorySql(), tx))
                    {
                        logCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                        // From and to texts share one shape, class label, class name, separator,
                        // section name; the from side uses the names read before the move and the
                        // to side the target's names.
                        logCmd.Parameters.AddWithValue(DbParamNames.FromStatus, SQ.ClassLabel() + currentClassName + SQ.SectionSeparator() + currentSectionName);
                        logCmd.Parameters.AddWithValue(DbParamNames.ToStatus, SQ.ClassLabel() + className + SQ.SectionSeparator() + sectionName);
                        // Blank or whitespace-only remarks fall back to the default remark;
                        // otherwise the trimmed text is stored.
                        logCmd.Parameters.AddWithValue(DbParamNames.Remarks, string.IsNullOrWhiteSpace(remarks) ? SQ.TransferDefaultRemark() : remarks.Trim());
                        logCmd.Parameters.AddWithValue(DbParamNames.UserID, userId);
                        await logCmd.ExecuteNonQueryAsync();

                        // The callback receives the open connection, the transaction, the student
                        // id and the moved enrollment id; its writes commit or roll back with the
                        // transfer, and an exception from it aborts the whole batch.
                        if (afterMove != null)
                            await afterMove(conn, tx, studentId, enrollmentId);

                        // Counts only students that were actually moved and logged.
                        moved++;
                    }
                }
            }

            // If nobody was moved, for example every id lacked a current enrollment or the list
            // was empty, the call throws and the transaction is rolled back instead of returning
            // true.
            if (moved == 0) throw new InvalidOperationException(SQ.NoStudentsTransferred());

            await tx.CommitAsync();
            return true;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Enrolls the selected students into the next academic year's class/section.
    /// Students that fail a per-student check are reported instead of promoted.
    /// </summary>
    public async Task<BulkPromotionResult> PromoteStudentsAsync(List<int> studentIds, PromoteStudentRequest req, int userId)
    {
        // One connection and one transaction hold the whole batch; per-student failures are
        // contained by savepoints further down.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Confirm the next year is not closed.
            var cmd = conn.CreateCommand(SQ.NextYearSql(), tx);
            cmd.Parameters.AddWithValue(DbParamNames.NextAcademicYearID, req.NextAcademicYearID);
            bool found = false; string yearName = SQ.EmptyString;
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                // found is true only when a row comes back with the closed flag 1; with no row it
                // stays false and the year name stays empty.
                if (await reader.ReadAsync()) { found = DbRows.Int(reader, SQ.IsClosedColumn()) == 1; yearName = DbRows.Text(reader, SQ.YearNameColumn()); }
            }
            if (found) throw new InvalidOperationException(SQ.AcademicYearPrefix() + yearName + SQ.PromoteYearClosedSuffix());

            // Confirm target class/section exists.
            var targetCmd = conn.CreateCommand(SQ.PromoteTargetSql(), tx);
            targetCmd.Parameters.AddWithValue(DbParamNames.ClassID, req.NextClassID);
            targetCmd.Parameters.AddWithValue(DbParamNames.SectionID, req.NextSectionID);
            string className = SQ.EmptyString; int previousClassId = 0;
            await using (var reader = await targetCmd.ExecuteReaderAsync())
            {
                if (!await reader.ReadAsync()) throw new InvalidOperationException(SQ.PromoteTargetNotFound());
                className = DbRows.Text(reader, SQ.ClassNameColumn());
                // previousClassId is the class the target records as its predecessor, 0 when NULL;
                // it is stored on each new enrollment and drives the result check.
                previousClassId = reader.IsDBNull(reader.GetOrdinal(SQ.PreviousClassIdColumn())) ? 0 : DbRows.Int(reader, SQ.PreviousClassIdColumn());
                // The target class must belong to the requested next year, and the section must
                // belong to the target class; a NULL section class counts as a mismatch.
                if (DbRows.Int(reader, SQ.AcademicYearIdColumn()) != req.NextAcademicYearID)
                    throw new InvalidOperationException(SQ.PromoteTargetYearMismatch());
                if (reader.IsDBNull(reader.GetOrdinal(SQ.SectionClassIdColumn())) || DbRows.Int(reader, SQ.SectionClassIdColumn()) != req.NextClassID)
                    throw new InvalidOperationException(SQ.SectionClassMismatch());
            }

            // int.MinValue stays when the target has no previous class or its order row is
            // missing, which turns the result check off for every student in the batch.
            int sourceGradeLevel = int.MinValue, sourceSortOrder = int.MinValue;
            if (previousClassId > 0)
            {
                var srcCmd = conn.CreateCommand(SQ.ClassOrderSql(), tx);
                srcCmd.Parameters.AddWithValue(DbParamNames.PreviousClassID, previousClassId);
                await using var srcReader = await srcCmd.ExecuteReaderAsync();
                if (await srcReader.ReadAsync())
                {
                    // Convert.ToInt32 over the indexer accepts any numeric column type for grade
                    // level and sort order.
                    sourceGradeLevel = Convert.ToInt32(srcReader[SQ.GradeLevelColumn()]);
                    sourceSortOrder = Convert.ToInt32(srcReader[SQ.SortOrderColumn()]);
                }
            }

            // Final results are cached per academic year id, each holding a map from student id to
            // result, so a year loads once per call; forty students in the same current year cause
            // one load, not forty.
            var lifecycleCache = new Dictionary<int, Dictionary<int, IraqiFinalResult>>();
            var mysqlTx = tx;
            // blocked collects one message per student held back by a result or by an error inside
            // the savepoint; skipped counts students already enrolled in the next year.
            var blocked = new List<string>();
            int promoted = 0, skipped = 0;

            foreach (var studentId in studentIds)
            {
                // The archive check and the balance block below sit outside the per-student try,
                // so either failure rolls back the entire batch, including students already
                // promoted.
                await StudentArchiveGuard.EnsureNotArchivedAsync(conn, tx, studentId, SQ.PromoteActionLabel());

                var chkCmd = conn.CreateCommand(SQ.StudentBalanceSql(), tx);
                chkCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                decimal balance = 0m;
                string studentName = SQ.EmptyString;
                await using (var chkRdr = await chkCmd.ExecuteReaderAsync())
                {
                    if (await chkRdr.ReadAsync())
                    {
                        // Column 0 is the balance and column 1 the name; a NULL balance counts as
                        // 0 and a NULL name as empty.
                        balance = chkRdr.IsDBNull(0) ? 0m : chkRdr.GetDecimal(0);
                        studentName = chkRdr.IsDBNull(1) ? SQ.EmptyString : chkRdr.GetString(1);
                    }
                }
                // Under the block policy any positive balance stops the batch; the amount in the
                // message is formatted with the decimal count read for the base currency.
                if (balance > 0m && req.BalanceTransferPolicy == SQ.BalancePolicyBlock())
                {
                    var sn = studentName; var bal = balance;
                    int dp = await BaseCurrency.DecimalsAsync(conn, tx);
                    throw new InvalidOperationException($"{SQ.PromoteBalanceBlockedPrefix()}{sn}{SQ.BalanceAmountSeparator()}{BaseCurrency.Format(bal, dp)}{SQ.PromoteBalanceBlockedSuffix()}");
                }

                // One savepoint per student, named from the student id, so a rollback returns to
                // the state just before this student.
                var savepointName = $"{SQ.SavepointPrefix()}{studentId}";
                // The savepoint is created synchronously on the same transaction that all commands
                // here use.
                mysqlTx.Save(savepointName);

                try
                {
                    var exCmd = conn.CreateCommand(SQ.NextYearEnrollmentCountSql(), tx);
                    exCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                    exCmd.Parameters.AddWithValue(DbParamNames.NextAcademicYearID, req.NextAcademicYearID);
                    var existing = await exCmd.ExecuteScalarAsync();
                    // A student who already has an enrollment in the next year is counted as
                    // skipped and left unchanged; nothing was written yet, so leaving without a
                    // savepoint rollback is enough.
                    if (Convert.ToInt32(existing) > 0)
                    { skipped++; continue; }

                    var placementCmd = conn.CreateCommand(SQ.StudentPlacementSql(), tx);
                    placementCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                    placementCmd.Parameters.AddWithValue(DbParamNames.NextAcademicYearID, req.NextAcademicYearID);
                    // currentYearId stays null when the placement query returns no row, and then
                    // the result check is not applied.
                    int? currentYearId = null;
                    int currentGradeLevel = int.MinValue, currentSortOrder = int.MinValue;
                    await using (var placementReader = await placementCmd.ExecuteReaderAsync())
                    {
                        if (await placementReader.ReadAsync())
                        {
                            currentYearId = DbRows.Int(placementReader, SQ.AcademicYearIdColumn());
                            if (!placementReader.IsDBNull(placementReader.GetOrdinal(SQ.GradeLevelColumn())))
                                currentGradeLevel = Convert.ToInt32(placementReader[SQ.GradeLevelColumn()]);
                            if (!placementReader.IsDBNull(placementReader.GetOrdinal(SQ.SortOrderColumn())))
                                currentSortOrder = Convert.ToInt32(placementReader[SQ.SortOrderColumn()]);
                        }
                    }

                    // A result check is needed only when the target's previous class ranks at or
                    // above the student's current class, comparing grade level first and then sort
                    // order. For example, source grade 5 against current grade 4 is true, and
                    // grade 5 sort 3 against grade 5 sort 2 is true. int.MinValue marks an unknown
                    // order and turns the check off.
                    bool movesUp = sourceGradeLevel != int.MinValue && currentGradeLevel != int.MinValue &&
                        (sourceGradeLevel > currentGradeLevel || sourceGradeLevel == currentGradeLevel && sourceSortOrder >= currentSortOrder);
                    // The result check needs a known current year, and results are read for that
                    // current year, not for the next one.
                    if (movesUp && currentYearId.HasValue)
                    {
                        int resultYearId = currentYearId.Value;
                        if (!lifecycleCache.TryGetValue(resultYearId, out var results))
                        {
                            // Loads the year's final results once and indexes them by each tuple's
                            // first item, keeping the third item as the result.
                            var finalResults = await _transcripts.GetFinalResultsAsync(resultYearId, null, null, null, null);
                            results = finalResults.ToDictionary(x => x.Item1, x => x.Item3);
                            lifecycleCache[resultYearId] = results;
                        }
                        // Any result whose status is not the default holds the student back with
                        // its label in the message; no entry or a default status lets promotion go
                        // on. Nothing has been written yet, so continuing needs no rollback.
                        if (results.TryGetValue(studentId, out var result) && result.Status != default)
                        {
                            blocked.Add(studentName + SQ.ResultBlockedPrefix() + result.StatusLabel + SQ.ResultBlockedSuffix());
                            continue;
                        }
                    }

                    // A full target section throws inside the try, so it rolls back to this
                    // student's savepoint and is reported as blocked.
                    await SectionCapacityGuard.EnsureRoomAsync(conn, tx, req.NextSectionID, studentId, 1);

                    // The current enrollment is closed before the next year's enrollment is
                    // inserted.
                    await using (var closeCmd = conn.CreateCommand(SQ.CloseCurrentEnrollmentSql(), tx))
                    {
                        closeCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                        await closeCmd.ExecuteNonQueryAsync();

                        await using (var insCmd = conn.CreateCommand(SQ.InsertEnrollmentSql(), tx))
                        {
                            insCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                            insCmd.Parameters.AddWithValue(DbParamNames.AcademicYearID, req.NextAcademicYearID);
                            // The target's previous class is recorded as the from-class, or NULL
                            // when the target names none.
                            insCmd.Parameters.AddWithValue(DbParamNames.FromClassID, previousClassId > 0 ? previousClassId : DBNull.Value);
                            insCmd.Parameters.AddWithValue(DbParamNames.ClassID, req.NextClassID);
                            insCmd.Parameters.AddWithValue(DbParamNames.SectionID, req.NextSectionID);
                            insCmd.Parameters.AddWithValue(DbParamNames.UserID, userId);
                            await insCmd.ExecuteNonQueryAsync();

                            await using (var studentCmd = conn.CreateCommand(SQ.PromoteStudentRowSql(), tx))
                            {
                                studentCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                                await studentCmd.ExecuteNonQueryAsync();

                                // The carry statement runs only for a positive balance under the
                                // carry policy; under any other non-blocking policy nothing extra
                                // is written, though the policy name still lands in the history
                                // remarks.
                                if (balance > 0m && req.BalanceTransferPolicy == SQ.BalancePolicyCarry())
                                {
                                    await using var balCmd = conn.CreateCommand(SQ.CarryBalanceSql(), tx);
                                    balCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                                    await balCmd.ExecuteNonQueryAsync();
                                }

                                await using (var hCmd = conn.CreateCommand(SQ.PromoteHistorySql(), tx))
                                {
                                    hCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                                    hCmd.Parameters.AddWithValue(DbParamNames.FromStatus, SQ.PromoteFromStatus());
                                    hCmd.Parameters.AddWithValue(DbParamNames.ToStatus, SQ.PromoteToStatusPrefix() + yearName + SQ.PromoteToStatusSeparator() + className);
                                    hCmd.Parameters.AddWithValue(DbParamNames.Remarks, SQ.BalancePolicyRemarkPrefix() + req.BalanceTransferPolicy);
                                    hCmd.Parameters.AddWithValue(DbParamNames.UserID, userId);
                                    await hCmd.ExecuteNonQueryAsync();
                                    // promoted counts only students whose whole sequence, from
                                    // closing the old enrollment to the history row, finished
                                    // without error.
                                    promoted++;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Undoes only this student's writes since the savepoint; the exception
                    // message, prefixed with the name or with the id when the name is empty, goes
                    // into blocked and the loop moves on.
                    mysqlTx.Rollback(savepointName);
                    blocked.Add((string.IsNullOrEmpty(studentName) ? studentId.ToString() : studentName) + SQ.ColonSeparator() + ex.Message);
                }
            }

            // When every requested student is blocked the batch fails and rolls back; skipped
            // students are not in blocked, so one skipped plus the rest blocked still commits, and
            // an empty list never throws here.
            if (blocked.Count == studentIds.Count && studentIds.Count > 0)
                throw new InvalidOperationException(SQ.AllBlockedPrefix() + string.Join(SQ.ListSeparator(), blocked));

            await tx.CommitAsync();
            // With any blocked students the message gives the promoted and blocked counts and
            // every blocked entry; otherwise it gives the promoted count followed by either the
            // skipped count or the no-skip note, for example 5 promoted and 2 skipped.
            string message = blocked.Count > 0
                ? $"{SQ.PromotedCountPrefix()}{promoted}{SQ.BlockedCountPrefix()}{blocked.Count}{SQ.ColonSeparator()}{string.Join(SQ.ListSeparator(), blocked)}"
                : $"{SQ.PromotedCountPrefix()}{promoted}{SQ.PromotedCountSuffix()}" + (skipped > 0 ? $"{SQ.SkippedCountPrefix()}{skipped}{SQ.SkippedCountSuffix()}" : SQ.NoSkippedNote());
            return new BulkPromotionResult(promoted, skipped, blocked, message);
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Marks selected students as graduated, refusing students with an outstanding balance
    /// when the balance policy requires it. Logs one history row per student.
    /// </summary>
    public async Task<bool> GraduateStudentsAsync(List<int> studentIds, GraduateStudentRequest req, int userId)
    {
        // One transaction covers every graduation in the list; any failure, including a blocked
        // balance, rolls back all of them.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            foreach (var studentId in studentIds)
            {
                // An archived student stops the whole batch, with the graduate action label in the
                // message.
                await StudentArchiveGuard.EnsureNotArchivedAsync(conn, tx, studentId, SQ.GraduateActionLabel());

                // Read balance + name from the student row.
                var balCmd = conn.CreateCommand(SQ.StudentBalanceSql(), tx);
                balCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                decimal arrears = 0m;
                string studentName = SQ.EmptyString;
                await using (var reader = await balCmd.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        // Column 0 is the balance and column 1 the name; a NULL balance reads as 0
                        // and a NULL name as empty.
                        arrears = reader.IsDBNull(0) ? 0m : reader.GetDecimal(0);
                        studentName = reader.IsDBNull(1) ? SQ.EmptyString : reader.GetString(1);
                    }
                }

                // Only the block policy refuses a positive balance; under any other policy the
                // student graduates regardless of arrears.
                if (arrears > 0m && req.BalancePolicy == SQ.BalancePolicyBlock())
                {
                    var sn = studentName; var ar = arrears;
                    int dp = await BaseCurrency.DecimalsAsync(conn, tx);
                    throw new InvalidOperationException($"{SQ.GraduateBalanceBlockedPrefix()}{sn}{SQ.BalanceAmountSeparator()}{BaseCurrency.Format(ar, dp)}{SQ.GraduateBalanceBlockedSuffix()}");
                }

                // Update student status
                await using (var updateStudent = conn.CreateCommand(SQ.GraduateStudentSql(), tx))
                {
                    updateStudent.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                    await updateStudent.ExecuteNonQueryAsync();

                    // Reconcile the enrollment rows (see SyncEnrollmentsToStatusAsync).
                    await SyncEnrollmentsToStatusAsync(conn, tx, studentId, StudentStatus.Graduated, userId);

                    // Log the change
                    await using (var logCmd = conn.CreateCommand(SQ.GraduateHistorySql(), tx))
                    {
                        logCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                        logCmd.Parameters.AddWithValue(DbParamNames.FromStatus, SQ.GraduateFromStatus());
                        logCmd.Parameters.AddWithValue(DbParamNames.ToStatus, SQ.GraduateToStatus());
                        // Null remarks use the default remark; an empty string is stored as given.
                        logCmd.Parameters.AddWithValue(DbParamNames.Remarks, req.Remarks ?? SQ.GraduateDefaultRemark());
                        logCmd.Parameters.AddWithValue(DbParamNames.UserID, userId);
                        await logCmd.ExecuteNonQueryAsync();
                    }
                }
            }

            await tx.CommitAsync();
            return true;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Applies a lifecycle action (reinstate, withdraw, alumni) to selected students.
    /// </summary>
    public async Task<bool> ApplyLifecycleActionAsync(
        List<int> studentIds, LifecycleActionRequest req, int userId,
        Func<DbConnection, DbTransaction, int, Task>? afterAction = null)
    {
        // The status update, enrollment sync, callback and history row for every student share
        // this transaction and commit together.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Unknown action types throw here, before any student is touched.
            string targetStatus = req.ActionType switch
            {
                LifecycleAction.Reinstate => StudentStatus.Active,
                LifecycleAction.Withdraw => StudentStatus.Withdrawn,
                LifecycleAction.Alumni => StudentStatus.Alumni,
                _ => throw new InvalidOperationException(SQ.InvalidLifecycleAction())
            };
            // The label goes into the archive guard message and serves as the remarks when the
            // request has none.
            string actionLabelAr = req.ActionType switch
            {
                LifecycleAction.Reinstate => SQ.ReinstateLabel(),
                LifecycleAction.Withdraw => SQ.WithdrawLabel(),
                LifecycleAction.Alumni => SQ.AlumniLabel(),
                _ => SQ.NotSpecified()
            };

            foreach (var studentId in studentIds)
            {
                await StudentArchiveGuard.EnsureNotArchivedAsync(conn, tx, studentId, SQ.ArchivedGuardPrefix() + actionLabelAr + SQ.ArchivedGuardSuffix());
                await using (var updateStudent = conn.CreateCommand(SQ.UpdateStudentStatusSql(), tx))
                {
                    updateStudent.Parameters.AddWithValue(DbParamNames.NewStatus, targetStatus);
                    updateStudent.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                    await updateStudent.ExecuteNonQueryAsync();

                    // Reconcile the enrollment rows (see SyncEnrollmentsToStatusAsync).
                    await SyncEnrollmentsToStatusAsync(conn, tx, studentId, targetStatus, userId);

                    // The callback runs after the enrollment sync and before the history row,
                    // inside the transaction, so its writes commit or roll back with the action
                    // and an exception from it aborts the batch.
                    if (afterAction != null)
                        await afterAction(conn, tx, studentId);

                    await using (var logCmd = conn.CreateCommand(SQ.LifecycleHistorySql(), tx))
                    {
                        logCmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId);
                        logCmd.Parameters.AddWithValue(DbParamNames.ActionType, req.ActionType);
                        // The previous status is not read, so every history row from this method
                        // carries the not-specified text as its from-status.
                        logCmd.Parameters.AddWithValue(DbParamNames.FromStatus, SQ.NotSpecified());
                        logCmd.Parameters.AddWithValue(DbParamNames.ToStatus, targetStatus);
                        // Null remarks fall back to the action label.
                        logCmd.Parameters.AddWithValue(DbParamNames.Remarks, req.Remarks ?? actionLabelAr);
                        logCmd.Parameters.AddWithValue(DbParamNames.UserID, userId);
                        await logCmd.ExecuteNonQueryAsync();
                    }
                }
            }

            await tx.CommitAsync();
            return true;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Gets the lifecycle change history for a student.
    /// </summary>
    public async Task<IReadOnlyList<StudentLifecycleHistoryItem>> GetHistoryAsync(int? studentId)
    {
        // Read-only query; it runs without a transaction, passing null for it.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        string sql = SQ.LifecycleHistoryQuery();
        await using var cmd = conn.CreateCommand(sql, null);
        // A null student id is bound as DBNull rather than left out, so the parameter is always
        // present for the query.
        cmd.Parameters.AddWithValue(DbParamNames.StudentID, studentId.HasValue ? studentId.Value : DBNull.Value);

        await using var reader = await cmd.ExecuteReaderAsync();
        var history = new List<StudentLifecycleHistoryItem>();
        // Each row maps to one item, in the order the query returns them; no rows yields an empty
        // list.
        while (await reader.ReadAsync())
        {
            history.Add(new StudentLifecycleHistoryItem(
                DbRows.Int(reader, SQ.HistoryIdColumn()),
                DbRows.Int(reader, SQ.StudentIdColumn()),
                DbRows.Text(reader, SQ.StudentNameColumn()),
                DbRows.Text(reader, SQ.ActionTypeColumn()),
                DbRows.Text(reader, SQ.FromStatusColumn()),
                DbRows.Text(reader, SQ.ToStatusColumn()),
                DbRows.Text(reader, SQ.RemarksColumn()),
                DbRows.DateVal(reader, SQ.CreatedAtColumn()),
                DbRows.Text(reader, SQ.CreatedByColumn())
            ));
        }
        return history;
    }
}
