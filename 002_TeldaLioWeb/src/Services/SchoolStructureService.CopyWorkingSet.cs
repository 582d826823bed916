/*
 * Creates a new school year and fills it with a copy of another year's grades, their sections and,
 * when asked, their subject-teacher assignments, all inside one database transaction. The year row
 * is inserted first and its generated id read back. Each source grade is then copied, its sections
 * are copied with an old-to-new section id map, and assignments are re-pointed at the new year,
 * grade and mapped section. Any exception rolls the whole copy back and is rethrown, so no partial
 * year is left behind. Running counts are returned together with a summary message built from
 * message fragments.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class SchoolStructureService
{
    /// <summary>
    /// Returns the new year id, the three copy counts and a readable note; userId is written as the
    /// acting user on every inserted row.
    /// </summary>
    public async Task<CopyYearResult> CopyYearWorkingSetAsync(CreateSchoolYearRequest newYear, int fromYearId, bool copySubjectAssignments, int userId)
    {
        // The connection and transaction are owned by this method and disposed when it returns or
        // throws.
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        
        // Every command below is created with this transaction so that all inserts commit or roll
        // back together.
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            await using var insertYear = connection.CreateCommand(SQL.SchoolStructureService.InsertYear, transaction);
            FillYearParameters(insertYear, newYear);
            insertYear.Parameters.AddWithValue(SQL.SchoolStructureService.YearCreatedByParameter, userId);
            await insertYear.ExecuteNonQueryAsync();

            // The id generated by the year insert is read on the same connection and transaction,
            // and it must be read before any other insert runs.
            await using var scalarCommand = connection.CreateCommand(SQL.Common.SelectLastInsertId, transaction);
            int newYearId = Convert.ToInt32(await scalarCommand.ExecuteScalarAsync());

            // Other years are deactivated only when the new year starts active, and this runs on
            // the same connection and transaction so a later failure undoes it too.
            if (newYear.IsActive)
            {
                await DeactivateOtherYearsAsync(connection, transaction, newYearId, userId);
            }

            await using var gradeCommand = connection.CreateCommand(SQL.SchoolStructureService.SelectSourceGrades, transaction);
            gradeCommand.Parameters.AddWithValue(SQL.SchoolStructureService.SourceYearIdParameter, fromYearId);
            // Grade rows are buffered into a list and the reader is closed before any insert,
            // because one connection cannot run another command while a reader is open on it.
            var gradeRows = new List<(int OldId, int? Level, string Name, string Status, int? Capacity)>();
            await using (var reader = await gradeCommand.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // Level and capacity may be NULL in the source, so they are checked with
                    // IsDBNull before reading and kept as null.
                    gradeRows.Add((
                        DbRows.Int(reader, SQL.SchoolStructureService.GradeIdColumn),
                        reader.IsDBNull(reader.GetOrdinal(SQL.SchoolStructureService.GradeLevelColumn)) ? null : DbRows.Int(reader, SQL.SchoolStructureService.GradeLevelColumn),
                        DbRows.Text(reader, SQL.SchoolStructureService.NameColumn),
                        DbRows.Text(reader, SQL.SchoolStructureService.StatusColumn),
                        reader.IsDBNull(reader.GetOrdinal(SQL.SchoolStructureService.CapacityColumn)) ? null : DbRows.Int(reader, SQL.SchoolStructureService.CapacityColumn)));
                }
            }

            // These counters feed both the returned result and the summary text.
            int gradesCopied = 0;
            int sectionsCopied = 0;
            int subjectAssignmentsCopied = 0;

            foreach (var grade in gradeRows)
            {
                await using var insertGrade = connection.CreateCommand(SQL.SchoolStructureService.InsertGrade, transaction);
                insertGrade.Parameters.AddWithValue(SQL.SchoolStructureService.YearIdParameter, newYearId);
                // A null level or capacity is written back as DBNull, so NULLs in the source stay
                // NULL in the copy.
                insertGrade.Parameters.AddWithValue(SQL.SchoolStructureService.GradeLevelParameter, grade.Level ?? (object)DBNull.Value);
                insertGrade.Parameters.AddWithValue(SQL.SchoolStructureService.NameParameter, grade.Name);
                insertGrade.Parameters.AddWithValue(SQL.SchoolStructureService.StatusParameter, grade.Status);
                insertGrade.Parameters.AddWithValue(SQL.SchoolStructureService.CapacityParameter, grade.Capacity ?? (object)DBNull.Value);
                insertGrade.Parameters.AddWithValue(SQL.SchoolStructureService.UserIdParameter, userId);
                await insertGrade.ExecuteNonQueryAsync();

                // The new grade id is needed as the parent of the copied sections and assignments.
                await using var gradeIdCommand = connection.CreateCommand(SQL.Common.SelectLastInsertId, transaction);
                int newGradeId = Convert.ToInt32(await gradeIdCommand.ExecuteScalarAsync());
                gradesCopied++;

                // Sections are read by the source grade id and buffered for the same reason as the
                // grades.
                await using var sectionCommand = connection.CreateCommand(SQL.SchoolStructureService.SelectSourceSections, transaction);
                sectionCommand.Parameters.AddWithValue(SQL.SchoolStructureService.GradeIdParameter, grade.OldId);
                var sectionRows = new List<(int OldId, string Name, string Status, int? Capacity, int? HomeroomTeacherId)>();
                await using (var reader = await sectionCommand.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        sectionRows.Add((
                            DbRows.Int(reader, SQL.SchoolStructureService.SectionIdColumn),
                            DbRows.Text(reader, SQL.SchoolStructureService.SectionNameColumn),
                            DbRows.Text(reader, SQL.SchoolStructureService.SectionStatusColumn),
                            reader.IsDBNull(reader.GetOrdinal(SQL.SchoolStructureService.CapacityColumn)) ? null : DbRows.Int(reader, SQL.SchoolStructureService.CapacityColumn),
                            reader.IsDBNull(reader.GetOrdinal(SQL.SchoolStructureService.HomeroomTeacherIdColumn)) ? null : DbRows.Int(reader, SQL.SchoolStructureService.HomeroomTeacherIdColumn)));
                    }
                }

                // Maps source section id to new section id, and is rebuilt for each grade, so
                // assignments can only be mapped to sections of their own grade.
                var sectionIdMap = new Dictionary<int, int>();
                foreach (var section in sectionRows)
                {
                    await using var insertSection = connection.CreateCommand(SQL.SchoolStructureService.InsertSection, transaction);
                    insertSection.Parameters.AddWithValue(SQL.SchoolStructureService.GradeIdParameter, newGradeId);
                    insertSection.Parameters.AddWithValue(SQL.SchoolStructureService.NameParameter, section.Name);
                    insertSection.Parameters.AddWithValue(SQL.SchoolStructureService.StatusParameter, section.Status);
                    insertSection.Parameters.AddWithValue(SQL.SchoolStructureService.CapacityParameter, section.Capacity ?? (object)DBNull.Value);
                    insertSection.Parameters.AddWithValue(SQL.SchoolStructureService.HomeroomTeacherIdParameter, section.HomeroomTeacherId ?? (object)DBNull.Value);
                    insertSection.Parameters.AddWithValue(SQL.SchoolStructureService.UserIdParameter, userId);
                    // The section insert returns the new id as a scalar instead of a separate id
                    // query. For example, source section 14 inserted as 57 stores map[14] = 57.
                    sectionIdMap[section.OldId] = Convert.ToInt32(await insertSection.ExecuteScalarAsync());
                    sectionsCopied++;
                }

                // When copying is switched off, the count stays 0 and the summary uses the
                // no-assignments text.
                if (copySubjectAssignments)
                {
                    await using var assignCommand = connection.CreateCommand(SQL.SchoolStructureService.SelectSourceAssignments, transaction);
                    // Assignments are selected by both the source year and the source grade, so
                    // each grade's assignments are copied right after that grade's sections exist.
                    assignCommand.Parameters.AddWithValue(SQL.SchoolStructureService.YearIdParameter, fromYearId);
                    assignCommand.Parameters.AddWithValue(SQL.SchoolStructureService.GradeIdParameter, grade.OldId);
                    var assignments = new List<(int TeacherId, int? SubjectId, int WeeklyPeriods, bool IsPrimary, int? SourceSectionId)>();
                    await using (var assignReader = await assignCommand.ExecuteReaderAsync())
                    {
                        while (await assignReader.ReadAsync())
                        {
                            assignments.Add((
                                DbRows.Int(assignReader, SQL.SchoolStructureService.TeacherIdColumn),
                                assignReader.IsDBNull(assignReader.GetOrdinal(SQL.SchoolStructureService.SubjectIdColumn)) ? null : DbRows.Int(assignReader, SQL.SchoolStructureService.SubjectIdColumn),
                                DbRows.Int(assignReader, SQL.SchoolStructureService.WeeklyPeriodsColumn),
                                DbRows.Int(assignReader, SQL.SchoolStructureService.IsPrimaryColumn) == 1,
                                assignReader.IsDBNull(assignReader.GetOrdinal(SQL.SchoolStructureService.SectionIdColumn)) ? null : DbRows.Int(assignReader, SQL.SchoolStructureService.SectionIdColumn)));
                        }
                    }

                    foreach (var assign in assignments)
                    {
                        // A null source section stays null, and so does a section id that is
                        // missing from this grade's map. With map {14→57}, section 14 becomes 57
                        // while section 99 becomes null.
                        int? newSectionId = assign.SourceSectionId.HasValue && sectionIdMap.TryGetValue(assign.SourceSectionId.Value, out int mappedSectionId)
                            ? mappedSectionId
                            : null;

                        await using var insertAssign = connection.CreateCommand(SQL.SchoolStructureService.InsertAssignment, transaction);
                        insertAssign.Parameters.AddWithValue(SQL.SchoolStructureService.YearIdParameter, newYearId);
                        // The grade level comes from the copied grade, not from the assignment
                        // row.
                        insertAssign.Parameters.AddWithValue(SQL.SchoolStructureService.GradeLevelParameter, grade.Level ?? (object)DBNull.Value);
                        insertAssign.Parameters.AddWithValue(SQL.SchoolStructureService.SectionIdParameter, newSectionId ?? (object)DBNull.Value);
                        insertAssign.Parameters.AddWithValue(SQL.SchoolStructureService.GradeIdParameter, newGradeId);
                        insertAssign.Parameters.AddWithValue(SQL.SchoolStructureService.TeacherIdParameter, assign.TeacherId);
                        insertAssign.Parameters.AddWithValue(SQL.SchoolStructureService.SubjectIdParameter, assign.SubjectId ?? (object)DBNull.Value);
                        insertAssign.Parameters.AddWithValue(SQL.SchoolStructureService.WeeklyPeriodsParameter, assign.WeeklyPeriods);
                        insertAssign.Parameters.AddWithValue(SQL.SchoolStructureService.IsPrimaryParameter, assign.IsPrimary ? 1 : 0);
                        insertAssign.Parameters.AddWithValue(SQL.SchoolStructureService.UserIdParameter, userId);
                        await insertAssign.ExecuteNonQueryAsync();
                        subjectAssignmentsCopied++;
                    }
                }
            }

            // The commit happens only after every grade, section and assignment has been inserted.
            await transaction.CommitAsync();

            // The summary uses the final counts; for example, 3 grades and 7 sections give the
            // start fragment, 3, the middle fragment, 7 and the end fragment.
            string copiedNote = $"{Messages.SchoolStructureService.CopySummaryStart}{gradesCopied}{Messages.SchoolStructureService.CopySummaryMiddle}{sectionsCopied}{Messages.SchoolStructureService.CopySummaryEnd}";

            string subjectsNote = copySubjectAssignments
                ? $"{Messages.SchoolStructureService.CopySummaryAssignmentsStart}{subjectAssignmentsCopied}{Messages.SchoolStructureService.CopySummaryAssignmentsEnd}"
                : Messages.SchoolStructureService.CopySummaryNoAssignments;

            // The note is the grade and section summary followed by either the assignment count
            // text or the no-assignments text.
            return new CopyYearResult(newYearId, gradesCopied, sectionsCopied, subjectAssignmentsCopied, copiedNote + subjectsNote);
        }
        catch
        {
            // The rollback discards the year row, any deactivation and all copied rows, and the
            // bare throw rethrows the original exception to the caller.
            await transaction.RollbackAsync();
            throw;
        }
    }
}
