/*
 * Builds the list of subjects for one academic year within the institution scope, with mark
 * maxima, rule data and ministry-standard flags attached to each subject. It first works out a
 * grade and stage context from a section, or else a class, or else a grade id. It then loads the
 * matching rules into a dictionary keyed by subject id. Next it reads the subjects and drops any
 * that are tied to a different grade or stage. All queries run one after another on one opened
 * connection. When a grade is known, subjects that share a canonical key are merged into one entry
 * before the final sort.
 */
using System.Data;
using System.Data.Common;
using MySqlConnector;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Institutions;
using TeldaLio.Web.Services.School;

namespace TeldaLio.Web.Services;

public sealed partial class SubjectService
{
    /// <summary>
    /// A section wins over a class, and a class wins over gradeId. Ids of zero or less are ignored
    /// when the context is worked out, so the next source in that order is used instead.
    /// </summary>
    public async Task<IReadOnlyList<ScopedSubjectItem>> GetScopedSubjectsAsync(
        int? sectionId,
        int? classId,
        int yearId,
        string? subjectName = null,
        string? subjectCode = null,
        int? gradeId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // This starts as the caller's gradeId, so a grade-only call keeps it. If a section or
        // class lookup returns no row, the caller's gradeId also stays in place.
        int? resolvedGradeId = gradeId;
        int? resolvedStageId = null;
        string? stageKind = null;
        string? stageName = null;
        string? gradeName = null;
        // Stays 0 when nothing is resolved or the stored level is null. The catalog helpers below
        // then receive 0.
        int gradeLevel = 0;
        if (sectionId.HasValue && sectionId.Value > 0)
        {
            // The section lookup reads grade, stage, stage name, grade name, level and kind from
            // columns 1 to 6. Column 0 is not read.
            await using var cmd = conn.CreateCommand(daa.hnb.Cpu());
            cmd.Parameters.AddWithValue(daa.hnb.sj(), sectionId.Value);
            await using DbDataReader reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                resolvedGradeId = reader.IsDBNull(1) ? null : reader.GetInt32(1);
                resolvedStageId = reader.IsDBNull(2) ? null : reader.GetInt32(2);
                stageName = reader.IsDBNull(3) ? null : reader.GetString(3);
                gradeName = reader.IsDBNull(4) ? null : reader.GetString(4);
                gradeLevel = reader.IsDBNull(5) ? 0 : reader.GetInt32(5);
                stageKind = reader.IsDBNull(6) ? null : reader.GetString(6);
                if (!reader.IsDBNull(7))
                {
                    reader.GetString(7);
                }
            }
        }
        else if (classId.HasValue && classId.Value > 0)
        {
            // The class lookup returns the same fields shifted one column left, starting at column
            // 0.
            await using (var cmd = conn.CreateCommand(daa.hnb.CpV()))
            {
                cmd.Parameters.AddWithValue(daa.hnb.qX(), classId.Value);
                await using DbDataReader reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    resolvedGradeId = reader.IsDBNull(0) ? null : reader.GetInt32(0);
                    resolvedStageId = reader.IsDBNull(1) ? null : reader.GetInt32(1);
                    stageName = reader.IsDBNull(2) ? null : reader.GetString(2);
                    gradeName = reader.IsDBNull(3) ? null : reader.GetString(3);
                    gradeLevel = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
                    stageKind = reader.IsDBNull(5) ? null : reader.GetString(5);
                    if (!reader.IsDBNull(6))
                    {
                        reader.GetString(6);
                    }
                }
            }
        }
        else if (resolvedGradeId.HasValue && resolvedGradeId.Value > 0)
        {
            // Only reached when no positive section or class id was given, so the grade id alone
            // supplies the stage, names and level.
            await using (var cmd = conn.CreateCommand(daa.hnb.Cpv()))
            {
                cmd.Parameters.AddWithValue(daa.hnb.sH(), resolvedGradeId.Value);
                await using DbDataReader reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    resolvedStageId = reader.IsDBNull(0) ? null : reader.GetInt32(0);
                    stageName = reader.IsDBNull(1) ? null : reader.GetString(1);
                    gradeName = reader.IsDBNull(2) ? null : reader.GetString(2);
                    gradeLevel = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
                    stageKind = reader.IsDBNull(4) ? null : reader.GetString(4);
                    if (!reader.IsDBNull(5))
                    {
                        reader.GetString(5);
                    }
                }
            }
        }

        // Uses whatever context was resolved. If nothing was resolved, every argument is null or
        // 0.
        bool isPrimary = IraqiCurriculumCatalog.IsPrimary1To3(stageKind, gradeName, gradeLevel, stageName);
        (decimal Cw, decimal Fe) stdBounds = IraqiCurriculumCatalog.GetStandardBounds(stageKind, gradeName, gradeLevel, stageName);
        decimal standardMonthlyTestsMax = stdBounds.Cw;
        decimal standardFinalExamMax = stdBounds.Fe;
        Dictionary<int, (int? RuleId, string? SubjectCategory, int IsRequired)> rules = new Dictionary<int, (int?, string?, int)>();
        // This test uses HasValue, not > 0. For example, sectionId 0 passes here but fails the > 0
        // checks below, so the filter list may end up holding only the base filter.
        if (yearId > 0 && (sectionId.HasValue || classId.HasValue || resolvedGradeId.HasValue))
        {
            List<string> filters = new List<string> { daa.hnb.CpW() };
            if (sectionId.HasValue && sectionId.Value > 0)
            {
                filters.Add(daa.hnb.Cpw());
            }
            else if (classId.HasValue && classId.Value > 0)
            {
                filters.Add(daa.hnb.CpX());
            }
            else if (resolvedGradeId.HasValue)
            {
                filters.Add(daa.hnb.Cpx());
            }

            // The filters are joined with the separator from daa.hnb.Ig() and appended to the base
            // rule query.
            await using (var cmd2 = conn.CreateCommand(daa.hnb.CpY() + string.Join(daa.hnb.Ig(), filters)))
            {
                cmd2.Parameters.AddWithValue(daa.hnb.BgN(), yearId);
                // Parameters are bound whenever an id has a value, even for scopes the filters do
                // not use. For example, section 5 and class 7 both get bound, but only the section
                // filter is applied.
                if (sectionId.HasValue)
                {
                    cmd2.Parameters.AddWithValue(daa.hnb.sj(), sectionId.Value);
                }

                if (classId.HasValue)
                {
                    cmd2.Parameters.AddWithValue(daa.hnb.qX(), classId.Value);
                }

                if (resolvedGradeId.HasValue)
                {
                    cmd2.Parameters.AddWithValue(daa.hnb.bXh(), resolvedGradeId.Value);
                }

                await using DbDataReader ruleReader = await cmd2.ExecuteReaderAsync();
                // Assigning through the indexer means a later row for the same subject id replaces
                // an earlier one instead of throwing.
                while (await ruleReader.ReadAsync())
                {
                    int subjectId = ruleReader.GetInt32(0);
                    int? ruleId = (ruleReader.IsDBNull(1) ? null : new int?(ruleReader.GetInt32(1)));
                    string? subjectCategory = (ruleReader.IsDBNull(2) ? null : ruleReader.GetString(2));
                    // Convert.ToInt32 accepts whatever numeric or boolean type the provider
                    // returns for this column.
                    int isRequired = Convert.ToInt32(ruleReader.GetValue(3));
                    rules[subjectId] = (ruleId, subjectCategory, isRequired);
                }
            }
        }

        // Grade and stage matching is not part of this query. It happens in memory in the loop
        // below.
        await using (var cmd3 = conn.CreateCommand(daa.hnb.Cpy() + InstitutionScope.Sql(daa.hnb.qs()) + daa.hnb.CpZ()))
        {
            List<ScopedSubjectItem> list = new List<ScopedSubjectItem>();
            await using DbDataReader subjectReader = await cmd3.ExecuteReaderAsync();
            while (await subjectReader.ReadAsync())
            {
                int id = subjectReader.GetInt32(0);
                string name = subjectReader.GetString(1);
                string code = subjectReader.GetString(2);
                int? stageId = (subjectReader.IsDBNull(3) ? null : new int?(subjectReader.GetInt32(3)));
                int? dbGradeId = (subjectReader.IsDBNull(4) ? null : new int?(subjectReader.GetInt32(4)));
                decimal cw = subjectReader.GetDecimal(5);
                decimal fe = subjectReader.GetDecimal(6);
                string scope = subjectReader.GetString(7);
                string? gradeScope = (subjectReader.IsDBNull(8) ? null : subjectReader.GetString(8));
                // A subject with a grade is kept only if that grade equals the resolved grade.
                // Subjects with no grade, or any subject when no grade was resolved, pass. For
                // example, subject grade 4 against resolved grade 3 is skipped.
                if (dbGradeId.HasValue && resolvedGradeId.HasValue && dbGradeId.Value != resolvedGradeId.Value)
                {
                    continue;
                }

                // The same rule applies to the stage. A null on either side lets the subject
                // through.
                if (stageId.HasValue && resolvedStageId.HasValue && stageId.Value != resolvedStageId.Value)
                {
                    continue;
                }

                // The catalog matches against name and code joined by a separator. An advisory is
                // only looked up for subjects that are not ministry standard.
                bool isMin = IraqiCurriculumCatalog.IsMinistryStandardSubject(name + daa.hnb.Db() + code, stageKind, gradeName, gradeLevel, stageName);
                string? advisory = (isMin ? null : IraqiCurriculumCatalog.GetSubjectMinistryAdvisory(name + daa.hnb.Db() + code, stageKind, gradeName, gradeLevel, stageName));
                // In a primary 1–3 context, only the exact stored pair 100/50 is replaced by the
                // standard bounds. Any other pair, such as 100/40, is kept unchanged.
                if (isPrimary && cw == 100m && fe == 50m)
                {
                    cw = standardMonthlyTestsMax;
                    fe = standardFinalExamMax;
                }

                // Without a rule, RuleId and category are null and IsRequired is 0. The hasRule
                // flag itself is also passed to the item.
                bool hasRule = rules.TryGetValue(id, out var rule);
                list.Add(new ScopedSubjectItem(id, name, code, cw, fe, hasRule ? rule.RuleId : null, hasRule ? rule.SubjectCategory : null, hasRule ? rule.IsRequired : 0, hasRule, scope, isPrimary, gradeScope, isMin, advisory));
            }

            if (resolvedGradeId.HasValue)
            {
                // Merging is case-insensitive on CanonicalSubjectKey. Within each group the winner
                // is the assigned item first, then one whose code contains either marker string,
                // then the lowest SubjectID. For example, if two unassigned items share a key and
                // only one code contains a marker, that item is kept.
                IEnumerable<ScopedSubjectItem> query = list
                    .GroupBy(x => CanonicalSubjectKey(x.SubjectCode, x.SubjectName), StringComparer.OrdinalIgnoreCase)
                    .Select(grp => grp.OrderByDescending((ScopedSubjectItem x) => x.IsAssignedToClass)
                        .ThenByDescending((ScopedSubjectItem x) => x.SubjectCode.Contains(daa.hnb.CPr(), StringComparison.OrdinalIgnoreCase) || x.SubjectCode.Contains(daa.hnb.CPS(), StringComparison.OrdinalIgnoreCase))
                        .ThenBy((ScopedSubjectItem x) => x.SubjectID)
                        .First());
                list = query.ToList();
            }

            // Assigned subjects come first, then ministry-standard ones. Ties are ordered by name
            // using the default string comparer.
            return list
                .OrderByDescending((ScopedSubjectItem x) => x.IsAssignedToClass)
                .ThenByDescending((ScopedSubjectItem x) => x.IsMinistryStandard)
                .ThenBy((ScopedSubjectItem x) => x.SubjectName)
                .ToList();
        }
    }
}
