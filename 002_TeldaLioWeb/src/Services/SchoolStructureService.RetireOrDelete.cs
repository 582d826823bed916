using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;
using System.Security.Cryptography;
using System.Text.Json;

namespace TeldaLio.Web.Services
{
    public sealed partial class SchoolStructureService
    {
        /// <summary>
        /// Retires the grade and records the user when allocations still link to it; otherwise
        /// removes the row outright. The status string tells the caller which path ran.
        /// </summary>
        public async Task<DeleteGradeResult?> DeleteGradeAsync(int id, int userId)
        {
            await using var cn = dbFactory.CreateConnection();
            await cn.OpenAsync();

            // The count is taken before any write, so a grade with linked allocations never
            // reaches the hard DELETE.
            if (await CountGradeLinkedAsync(cn, id) > 0)
            {
                await using var cmdAlloc = cn.CreateCommand(SchoolGradeStructureSql.SoftDeleteGrade);
                cmdAlloc.Parameters.AddWithValue("@id", id);
                cmdAlloc.Parameters.AddWithValue("@uid", userId);
                await cmdAlloc.ExecuteNonQueryAsync();
                return new DeleteGradeResult("soft_deleted", GradeSectionStructureErrorMessages.GradeHasActiveAllocationsThisYear());
            }

            await using var cmd = cn.CreateCommand("DELETE FROM school_grades WHERE id = @id");
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
            return new DeleteGradeResult("deleted", GradeSectionStructureErrorMessages.GradeDeleted);
        }

        /// <summary>
        /// Same retire-or-delete rule as grades, with a closed-year check on the parent grade
        /// first.
        /// </summary>
        public async Task<DeleteSectionResult?> DeleteSectionAsync(int id, int userId)
        {
            await using var cn = dbFactory.CreateConnection();
            await cn.OpenAsync();

            // The year check runs before either write, so it sees the section as it was before
            // this call.
            await using var cmdInfo = cn.CreateCommand(SchoolSectionStructureSql.SelectGradeIdForSection);
            cmdInfo.Parameters.AddWithValue("@id", id);
            var gIdObj = await cmdInfo.ExecuteScalarAsync();
            // With no matching section, or a null grade id, the year check is skipped and the
            // method goes on to count and delete as usual.
            if (gIdObj != null && gIdObj != DBNull.Value)
                await EnsureYearNotClosedAsync(cn, Convert.ToInt32(gIdObj));

            if (await CountSectionLinkedAsync(cn, id) > 0)
            {
                await using var cmdAlloc = cn.CreateCommand(SchoolSectionStructureSql.SoftDeleteSection);
                // The soft-delete SQL binds the section id as @gsid, not @id.
                cmdAlloc.Parameters.AddWithValue("@gsid", id);
                cmdAlloc.Parameters.AddWithValue("@uid", userId);
                await cmdAlloc.ExecuteNonQueryAsync();
                return new DeleteSectionResult("soft_deleted", GradeSectionStructureErrorMessages.SectionHasActiveAllocationsThisYear());
            }

            await using var cmd = cn.CreateCommand("DELETE FROM school_grade_sections WHERE id = @gsid");
            cmd.Parameters.AddWithValue("@gsid", id);
            await cmd.ExecuteNonQueryAsync();
            return new DeleteSectionResult("deleted", GradeSectionStructureErrorMessages.SectionDeleted);
        }

#if SCHOOL_STRUCTURE_DUPLICATES // a second DeleteStageAsync; the one built is in SchoolStructureService.Years.cs
        /// <summary>
        /// Both branches return true, so the flag does not tell the caller which branch ran. Only
        /// the message differs.
        /// </summary>
        public async Task<DeleteStageResult?> DeleteStageAsync(int id, int userId)
        {
            await using var cn = dbFactory.CreateConnection();
            await cn.OpenAsync();

            if (await CountStageLinkedAsync(cn, id) > 0)
            {
                await using var cmdAlloc = cn.CreateCommand(SchoolStageStructureSql.SoftDeleteStage);
                cmdAlloc.Parameters.AddWithValue("@id", id);
                cmdAlloc.Parameters.AddWithValue("@uid", userId);
                await cmdAlloc.ExecuteNonQueryAsync();
                return new DeleteStageResult(true, GradeSectionStructureErrorMessages.StageHasActiveAllocationsThisYear());
            }

            await using var cmd = cn.CreateCommand(SchoolStageStructureSql.SoftDeleteStage);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
            return new DeleteStageResult(true, GradeSectionStructureErrorMessages.StageSoftDeleted);
        }
#endif
    }
}
