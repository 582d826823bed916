/*
 * Searches the subject catalog by optional text, stage, grade and active-state filters, and
 * returns one page of rows plus the count of all matching rows. SearchAsync opens one connection
 * and builds a single list of WHERE clauses. Both the count query and the paged select use that
 * list, so the total always matches the filtered set. When a grade is given, it is read first. If
 * IraqiCurriculumCatalog.IsPrimaryEarly1To4 accepts that grade, the sort order changes and 100/50
 * score pairs are shown as 10/5. The grade's name and code also fill in blank unit labels on rows.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Institutions;
using TeldaLio.Web.Services.School;

namespace TeldaLio.Web.Services;

public sealed partial class SubjectService
{
    public async Task<(IReadOnlyList<SubjectListItem> Items, int Total)> SearchAsync(
        string? q,
        int? stageId = null,
        int? gradeId = null,
        bool? isActive = null,
        int page = 1,
        int pageSize = 20)
    {
        // Out-of-range paging is corrected rather than rejected: page 0 or -3 becomes 1, pageSize
        // 200 becomes 100 and pageSize 0 becomes 5.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 5, 100);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // This is awaited on the same open connection before any search query runs, so both
        // queries below see whatever it has done.
        await EnsurePrimaryEarlyGradesNormalizedAsync(conn);

        // The scope clause is always present, so whereSql is never empty even when no optional
        // filter is given.
        var where = new List<string>
        {
            SchoolExportScope.SubjectInStageWhere("s.stage_id")
                + InstitutionScope.Sql(InstitutionScope.Current())
                + " AND s.reassigned_to_subject_id IS NULL"
        };
        // A blank or whitespace-only q adds no text filter, so every scoped row matches. AddParams
        // must bind @Q for each clause that uses it.
        if (!string.IsNullOrWhiteSpace(q))
        {
            where.Add("(s.subject_name_ar LIKE @Q OR s.combined_subject_names_ar LIKE @Q OR s.combined_subject_keys LIKE @Q OR s.subject_code LIKE @Q)");
        }

        if (stageId.HasValue)
        {
            where.Add("s.stage_id = @StageId");
        }

        if (gradeId.HasValue)
        {
            where.Add("s.applies_to_grade_unit_id = @GradeId");
        }

        if (isActive.HasValue)
        {
            where.Add("s.is_active = @IsActive");
        }

        var whereSql = string.Join(" AND ", where);

        var primaryEarlyFilter = false;
        string? selectedGradeName = null;
        string? selectedGradeCode = null;
        // If gradeId matches no row, primaryEarlyFilter stays false and both selected values stay
        // null. The label fallbacks further down then never fire.
        if (gradeId.HasValue)
        {
            await using var gradeCmd = conn.CreateCommand(daa.hnb.Cpz());
            gradeCmd.Parameters.AddWithValue(daa.hnb.bXh(), gradeId.Value);
            await using var gradeReader = await gradeCmd.ExecuteReaderAsync();
            if (await gradeReader.ReadAsync())
            {
                var name = gradeReader.IsDBNull(0) ? null : gradeReader.GetString(0);
                var code = gradeReader.IsDBNull(1) ? null : gradeReader.GetString(1);
                // A null order index is passed to the primary-early check as 0.
                var orderIndex = gradeReader.IsDBNull(2) ? 0 : gradeReader.GetInt32(2);
                var stageCode = gradeReader.IsDBNull(3) ? null : gradeReader.GetString(3);
                var stageName = gradeReader.IsDBNull(4) ? null : gradeReader.GetString(4);
                selectedGradeName = name;
                selectedGradeCode = code;
                primaryEarlyFilter = IraqiCurriculumCatalog.IsPrimaryEarly1To4(stageCode, name, orderIndex, code);
            }
        }

        // Using the same whereSql and the same parameters as the page query keeps Total consistent
        // with the rows being paged.
        await using var cnt = conn.CreateCommand(daa.hnb.CQF() + whereSql);
        AddParams(cnt, q, stageId, gradeId, isActive);
        // A null scalar result is counted as 0 matches.
        var total = Convert.ToInt32(await cnt.ExecuteScalarAsync() ?? 0);

        // The ORDER BY expressions depend on primaryEarlyFilter. A primary-early grade sorts by
        // subject columns only, and any other case also sorts by stage and grade unit.
        await using var cmd = conn.CreateCommand(
            "SELECT s.subject_id, s.stage_id, s.subject_code, s.subject_name_ar,\n" +
            "       s.combined_subject_names_ar, s.combined_subject_keys,\n" +
            "       s.max_score_wf_sum, s.pass_score, s.is_reassigned, s.reassigned_to_stage_id,\n" +
            "       s.reassigned_to_subject_id, s.is_active, s.display_order,\n" +
            "       cgu.grade_unit_name_ar AS grade_unit_name_ar,\n" +
            "       cgu.grade_unit_code_ar AS grade_unit_code_ar,\n" +
            "       cgu.order_index AS grade_order_index,\n" +
            "       s.applies_to_grade_unit_id AS grade_unit_id,\n" +
            "       stg.stage_name_ar,\n" +
            "       (SELECT COUNT(*) FROM academic_stage_grade_units gg WHERE gg.stage_id = s.stage_id) AS groups_count,\n" +
            "       gg.group_name_ar,\n" +
            "       gg.group_code,\n" +
            "       s.created_at\n" +
            "  FROM subject_catalog s\n" +
            "  JOIN academic_stages stg ON stg.stage_id = s.stage_id\n" +
            "  LEFT JOIN academic_stage_grade_units cgu ON cgu.grade_unit_id = s.applies_to_grade_unit_id\n" +
            "  LEFT JOIN academic_grade_groups gg ON gg.grade_group_id = s.grade_group_id\n" +
            " " + whereSql + "\n" +
            " ORDER BY " + (primaryEarlyFilter ? SubjectOrdering.ColOrderSqlPrimary("s") : SubjectOrdering.ColOrderSql("stg", "cgu", "s")) + ",\n" +
            "          " + (primaryEarlyFilter ? SubjectOrdering.DisplaySqlPrimary("s") : SubjectOrdering.DisplaySql("cgu", "s")) + ", subject_name_ar\n" +
            " LIMIT @Limit OFFSET @Offset");
        AddParams(cmd, q, stageId, gradeId, isActive);
        cmd.Parameters.AddWithValue(daa.hnb.Byt(), pageSize);
        // The offset skips earlier pages, for example page 3 with pageSize 20 gives OFFSET 40.
        cmd.Parameters.AddWithValue(daa.hnb.ByU(), (page - 1) * pageSize);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<SubjectListItem>();
        while (await r.ReadAsync())
        {
            var maxScore = DbRows.Decimal(r, daa.hnb.bXj());
            var passScore = DbRows.Decimal(r, daa.hnb.bXK());
            // Only the exact pair 100 and 50 is rescaled, and only for a primary-early grade. Any
            // other pair, such as 100 and 40, is left as stored.
            if (primaryEarlyFilter && maxScore == 100m && passScore == 50m)
            {
                maxScore = 10m;
                passScore = 5m;
            }

            var unitName = DbRows.Text(r, daa.hnb.Sx());
            var unitCode = DbRows.Text(r, daa.hnb.Sy());
            // A blank unit code on a row is built from the selected grade's name plus a fixed
            // suffix. This applies only when a grade was looked up and had a name.
            if (string.IsNullOrWhiteSpace(unitCode) && !string.IsNullOrWhiteSpace(selectedGradeName))
            {
                unitCode = selectedGradeName + daa.hnb.CQg();
            }
            // A blank unit name on a row takes the selected grade's code.
            if (string.IsNullOrWhiteSpace(unitName) && !string.IsNullOrWhiteSpace(selectedGradeCode))
            {
                unitName = selectedGradeCode;
            }
            // One integer column counts as true only when it equals exactly 1, and another counts
            // as true when it is any positive value.
            list.Add(new SubjectListItem(
                DbRows.Int(r, daa.hnb.BiH()),
                DbRows.Text(r, daa.hnb.BiI()),
                DbRows.Text(r, daa.hnb.Bih()),
                r.IsDBNull(r.GetOrdinal(daa.hnb.SX())) ? null : DbRows.Int(r, daa.hnb.SX()),
                unitName,
                r.IsDBNull(r.GetOrdinal(daa.hnb.SY())) ? null : DbRows.Int(r, daa.hnb.SY()),
                unitCode,
                maxScore,
                passScore,
                DbRows.Int(r, daa.hnb.Fr()) == 1,
                r.IsDBNull(r.GetOrdinal(daa.hnb.eA())) ? null : DbRows.Text(r, daa.hnb.eA()),
                DbRows.Int(r, daa.hnb.CpQ()) > 0,
                DbRows.Text(r, daa.hnb.Bii())));
        }

        // Total counts every matching row across all pages, not only the rows in this page.
        return (list, total);
    }
}
