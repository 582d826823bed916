using TeldaLio.Web.Data;
using MySqlConnector;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>
/// Endpoints used by the desktop app's Regression Tests step only.
/// </summary>
public sealed partial class RegressionTestsController : ControllerBase
{
    /// <summary>
    /// Removes the student's rows for the given enrollment inside a
    /// transaction and returns the count reported by the command.
    /// Returns 0 when the enrollment id is not positive, or when the
    /// command fails and the transaction is rolled back.
    /// </summary>
    private async Task<int> ResetStudentEnrollmentAsync(
        int studentId,
        int enrollmentId)
    {
        // Zero or negative ids skip the database entirely.
        if (enrollmentId <= 0)
        {
            return 0;
        }

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            // The command joins the transaction explicitly; without it the delete would run
            // outside the commit and rollback.
            await using var deleteCommand = new MySqlCommand(daa.hnb.cWt(), connection, transaction);
            deleteCommand.Parameters.AddWithValue(daa.hnb.we(), studentId);
            deleteCommand.Parameters.AddWithValue(daa.hnb.BbP(), enrollmentId);
            // The count comes from the scalar the command returns, not from affected rows; a null
            // result would convert to 0.
            var removed = Convert.ToInt32(await deleteCommand.ExecuteScalarAsync());
            await transaction.CommitAsync();
            return removed;
        }
        catch
        {
            // Any failure, including a bad scalar conversion, undoes the whole delete so no
            // partial removal is kept.
            await transaction.RollbackAsync();
            return 0;
        }
    }
}
