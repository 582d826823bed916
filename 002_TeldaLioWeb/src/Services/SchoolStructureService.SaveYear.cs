using System.Collections.Concurrent;
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using Microsoft.AspNetCore.Hosting;
using MySqlConnector;
using daa;

namespace TeldaLio.Web.Services;

public sealed partial class SchoolStructureService
{
#if SCHOOL_STRUCTURE_DUPLICATES // a third DeleteStageAsync; the one built is in SchoolStructureService.Years.cs
    /// <summary>
    /// A stage that records still refer to is only retired, not removed; only a stage with zero
    /// linked records is removed outright.
    /// </summary>
    public async Task<DeleteStageResult> DeleteStageAsync(int id, int userId)
    {
        await using var conn = dbFactory.CreateConnection();
        await conn.OpenAsync();

        // The linked-record count runs on the same open connection before either command, so it
        // decides which one executes.
        if (await CountStageLinkedAsync(conn, id) > 0)
        {
            await using (var cmd = conn.CreateCommand(daa.hnb.CJF(), null))
            {
                cmd.Parameters.AddWithValue(daa.hnb.sg(), id);
                cmd.Parameters.AddWithValue(daa.hnb.fl(), userId);
                await cmd.ExecuteNonQueryAsync();
                return new DeleteStageResult(daa.hnb.BXN(), daa.hnb.CJf());
            }
        }

        await using (var del = conn.CreateCommand(daa.hnb.CJG(), null))
        {
            del.Parameters.AddWithValue(daa.hnb.sg(), id);
            await del.ExecuteNonQueryAsync();
            return new DeleteStageResult(daa.hnb.bAN(), daa.hnb.CJg());
        }
    }
#endif

    public async Task<AcademicYearListItem> SaveAcademicYearAsync(SaveAcademicYearRequest request, int id, int userId)
    {
        ValidateYear(request);

        await using var conn = dbFactory.CreateConnection();
        await conn.OpenAsync();

        await using (var chk = conn.CreateCommand(daa.hnb.Cjh(), null))
        {
            chk.Parameters.AddWithValue(daa.hnb.BxT(), id);
            var yfVal = await chk.ExecuteScalarAsync();
            // A stored closed flag that differs from the request is refused before any write; a
            // missing row or a null flag skips this check.
            if (yfVal != null && yfVal != DBNull.Value && (Convert.ToInt32(yfVal) == 1) != request.IsClosed)
                throw new InvalidOperationException(daa.hnb.CjI());
        }

        await using var tx = await conn.BeginTransactionAsync();
        int affected;
        try
        {
            await using (var cmd = conn.CreateCommand(daa.hnb.Cji(), tx))
            {
                cmd.Parameters.AddWithValue(daa.hnb.sf(), id);
                cmd.Parameters.AddWithValue(daa.hnb.fl(), userId);
                FillYearParameters(cmd, request);
                affected = await cmd.ExecuteNonQueryAsync();

                // Other years are deactivated only when this update changed a row, inside the same
                // transaction, so a failure leaves no half-applied switch of the active year.
                if (affected > 0 && request.IsActive)
                    await DeactivateOtherYearsAsync(conn, tx, id, userId);

                await tx.CommitAsync();
            }
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }

        // Zero affected rows means the year was not updated, and null is returned instead of a
        // reloaded item.
        if (affected == 0)
            return null;
        return await GetAcademicYearByIdAsync(conn, id);
    }
}
