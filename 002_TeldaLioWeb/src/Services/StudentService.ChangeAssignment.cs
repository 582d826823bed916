/*
 * Moves a student to another class and/or section within one database transaction, checking the
 * target before anything is written. It reads the student's current record, takes the class from
 * the section when a section is given, checks the class's flag and school, then updates the record
 * and inserts a log row holding the old and new values. It returns false when no student row is
 * found. It returns true when nothing would change or the change commits. Failed checks throw and
 * roll back.
 */
using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed partial class StudentService
{
    public async Task<bool> TryChangeAssignmentAsync(int studentId, int? classId, int? sectionId, int? userId)
    {
        // At least one target is required. A section alone is enough because its class is looked
        // up below.
        if (!classId.HasValue && !sectionId.HasValue) throw new InvalidOperationException(daa.hnb.Col());
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // All reads and both writes share tx, so the capacity check, the update and the log all
        // see one state.
        await using var tx = await connection.BeginTransactionAsync();
        try
        {
            int recordId;
            int schoolId;
            int? currentLevelId;
            int? currentClassId;
            int? currentSectionId;
            await using (var verify = connection.CreateCommand(daa.hnb.CoM(), tx))
            {
                verify.Parameters.AddWithValue(daa.hnb.Lk(), studentId);
                await using var reader = await verify.ExecuteReaderAsync();
                // When there is no matching student row, the transaction is rolled back and false
                // is returned instead of throwing.
                if (!await reader.ReadAsync())
                {
                    await reader.CloseAsync();
                    await tx.RollbackAsync();
                    return false;
                }
                recordId = reader.Int(daa.hnb.CMl());
                schoolId = reader.Int(daa.hnb.Sv());
                // Nullable columns become null rather than being read as integers.
                currentLevelId = reader.IsDBNull(reader.GetOrdinal(daa.hnb.SY())) ? null : reader.Int(daa.hnb.SY());
                currentClassId = reader.IsDBNull(reader.GetOrdinal(daa.hnb.BaW())) ? null : reader.Int(daa.hnb.BaW());
                currentSectionId = reader.IsDBNull(reader.GetOrdinal(daa.hnb.Baw())) ? null : reader.Int(daa.hnb.Baw());
            }

            // A given section fixes the class. A supplied class that differs from the section's
            // own class is rejected. Otherwise classId is overwritten, so classId.Value below
            // always has a value.
            if (sectionId.HasValue)
            {
                await using var sectionVerify = connection.CreateCommand(daa.hnb.Com(), tx);
                sectionVerify.Parameters.AddWithValue(daa.hnb.we(), sectionId.Value);
                var sectionClass = await sectionVerify.ExecuteScalarAsync();
                if (sectionClass == null || sectionClass == DBNull.Value) throw new InvalidOperationException(daa.hnb.COl());
                var actualClassId = Convert.ToInt32(sectionClass);
                if (classId.HasValue && classId.Value != actualClassId) throw new InvalidOperationException(daa.hnb.CMK());
                classId = actualClassId;
            }

            int? targetLevelId;
            await using (var classVerify = connection.CreateCommand(daa.hnb.CoN(), tx))
            {
                classVerify.Parameters.AddWithValue(daa.hnb.qX(), classId.Value);
                await using var classReader = await classVerify.ExecuteReaderAsync();
                if (!await classReader.ReadAsync()) throw new InvalidOperationException(daa.hnb.CON());
                // A class whose flag column reads 1 is rejected, and its text column goes into the
                // message.
                if (classReader.Int(daa.hnb.hu()) == 1) throw new InvalidOperationException(daa.hnb.CAk() + classReader.Text(daa.hnb.SW()) + daa.hnb.Con());
                // The target class must belong to the same school as the student's current record.
                if (classReader.Int(daa.hnb.Sv()) != schoolId) throw new InvalidOperationException(daa.hnb.CoO() + classReader.Text(daa.hnb.SW()) + daa.hnb.Coo());
                targetLevelId = classReader.IsDBNull(classReader.GetOrdinal(daa.hnb.SY())) ? null : classReader.Int(daa.hnb.SY());
            }

            // Without a new section, the current section is kept only when the class is unchanged.
            // For example, with current class 4 and section 9, a request for class 4 gives section
            // 9, while class 5 gives no section.
            var targetSectionId = sectionId.HasValue ? sectionId : (classId == currentClassId ? currentSectionId : null);
            // When nothing changes, the read-only transaction is rolled back and success is
            // reported with no log row.
            if (classId == currentClassId && targetSectionId == currentSectionId)
            {
                await tx.RollbackAsync();
                return true;
            }
            // Capacity is checked only when the section actually changes, passing the student id
            // and a count of 1.
            if (targetSectionId != currentSectionId) await SectionCapacityGuard.EnsureRoomAsync(connection, tx, targetSectionId, studentId, 1);
            await using (var update = connection.CreateCommand(daa.hnb.CoP(), tx))
            {
                update.Parameters.AddWithValue(daa.hnb.CMJ(), recordId);
                update.Parameters.AddWithValue(daa.hnb.qX(), classId.Value);
                update.Parameters.AddWithValue(daa.hnb.qx(), targetSectionId.HasValue ? targetSectionId.Value : DBNull.Value);
                update.Parameters.AddWithValue(daa.hnb.sH(), targetLevelId.HasValue ? targetLevelId.Value : DBNull.Value);
                // A user id of zero or less is stored as DBNull.
                update.Parameters.AddWithValue(daa.hnb.fl(), userId.HasValue && userId.GetValueOrDefault() > 0 ? userId.Value : DBNull.Value);
                await update.ExecuteNonQueryAsync();
            }
            await using (var log = connection.CreateCommand(daa.hnb.Cop(), tx))
            {
                log.Parameters.AddWithValue(daa.hnb.we(), studentId);
                log.Parameters.AddWithValue(daa.hnb.BbP(), recordId);
                log.Parameters.AddWithValue(daa.hnb.CoQ(), currentLevelId.HasValue ? currentLevelId.Value : DBNull.Value);
                // The new level falls back to the current level when the class has none, so it is
                // null only if both are.
                log.Parameters.AddWithValue(daa.hnb.Coq(), targetLevelId.HasValue ? targetLevelId.Value : currentLevelId.HasValue ? currentLevelId.Value : DBNull.Value);
                log.Parameters.AddWithValue(daa.hnb.CoR(), currentSectionId.HasValue ? currentSectionId.Value : DBNull.Value);
                log.Parameters.AddWithValue(daa.hnb.Cor(), targetSectionId.HasValue ? targetSectionId.Value : DBNull.Value);
                log.Parameters.AddWithValue(daa.hnb.dU(), userId.HasValue && userId.GetValueOrDefault() > 0 ? userId.Value : DBNull.Value);
                await log.ExecuteNonQueryAsync();
            }
            // The commit happens only after both the update and the log insert have succeeded.
            await tx.CommitAsync();
            return true;
        }
        catch
        {
            // Any failure, including a failed check, rolls back and rethrows the original
            // exception.
            await tx.RollbackAsync();
            throw;
        }
    }
}
