/*
 * Creates, renames and closes academic years, each method opening its own connection and running
 * query text from AcademicYearQueries. Creation and renaming trim the title and refuse it on a
 * duplicate count before writing. Closing is a single update whose affected-row count picks the
 * returned message.
 */
using System.Data.Common;
using ClosedXML.Excel;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed partial class SchoolStructureService
{
    public async Task<(bool ok, string message, int yearId)> CreateYearAsync(string title, int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();

        // A title of only spaces trims to empty and returns SKTF3 with id 0; no closed-year guard
        // applies, since the year does not exist yet.
        var normalized = title.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return (false, AcademicYearDataMessages.SKTF3, 0);

        await using (var check = connection.CreateCommand(AcademicYearQueries.CheckYearExists()))
        {
            check.Parameters.AddWithValue(SchoolDbParameterNames.Title, normalized);
            var o = await check.ExecuteScalarAsync();
            var exists = Convert.ToInt32(o ?? 0);
            if (exists > 0)
                return (false, AcademicYearDataMessages.SKTF4, 0);
        }

        await using var insert = connection.CreateCommand(AcademicYearQueries.InsertNewyear());
        insert.Parameters.AddWithValue(SchoolDbParameterNames.Title, normalized);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.CreatedByUserId, userId);
        var created = await insert.ExecuteScalarAsync();
        var yid = Convert.ToInt32(created);
        return (true, AcademicYearDataMessages.SKTF15, yid);
    }

    public async Task<bool> UpdateYearAsync(int id, string title, int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        // EnsureTeacherSchoolLinksAsync runs with the acting user before the title check, so it
        // runs even when the rename is later refused.
        await EnsureTeacherSchoolLinksAsync(connection, userId);

        await using var chk = connection.CreateCommand(AcademicYearQueries.ChkEditYearOk());
        chk.Parameters.AddWithValue(SchoolDbParameterNames.Title, title.Trim());
        chk.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        var cnt = Convert.ToInt32(await chk.ExecuteScalarAsync() ?? 0);
        // The update is refused only when the count exceeds 1; a count of exactly 1 still lets the
        // edit go ahead.
        if (cnt > 1)
            return false;

        await using var cmd = connection.CreateCommand(AcademicYearQueries.EditYear());
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.Title, title.Trim());
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.UpdatedByUserId, userId);
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    public async Task<(bool ok, string message)> CloseYearAsync(int id, int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        await using var cmd = connection.CreateCommand(AcademicYearQueries.MarkYearClosed());
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.UpdatedByUserId, userId);
        var rows = await cmd.ExecuteNonQueryAsync();
        // Zero affected rows, for example for an unknown id, returns false with SKTF6.
        return rows > 0
            ? (true, AcademicYearDataMessages.SKTF4)
            : (false, AcademicYearDataMessages.SKTF6);
    }
}
