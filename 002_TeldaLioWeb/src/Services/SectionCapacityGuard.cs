/*
 * Checks a section's capacity before students are added: it reads the capacity and name, counts
 * occupied seats on the caller's connection and transaction, and throws InvalidOperationException
 * if the addition would overflow.
 */
using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;
using daa;

namespace TeldaLio.Web.Services;

public static class SectionCapacityGuard
{
    public const string SeatStatuses = "('Active','Registered')";

    public static async Task EnsureRoomAsync(DbConnection conn, DbTransaction? tx,
        int? sectionId, int? excludeStudentId = null, int adding = 1)
    {
        // With no valid section or nothing to add, there is nothing to check.
        if (sectionId is null or <= 0 || adding <= 0) return;

        int capacity; string name;
        await using (var cmd = conn.CreateCommand(daa.hnb.CjL() + (tx == null ? daa.hnb.cr() : daa.hnb.bvp()), tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.aGq(), sectionId.Value);
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return;
            if (r.IsDBNull(0)) return;
            capacity = Convert.ToInt32(r.GetValue(0));
            name = r.IsDBNull(1) ? daa.hnb.cr() : r.GetString(1);
        }
        // A zero or negative capacity, like a null one, means no limit is enforced.
        if (capacity <= 0) return;

        await using var cnt = conn.CreateCommand(daa.hnb.Cjl(), tx);
        cnt.Parameters.AddWithValue(daa.hnb.aGq(), sectionId.Value);
        // A null excludeStudentId is sent as DBNull so the parameter always has a value.
        cnt.Parameters.AddWithValue(daa.hnb.CjM(), (object?)excludeStudentId ?? DBNull.Value);
        var occupied = Convert.ToInt32(await cnt.ExecuteScalarAsync() ?? 0);
        // For example, capacity 30 with 29 occupied: adding 2 gives 31 and throws, while adding 1
        // fits.
        if (occupied + adding > capacity)
            throw new InvalidOperationException($"{daa.hnb.BDa()}{name}{daa.hnb.Cjm()}{occupied}{daa.hnb.CjN()}{capacity}{daa.hnb.ji()}" + daa.hnb.Cjn());
    }
}
