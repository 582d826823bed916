/*
 * Deletes and copies academic years. DeleteAcademicYearAsync soft-deletes a year that
 * CountLinkedAsync reports as linked and hard-deletes it otherwise. CopyYearFromAsync first runs
 * its guards and clears staff scopes through the two Unscope commands. It then copies grades,
 * classes and student assignments from the source year into the target year in that order. Each
 * command text is logged through CLogger, and the affected rows are added up for the summary
 * message.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed partial class SchoolStructureService
{
    public async Task<DeleteAcademicYearResult> DeleteAcademicYearAsync(int id, int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        // Any positive linked count takes the soft-delete path and returns SKTF6; no closed-year
        // guard runs on this delete, unlike the class and grade edits.
        if (await CountLinkedAsync(connection, id) > 0)
        {
            await using var cmd = connection.CreateCommand(AcademicYearQueries.SoftDeleteIfEmpty());
            cmd.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
            cmd.Parameters.AddWithValue(SchoolDbParameterNames.UpdatedByUserId, userId);
            var rows = await cmd.ExecuteNonQueryAsync();
            return new DeleteAcademicYearResult(rows > 0, AcademicYearDataMessages.SKTF6);
        }

        await using var delCmd = connection.CreateCommand(AcademicYearQueries.DeleteYearById());
        delCmd.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        // Zero affected rows, as for an unknown id, returns a failed result that still carries
        // SKTF7.
        var rows2 = await delCmd.ExecuteNonQueryAsync();
        return new DeleteAcademicYearResult(rows2 > 0, AcademicYearDataMessages.SKTF7);
    }

    /// <summary>کپی‌ساختار و کلاس‌ها از سال پایه به سال هدف (فقط کلاس‌هایی که هنوز در سال هدف نیستند).</summary>
    public async Task<CopyYearResult> CopyYearFromAsync(int targetYearId, int sourceYearId, int userId)
    {
        // Identical ids return before any connection is opened.
        if (targetYearId == sourceYearId)
            return new CopyYearResult(false, "سال مبدا و مقصد یکسان هستند");

        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();

        // These guards run in this order before any write. Only the target is passed to
        // EnsureYearNotClosedAsync, while the source goes through EnsureYearExistsAndActiveAsync
        // alone.
        await EnsurePermanentSchoolAsync(connection, userId);
        await EnsureTeacherSchoolLinksAsync(connection, userId);

        await EnsureYearExistsAndActiveAsync(connection, targetYearId);
        await EnsureYearExistsAndActiveAsync(connection, sourceYearId);
        await EnsureYearNotClosedAsync(connection, targetYearId);

        // Both Unscope commands take no parameters and run before the copy, whatever the two year
        // ids are.
        await using var unscope = connection.CreateCommand(School_years_Queries.UnscopeStaffFromMissingGrades());
        await unscope.ExecuteNonQueryAsync();
        await using var unscopeClasses = connection.CreateCommand(School_years_Queries.UnscopeStaffClassesFromMissingSchoolClasses());
        await unscopeClasses.ExecuteNonQueryAsync();

        var gradesCopied = 0;
        var classesCopied = 0;
        var studentsCopied = 0;
        var skippedDuplicateStudents = 0;

        var sqlInsertGrades = School_years_Queries.InsertGradesBulkFromSourceYear();
        CLogger.EnqueueCommandText(sqlInsertGrades);
        await using (var cmdGrades = connection.CreateCommand(sqlInsertGrades))
        {
            cmdGrades.Parameters.AddWithValue(SchoolDbParameterNames.TargetYearId, targetYearId);
            cmdGrades.Parameters.AddWithValue(SchoolDbParameterNames.SourceYearId, sourceYearId);
            cmdGrades.Parameters.AddWithValue(SchoolDbParameterNames.CreatedByUserId, userId);
            // Each copy step's affected-row count is kept for the summary; classes are copied
            // after grades, and students after classes.
            gradesCopied = await cmdGrades.ExecuteNonQueryAsync();
        }

        var sqlInsertClasses = School_years_Queries.InsertClassesBulkFromSourceYear();
        CLogger.EnqueueCommandText(sqlInsertClasses);
        await using (var cmdClasses = connection.CreateCommand(sqlInsertClasses))
        {
            cmdClasses.Parameters.AddWithValue(SchoolDbParameterNames.TargetYearId, targetYearId);
            cmdClasses.Parameters.AddWithValue(SchoolDbParameterNames.SourceYearId, sourceYearId);
            cmdClasses.Parameters.AddWithValue(SchoolDbParameterNames.CreatedByUserId, userId);
            classesCopied = await cmdClasses.ExecuteNonQueryAsync();
        }

        var copyStudentsSql = School_years_Queries.CopyStudentsToTargetYear();
        var createStudentsSql = School_years_Queries.InsertStudentsToTargetYear();
        CLogger.EnqueueCommandText(copyStudentsSql);
        CLogger.EnqueueCommandText(createStudentsSql);

        await using (var copyStudentsCommand = connection.CreateCommand(copyStudentsSql))
        {
            copyStudentsCommand.Parameters.AddWithValue(SchoolDbParameterNames.TargetYearId, targetYearId);
            copyStudentsCommand.Parameters.AddWithValue(SchoolDbParameterNames.SourceYearId, sourceYearId);
            copyStudentsCommand.Parameters.AddWithValue(SchoolDbParameterNames.CreatedByUserId, userId);
            // studentsCopied adds up the counts of both student commands: for example, 25 rows
            // from the copy step and 15 from the insert step give 40.
            studentsCopied += await copyStudentsCommand.ExecuteNonQueryAsync();
        }

        await using (var insertStudentsCommand = connection.CreateCommand(createStudentsSql))
        {
            insertStudentsCommand.Parameters.AddWithValue(SchoolDbParameterNames.TargetYearId, targetYearId);
            insertStudentsCommand.Parameters.AddWithValue(SchoolDbParameterNames.SourceYearId, sourceYearId);
            insertStudentsCommand.Parameters.AddWithValue(SchoolDbParameterNames.CreatedByUserId, userId);
            studentsCopied += await insertStudentsCommand.ExecuteNonQueryAsync();
        }

        // The summary message embeds the counts in order, so 3 grades, 10 classes and 40 students
        // appear as those three numbers, followed by skippedDuplicateStudents.
        return new CopyYearResult(
            true,
            $"کپی ساختار سال انجام شد. پایه جدید: {gradesCopied}، کلاس جدید: {classesCopied}، تخصیص دانش‌آموز جدید: {studentsCopied}. تخصیص دانش‌آموزان تکراری: {skippedDuplicateStudents}",
            gradesCopied,
            classesCopied,
            studentsCopied,
            skippedDuplicateStudents);
    }
}
