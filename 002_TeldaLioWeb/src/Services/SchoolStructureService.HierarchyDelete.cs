using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed partial class SchoolStructureService
{
#if SCHOOL_STRUCTURE_DUPLICATES // a second DeleteGradeAsync; the one built is in SchoolStructureService.RetireOrDelete.cs
    /// <summary>
    /// Mirrors the year delete, but for a grade. A grade that still has dependants is only
    /// soft-deleted.
    /// </summary>
    public async Task<DeleteGradeResult> DeleteGradeAsync(int id, int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        if (await CountKidsInGradeAsync(connection, id) > 0)
        {
            await using var cmd = connection.CreateCommand(GradeQueries.SoftDeleteGradeIfEmpty());
            cmd.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
            cmd.Parameters.AddWithValue(SchoolDbParameterNames.UpdatedByUserId, userId);
            var rows = await cmd.ExecuteNonQueryAsync();
            return new DeleteGradeResult(rows > 0, GradeDataMessages.SKTF6);
        }

        await using var delCmd = connection.CreateCommand(GradeQueries.DeleteGradeById());
        delCmd.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        var rows2 = await delCmd.ExecuteNonQueryAsync();
        return new DeleteGradeResult(rows2 > 0, GradeDataMessages.SKTF7);
    }
#endif

    public async Task<DeleteClassResult> DeleteClassAsync(int id, int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        // The closed-year guard applies only when the class's year resolves. A missing class or a
        // null year skips the guard and goes on to the delete logic.
        await using (var gc = connection.CreateCommand(ClassSqlQueries.GetClassYearId()))
        {
            gc.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
            var o = await gc.ExecuteScalarAsync();
            if (o is not null and not DBNull)
                await EnsureYearNotClosedAsync(connection, Convert.ToInt32(o));
        }

        if (await CountClassLinkedAsync(connection, id) > 0)
        {
            await using var cmd = connection.CreateCommand(ClassSqlQueries.SoftDeleteClassIfEmpty());
            cmd.Parameters.AddWithValue(SchoolDbParameterNames.ClassId, id);
            cmd.Parameters.AddWithValue(SchoolDbParameterNames.UpdatedByUserId, userId);
            var rows = await cmd.ExecuteNonQueryAsync();
            return new DeleteClassResult(rows > 0 ? "soft_deleted" : "not_found", ClassDataMessages.ClassDeactivatedWithSections);
        }

        await using var delCmd = connection.CreateCommand(ClassSqlQueries.DeleteClassById());
        delCmd.Parameters.AddWithValue(SchoolDbParameterNames.ClassId, id);
        var rows2 = await delCmd.ExecuteNonQueryAsync();
        return new DeleteClassResult(rows2 > 0 ? "deleted" : "not_found", ClassDataMessages.ClassDeleted);
    }

    /// <summary>
    /// A class subject is always soft-deleted, never hard-deleted. The class lookup only confirms
    /// that the row exists.
    /// </summary>
    public async Task<DeleteClassSubjectResult> DeleteClassSubjectAsync(int id, int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        await using (var yc = connection.CreateCommand(ClassSubjectSqlQueries.GetClassSubjectClassId()))
        {
            yc.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
            // A null scalar becomes 0, so an unknown id returns the failure message without
            // running any update.
            var cid = Convert.ToInt32(await yc.ExecuteScalarAsync() ?? 0);
            if (cid <= 0)
                return new DeleteClassSubjectResult(false, ClassDataMessages.ClassSubjectNotFound);
        }

        await using var cmd = connection.CreateCommand(ClassSubjectSqlQueries.SoftDeleteClassSubject());
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.UpdatedByUserId, userId);
        var rows = await cmd.ExecuteNonQueryAsync();
        return new DeleteClassSubjectResult(rows > 0, ClassDataMessages.ClassSubjectRemoved);
    }
}
