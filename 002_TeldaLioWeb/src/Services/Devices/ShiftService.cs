/*
 * Reads and writes shift definitions in hr_shifts, each method taking its own connection from the
 * injected factory and disposing it on return. ListAsync maps raw rows into ShiftRow records
 * through the two private converters, while CreateAsync and UpdateAsync bind a SaveShiftRequest as
 * MySqlParameters. CreateAsync, UpdateAsync and SetDefaultAsync keep one default shift by clearing
 * the flag on other rows before writing their own.
 */
using System.Data;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Devices;
using MySqlConnector;

namespace TeldaLio.Web.Services.Devices
{
    /// <summary>
    /// Times hold the text the query casts them to, WorkDays is the stored comma-separated string,
    /// and AssignedNow is the employee count computed in ListAsync.
    /// </summary>
    public sealed record ShiftRow(
        int ShiftID, string ShiftName, string StartTime, string EndTime, string WorkDays,
        bool IsFlexible, int? GraceMinutes, int? EarlyGraceMinutes, bool IsDefault,
        bool IsActive, string? Notes, int AssignedNow);

    /// <summary>
    /// WorkDays is joined with commas on save, so [1,2,3] is stored as "1,2,3"; null grace minutes
    /// and notes are written as SQL NULL.
    /// </summary>
    public sealed record SaveShiftRequest(
        string ShiftName, string StartTime, string EndTime, int[] WorkDays,
        bool IsFlexible, int? GraceMinutes, int? EarlyGraceMinutes, bool IsDefault,
        bool IsActive = true, string? Notes = null);
}

namespace TeldaLio.Web.Services
{
    public sealed class ShiftService
    {
        private readonly IDbConnectionFactory _db;
        public ShiftService(IDbConnectionFactory db) { _db = db; }

        public async Task<List<ShiftRow>> ListAsync()
        {
            using var cn = _db.Create();
            // AssignedNow counts hr_employee_shift rows for the shift plus employees whose own
            // ShiftID points at it, but only those with no hr_employee_shift row at all, so an
            // employee with ShiftID 3 and a row for shift 5 counts for shift 5 only. Times are
            // cast to CHAR so they arrive as strings.
            var shifts = await cn.QueryAsync(@"
SELECT s.ShiftID, s.ShiftName,
       CAST(s.StartTime AS CHAR) AS StartTime, CAST(s.EndTime AS CHAR) AS EndTime,
       s.WorkDays, s.IsFlexible, s.GraceMinutes, s.EarlyGraceMinutes,
       s.IsDefaultShift, s.IsActive, s.Notes,
       (SELECT COUNT(*) FROM hr_employee_shift sa
         WHERE sa.ShiftID = s.ShiftID)
         + (SELECT COUNT(*) FROM hr_employees e
             WHERE e.ShiftID = s.ShiftID
               AND NOT EXISTS (SELECT 1 FROM hr_employee_shift sa2
                                WHERE sa2.EmployeeID = e.EmployeeID)) AS AssignedNow
FROM hr_shifts s
ORDER BY s.IsActive DESC, s.IsDefaultShift DESC, s.ShiftName;");
            // Flags and grace minutes go through ToBool and ToIntOrNull because they may arrive as
            // bool, int, sbyte, uint or NULL.
            return shifts.Select(r => new ShiftRow(
                (int)r.ShiftID, (string)r.ShiftName, (string)r.StartTime, (string)r.EndTime,
                (string)r.WorkDays, ShiftService.ToBool(r.IsFlexible),
                ShiftService.ToIntOrNull(r.GraceMinutes), ShiftService.ToIntOrNull(r.EarlyGraceMinutes),
                ShiftService.ToBool(r.IsDefaultShift), ShiftService.ToBool(r.IsActive), (string?)r.Notes,
                (int)r.AssignedNow)).ToList();
        }

        public async Task<long> CreateAsync(SaveShiftRequest r)
        {
            using var cn = _db.Create();
            // Single default invariant: clear others first.
            if (r.IsDefault)
                await cn.ExecuteAsync(
                    "UPDATE hr_shifts SET IsDefaultShift=0, UpdatedAt=NOW() WHERE IsDefaultShift=1;");

            // The clear must run before the insert, since its WHERE IsDefaultShift=1 would
            // otherwise also reset the row just inserted.
            using var cmd = cn.Connection!.CreateCommand();
            cmd.CommandText = @"
INSERT INTO hr_shifts (ShiftName, StartTime, EndTime, WorkDays, IsFlexible,
                       GraceMinutes, EarlyGraceMinutes, IsDefaultShift, IsActive, Notes, CreatedAt, UpdatedAt)
VALUES (@n, @s, @e, @w, @f, @g, @eg, @d, @a, @notes, NOW(), NOW());";
            cmd.Parameters.Add(new MySqlParameter("@n", r.ShiftName));
            cmd.Parameters.Add(new MySqlParameter("@s", r.StartTime));
            cmd.Parameters.Add(new MySqlParameter("@e", r.EndTime));
            cmd.Parameters.Add(new MySqlParameter("@w", string.Join(",", r.WorkDays)));
            cmd.Parameters.Add(new MySqlParameter("@f", r.IsFlexible));
            // Boxing the nullable with as object lets ?? substitute DBNull.Value, which the driver
            // sends as NULL.
            cmd.Parameters.Add(new MySqlParameter("@g", r.GraceMinutes as object ?? DBNull.Value));
            cmd.Parameters.Add(new MySqlParameter("@eg", r.EarlyGraceMinutes as object ?? DBNull.Value));
            cmd.Parameters.Add(new MySqlParameter("@d", r.IsDefault));
            cmd.Parameters.Add(new MySqlParameter("@a", r.IsActive));
            cmd.Parameters.Add(new MySqlParameter("@notes", r.Notes as object ?? DBNull.Value));
            await cmd.ExecuteNonQueryAsync();
            // LastInsertedId is the generated key of the row this command inserted.
            return cmd.LastInsertedId;
        }

        public async Task UpdateAsync(int id, SaveShiftRequest r)
        {
            using var cn = _db.Create();
            // This shift is excluded here and its own flag comes from r.IsDefault in the UPDATE
            // below, so saving the current default with IsDefault false leaves no default.
            if (r.IsDefault)
                await cn.ExecuteAsync(
                    "UPDATE hr_shifts SET IsDefaultShift=0, UpdatedAt=NOW() WHERE IsDefaultShift=1 AND ShiftID<>@id;",
                    ("@id", id));

            using var cmd = cn.Connection!.CreateCommand();
            cmd.CommandText = @"
UPDATE hr_shifts SET
    ShiftName=@n, StartTime=@s, EndTime=@e, WorkDays=@w, IsFlexible=@f,
    GraceMinutes=@g, EarlyGraceMinutes=@eg, IsDefaultShift=@d, IsActive=@a, Notes=@notes,
    UpdatedAt=NOW()
WHERE ShiftID=@id;";
            cmd.Parameters.Add(new MySqlParameter("@id", id));
            cmd.Parameters.Add(new MySqlParameter("@n", r.ShiftName));
            cmd.Parameters.Add(new MySqlParameter("@s", r.StartTime));
            cmd.Parameters.Add(new MySqlParameter("@e", r.EndTime));
            cmd.Parameters.Add(new MySqlParameter("@w", string.Join(",", r.WorkDays)));
            cmd.Parameters.Add(new MySqlParameter("@f", r.IsFlexible));
            cmd.Parameters.Add(new MySqlParameter("@g", r.GraceMinutes as object ?? DBNull.Value));
            cmd.Parameters.Add(new MySqlParameter("@eg", r.EarlyGraceMinutes as object ?? DBNull.Value));
            cmd.Parameters.Add(new MySqlParameter("@d", r.IsDefault));
            cmd.Parameters.Add(new MySqlParameter("@a", r.IsActive));
            cmd.Parameters.Add(new MySqlParameter("@notes", r.Notes as object ?? DBNull.Value));
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAsync(int id)
        {
            using var cn = _db.Create();
            await cn.ExecuteAsync("DELETE FROM hr_shifts WHERE ShiftID=@id;", ("@id", id));
        }

        public async Task ToggleActiveAsync(int id, bool isActive)
        {
            using var cn = _db.Create();
            await cn.ExecuteAsync("UPDATE hr_shifts SET IsActive=@a, UpdatedAt=NOW() WHERE ShiftID=@id;",
                ("@a", isActive), ("@id", id));
        }

        /// <summary>
        /// If id matches no row, no shift is default afterwards.
        /// </summary>
        public async Task SetDefaultAsync(int id)
        {
            using var cn = _db.Create();
            await cn.ExecuteAsync("UPDATE hr_shifts SET IsDefaultShift=0, UpdatedAt=NOW() WHERE IsDefaultShift=1;");
            await cn.ExecuteAsync(
                "UPDATE hr_shifts SET IsDefaultShift=1, UpdatedAt=NOW() WHERE ShiftID=@id;", ("@id", id));
        }

        /// <summary>
        /// Non-zero int or sbyte means true; null, DBNull and any other type give false.
        /// </summary>
        private static bool ToBool(object? v) => v switch
        {
            bool b => b, int i => i != 0, sbyte b => b != 0, _ => false,
        };
        /// <summary>
        /// int and uint pass through; null, DBNull and any other type, such as long, give null.
        /// </summary>
        private static int? ToIntOrNull(object? v) => v switch
        {
            null => null, DBNull => null, int i => i, uint u => (int)u, _ => null,
        };
    }
}
