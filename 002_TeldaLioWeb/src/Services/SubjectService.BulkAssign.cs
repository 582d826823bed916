using TeldaLio.Web.Data;
using TeldaLio.Web.Services.School;

namespace TeldaLio.Web.Services;

public sealed partial class SubjectService
{
    // ---------------------------------------------------------------
    // Bulk assignment — apply the same subject set to N sections at once.
    // ---------------------------------------------------------------
    public async Task<(int SectionsAffected, int PairsWritten, int WeeklyHoursAssigned)>
        AssignBulkAsync(BulkAssignRequest req, int userId)
    {
        if (req.SectionIDs == null || req.SectionIDs.Length == 0)
            throw new InvalidOperationException("SectionIDs is required.");
        if (req.Lines == null || req.Lines.Count == 0)
            throw new InvalidOperationException("Lines is required.");
        foreach (var l in req.Lines)
        {
            if (l.SubjectID <= 0) throw new InvalidOperationException("Each line needs a SubjectID.");
            // Plain assignment requires at least one hour per week, while bulk definition below
            // allows 0.
            if (l.WeeklyHours < 1 || l.WeeklyHours > 40)
                throw new InvalidOperationException("WeeklyHours must be 1..40.");
        }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            int removed = 0;

            // Optional "replace section plan": wipe existing assignments for
            // each target section first.
            if (req.ReplaceSectionPlan)
            {
                // Deletes run for every section before any section is checked, so a bad section ID
                // found later still rolls back these deletes through the catch block.
                foreach (var sid in req.SectionIDs)
                {
                    const string delSimple =
                        "DELETE FROM section_subjects "
                        + "WHERE AcademicYearID=@ay AND SectionID=@sec";
                    await using var dc = conn.CreateCommand(delSimple, tx);
                    dc.Parameters.AddWithValue("@ay", req.AcademicYearID);
                    dc.Parameters.AddWithValue("@sec", sid);
                    // Counts rows removed across all sections; with ReplaceSectionPlan on and
                    // sections 7 and 9 holding 4 and 3 rows, removed is 7.
                    removed += await dc.ExecuteNonQueryAsync();
                }
            }

            int pairs = 0;
            foreach (var sid in req.SectionIDs)
            {
                // Resolve class and grade for this section so the assignment
                // rows carry both.
                int? classId = null, gradeId = null, sectionClassId = null;
                await using (var q = conn.CreateCommand(
                    "SELECT CourseClassID AS ClassID, ParentCourseID AS GradeID, ClassID AS SectionClassID FROM academic_classes WHERE CourseID=@c LIMIT 1", tx))
                {
                    q.Parameters.AddWithValue("@c", sid);
                    await using var r = await q.ExecuteReaderAsync();
                    if (await r.ReadAsync())
                    {
                        classId = r.IsDBNull(0) ? null : Convert.ToInt32(r.GetValue(0));
                        gradeId = r.IsDBNull(1) ? null : Convert.ToInt32(r.GetValue(1));
                        sectionClassId = r.IsDBNull(2) ? null : Convert.ToInt32(r.GetValue(2));
                    }
                }
                // A section must exist and its ClassID must equal the requested academic year; a
                // missing row, a NULL ClassID or a mismatch aborts the whole batch and rolls back
                // every section already written, including any deletes.
                if (!sectionClassId.HasValue || sectionClassId != req.AcademicYearID)
                    throw new InvalidOperationException(
                        $"Section {sid} not found / wrong academic year.");

                // Lines are not deduplicated, so two lines with the same SubjectID hit the same
                // key; the later one's staff, hours and required flag win through the upsert, yet
                // pairs still counts both.
                foreach (var line in req.Lines)
                {
                    const string sql =
                        "INSERT INTO section_subjects "
                        + "  (AcademicYearID, GradeID, ClassID, SectionID, SubjectID, StaffID, WeeklyHours, IsRequired, CreatedBy) "
                        + "VALUES "
                        + "  (@ay, @gr, @cl, @sec, @subj, @staff, @wh, @req, @u) "
                        + "ON DUPLICATE KEY UPDATE "
                        + "  StaffID = VALUES(StaffID), "
                        + "  WeeklyHours = VALUES(WeeklyHours), "
                        + "  IsRequired = VALUES(IsRequired), "
                        + "  UpdatedBy = @u";
                    await using var cmd = conn.CreateCommand(sql, tx);
                    cmd.Parameters.AddWithValue("@ay", req.AcademicYearID);
                    // Grade and class may be NULL when the section row has no parent or course
                    // value; only the year check above is enforced.
                    cmd.Parameters.AddWithValue("@gr", gradeId ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@cl", classId ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@sec", sid);
                    cmd.Parameters.AddWithValue("@subj", line.SubjectID);
                    cmd.Parameters.AddWithValue("@staff", line.StaffID ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@wh", line.WeeklyHours);
                    // The flag is written as 1 or 0 so the column receives an integer.
                    cmd.Parameters.AddWithValue("@req", line.IsRequired ? 1 : 0);
                    // A userId of 0 is stored as NULL rather than as a user reference.
                    cmd.Parameters.AddWithValue("@u", userId == 0 ? DBNull.Value : userId);
                    await cmd.ExecuteNonQueryAsync();
                    // Counts attempted writes, not rows changed; MySQL reports 1 for an insert and
                    // 2 for an update, so the affected-row value is ignored here.
                    pairs++;
                }
            }

            await tx.CommitAsync();
            // The third value is the count of rows deleted by the replace step, not a sum of
            // weekly hours, so it is 0 whenever ReplaceSectionPlan is false.
            return (req.SectionIDs.Length, pairs, removed);
        }
        catch
        {
            // Rollback runs for validation failures inside the loop as well as database errors,
            // and the original exception is rethrown unchanged.
            await tx.RollbackAsync();
            throw;
        }
    }

#if SUBJECT_BULK_DEFINE_BY_SECTION // written for another BulkDefineSubjectsRequest/Result shape (SectionIDs, Lines, HoursBankID, ...) than the one in BulkSubjectManagementService.cs that SubjectsController sends; the bulk-define job runs through BulkDefineAndApplySubjectsAsync
    // ---------------------------------------------------------------
    // Bulk subject-definition push
    // ------------------------------------------------------------
    // For every section in the request and every line:
    //   1) INSERT IGNORE into the `subject_department` link table
    //      (DeptID, SubjectID, GradeLevel).
    //   2) UPSERT into `subject_plan_registry` per (CourseID, SubjectID)
    //      with the per-line weekly hours + HoursBankID.
    //   3) UPSERT into `subject_overrides`, with the topic count taken from
    //      the `subject_topics` rows for the (CourseID, SubjectID) pair when
    //      the line gives none.
    // The whole bulk runs in a single DB transaction.
    // ---------------------------------------------------------------
    public async Task<BulkDefineSubjectsResult> BulkDefineSubjectsAsync(
        BulkDefineSubjectsRequest req,
        int userId)
    {
        if (req.SectionIDs == null || req.SectionIDs.Length == 0)
            throw new InvalidOperationException("SectionIDs is required.");
        if (req.Lines == null || req.Lines.Count == 0)
            throw new InvalidOperationException("Lines is required.");
        foreach (var l in req.Lines)
        {
            if (l.SubjectID <= 0)
                throw new InvalidOperationException("Each line needs a SubjectID.");
            // Zero hours is accepted here, so a subject can be defined for a section without
            // weekly time.
            if (l.WeeklyHours < 0 || l.WeeklyHours > 40)
                throw new InvalidOperationException("WeeklyHours must be 0..40.");
        }
        // When the hour bank path is fully in play, any explicit share is refused because the
        // resolved share from the bank takes over below; an explicit share without a department or
        // without ApplySubjectDefinitions still passes.
        if (req.ApplySubjectDefinitions && req.HoursBankID.HasValue &&
            req.DepartmentID.HasValue &&
            (req.DepartmentPercentageShare.HasValue || req.AcademicYearPercentageShare.HasValue))
        {
            throw new InvalidOperationException(
                "DepartmentPercentageShare must be omitted when HoursBankID is set " +
                "(the hour bank row already pins the share).");
        }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            int pairs = 0;
            int hours = 0;
            int subjectDefinitionsUpdated = 0;
            int registriesUpserted = 0;
            int overridesUpserted = 0;
            int subjectDepartmentLinkRows = 0;
            var warnings = new List<string>();

            foreach (var sid in req.SectionIDs)
            {
                // Resolve class_id for this section so we can populate both
                // academic_class and section overrides correctly.
                int? classId = null;
                int? gradeId = null;
                int? sectionClassId = null;
                await using (var q = conn.CreateCommand(
                    "SELECT CourseClassID AS ClassID, ParentCourseID AS GradeID, ClassID AS SectionClassID FROM academic_classes WHERE CourseID=@c LIMIT 1", tx))
                {
                    q.Parameters.AddWithValue("@c", sid);
                    await using var r = await q.ExecuteReaderAsync();
                    if (await r.ReadAsync())
                    {
                        classId = r.IsDBNull(0) ? null : Convert.ToInt32(r.GetValue(0));
                        gradeId = r.IsDBNull(1) ? null : Convert.ToInt32(r.GetValue(1));
                        sectionClassId = r.IsDBNull(2) ? null : Convert.ToInt32(r.GetValue(2));
                    }
                }
                // Same rule as bulk assignment: an unknown section or one from another academic
                // year fails the whole transaction, discarding link, registry and override rows
                // already written for earlier sections.
                if (!sectionClassId.HasValue || sectionClassId != req.AcademicYearID)
                    throw new InvalidOperationException(
                        $"Section {sid} not found / wrong academic year.");

                foreach (var line in req.Lines)
                {
                    int subjectDepartments = 0;

                    // 1) `subject_department` link — INSERT IGNORE so
                    // the (DeptID, SubjectID, GradeLevel) row stays unique.
                    if (req.ApplySubjectDefinitions
                            && req.DepartmentID.HasValue
                            && req.ResolvedGradeLevel != null)
                    {
                        const string linkSql =
                            "INSERT IGNORE INTO subject_department (DeptID, SubjectID, GradeLevel) " +
                            "VALUES (@d, @s, @g)";
                        await using var linkCmd = conn.CreateCommand(linkSql, tx);
                        linkCmd.Parameters.AddWithValue("@d", req.DepartmentID.Value);
                        linkCmd.Parameters.AddWithValue("@s", line.SubjectID);
                        linkCmd.Parameters.AddWithValue("@g", req.ResolvedGradeLevel);
                        // INSERT IGNORE returns 0 for an existing (DeptID, SubjectID, GradeLevel)
                        // row, so the counter reflects only new links; the same subject repeated
                        // across sections adds at most one.
                        var n = await linkCmd.ExecuteNonQueryAsync();
                        subjectDepartments += n;
                        subjectDepartmentLinkRows += n;
                    }

                    // 2) subject_plan_registry — UPSERT per (CourseID, SubjectID).
                    const string regSql =
                        "INSERT INTO subject_plan_registry " +
                        "  (CourseID, SubjectID, Hours, HoursBankID, IsDirect, " +
                        "   OldProgramCode, DepartmentPercentageShare, AcademicYearPercentageShare, " +
                        "   SortOrder, CreatedBy) " +
                        "VALUES " +
                        "  (@c, @s, @h, @hb, @d, @op, @dps, @aps, @so, @u) " +
                        "ON DUPLICATE KEY UPDATE " +
                        "  Hours = VALUES(Hours), " +
                        "  HoursBankID = VALUES(HoursBankID), " +
                        "  IsDirect = VALUES(IsDirect), " +
                        "  OldProgramCode = VALUES(OldProgramCode), " +
                        "  DepartmentPercentageShare = VALUES(DepartmentPercentageShare), " +
                        "  AcademicYearPercentageShare = VALUES(AcademicYearPercentageShare), " +
                        "  SortOrder = VALUES(SortOrder), " +
                        "  UpdatedBy = @u";
                    await using var regCmd = conn.CreateCommand(regSql, tx);
                    regCmd.Parameters.AddWithValue("@c", sid);
                    regCmd.Parameters.AddWithValue("@s", line.SubjectID);
                    regCmd.Parameters.AddWithValue("@h", line.WeeklyHours);
                    regCmd.Parameters.AddWithValue("@hb", req.HoursBankID ?? (object)DBNull.Value);
                    // Rows written by this path are always marked direct.
                    regCmd.Parameters.AddWithValue("@d", 1);
                    regCmd.Parameters.AddWithValue("@op", (object?)line.OldProgramCode ?? DBNull.Value);
                    // Prefer the bank row's stored share when the bank path
                    // is in play; otherwise honour the explicit value.
                    var dpsForRegistry = req.ApplySubjectDefinitions
                                            && req.HoursBankID.HasValue
                                            && req.ResolvedDepartmentPercentageShare.HasValue
                        ? req.ResolvedDepartmentPercentageShare
                        : req.DepartmentPercentageShare;
                    var apsForRegistry = req.ApplySubjectDefinitions
                                            && req.HoursBankID.HasValue
                                            && req.ResolvedAcademicYearPercentageShare.HasValue
                        ? req.ResolvedAcademicYearPercentageShare
                        : req.AcademicYearPercentageShare;
                    // Shares are stored as whole numbers; midpoints round away from zero, so 12.5
                    // becomes 13 and 12.4 becomes 12.
                    regCmd.Parameters.AddWithValue(
                        "@dps",
                        dpsForRegistry.HasValue
                            ? (object)(int)Math.Round(dpsForRegistry.Value, MidpointRounding.AwayFromZero)
                            : (object)DBNull.Value);
                    regCmd.Parameters.AddWithValue(
                        "@aps",
                        apsForRegistry.HasValue
                            ? (object)(int)Math.Round(apsForRegistry.Value, MidpointRounding.AwayFromZero)
                            : (object)DBNull.Value);
                    // A missing sort order is stored as 0 rather than NULL.
                    regCmd.Parameters.AddWithValue("@so", line.SortOrder ?? 0);
                    regCmd.Parameters.AddWithValue(
                        "@u",
                        userId == 0 ? (object)DBNull.Value : (object)userId);
                    // The affected-row count is summed as is, so an update adds 2 and an unchanged
                    // row adds 0; RegistriesUpserted is therefore not a row count.
                    var regRows = await regCmd.ExecuteNonQueryAsync();
                    registriesUpserted += regRows;

                    // 3) subject_overrides.
                    // The Hour-Bank-bound share / topics-assigned values win
                    // over any per-call value.
                    var dpsForOverride = req.ApplySubjectDefinitions
                                            && req.HoursBankID.HasValue
                                            && req.ResolvedDepartmentPercentageShare.HasValue
                        ? req.ResolvedDepartmentPercentageShare
                        : req.DepartmentPercentageShare;
                    var apsForOverride = req.ApplySubjectDefinitions
                                            && req.HoursBankID.HasValue
                                            && req.ResolvedAcademicYearPercentageShare.HasValue
                        ? req.ResolvedAcademicYearPercentageShare
                        : req.AcademicYearPercentageShare;
                    var topicsForOverride = line.CourseTopicsAssigned;
                    // The topic count is looked up only when the line gives none and definitions
                    // apply; an explicit 0 from the line is kept and not replaced.
                    if (topicsForOverride is null && req.ApplySubjectDefinitions)
                    {
                        // Default to the count of configured subject_topics
                        // rows for this (CourseID, SubjectID); stays empty
                        // when no topics are seeded.
                        const string topicCountSql =
                            "SELECT COUNT(*) FROM subject_topics " +
                            "WHERE CourseID=@c AND SubjectID=@s";
                        await using var topicCmd = conn.CreateCommand(topicCountSql, tx);
                        topicCmd.Parameters.AddWithValue("@c", sid);
                        topicCmd.Parameters.AddWithValue("@s", line.SubjectID);
                        var rawCount = await topicCmd.ExecuteScalarAsync();
                        var seeded = Convert.ToInt32(rawCount);
                        // A count of 0 leaves the value null, so the column is NULL rather than 0
                        // when no topics are seeded.
                        if (seeded > 0) topicsForOverride = seeded;
                    }
                    // The section ID fills both CourseID and SectionID, so both columns carry the
                    // same value in these rows.
                    var overrideCmd = conn.CreateCommand(
                        "INSERT INTO subject_overrides " +
                        "  (CourseID, ClassID, GradeID, SectionID, SubjectID, Hours, " +
                        "   DepartmentID, HoursBankID, IsDirect, OldProgramCode, " +
                        "   DepartmentPercentageShare, AcademicYearPercentageShare, " +
                        "   CourseTopicsAssigned, SortOrder, CreatedBy, UpdatedBy) " +
                        "VALUES " +
                        "  (@c, @cl, @gr, @sec, @s, @h, " +
                        "   @d, @hb, @direct, @op, @dps, @aps, @topics, @so, @u, @u) " +
                        "ON DUPLICATE KEY UPDATE " +
                        "  Hours = VALUES(Hours), " +
                        "  DepartmentID = VALUES(DepartmentID), " +
                        "  HoursBankID = VALUES(HoursBankID), " +
                        "  IsDirect = VALUES(IsDirect), " +
                        "  OldProgramCode = VALUES(OldProgramCode), " +
                        "  DepartmentPercentageShare = VALUES(DepartmentPercentageShare), " +
                        "  AcademicYearPercentageShare = VALUES(AcademicYearPercentageShare), " +
                        "  CourseTopicsAssigned = VALUES(CourseTopicsAssigned), " +
                        "  SortOrder = VALUES(SortOrder), " +
                        "  UpdatedBy = @u", tx);
                    overrideCmd.Parameters.AddWithValue("@c", sid);
                    overrideCmd.Parameters.AddWithValue("@cl", classId ?? (object)DBNull.Value);
                    overrideCmd.Parameters.AddWithValue("@gr", gradeId ?? (object)DBNull.Value);
                    overrideCmd.Parameters.AddWithValue("@sec", sid);
                    overrideCmd.Parameters.AddWithValue("@s", line.SubjectID);
                    overrideCmd.Parameters.AddWithValue("@h", line.WeeklyHours);
                    // Department and hour bank are written only when definitions apply; otherwise
                    // they are NULL, and an update clears any value stored earlier.
                    overrideCmd.Parameters.AddWithValue(
                        "@d",
                        req.DepartmentID.HasValue && req.ApplySubjectDefinitions
                            ? (object)req.DepartmentID.Value
                            : DBNull.Value);
                    overrideCmd.Parameters.AddWithValue(
                        "@hb",
                        req.HoursBankID.HasValue && req.ApplySubjectDefinitions
                            ? (object)req.HoursBankID.Value
                            : DBNull.Value);
                    overrideCmd.Parameters.AddWithValue("@direct", 1);
                    overrideCmd.Parameters.AddWithValue(
                        "@op",
                        (object?)line.OldProgramCode ?? DBNull.Value);
                    overrideCmd.Parameters.AddWithValue(
                        "@dps",
                        dpsForOverride.HasValue
                            ? (object)(int)Math.Round(dpsForOverride.Value, MidpointRounding.AwayFromZero)
                            : (object)DBNull.Value);
                    overrideCmd.Parameters.AddWithValue(
                        "@aps",
                        apsForOverride.HasValue
                            ? (object)(int)Math.Round(apsForOverride.Value, MidpointRounding.AwayFromZero)
                            : (object)DBNull.Value);
                    overrideCmd.Parameters.AddWithValue(
                        "@topics",
                        topicsForOverride.HasValue
                            ? (object)topicsForOverride.Value
                            : DBNull.Value);
                    overrideCmd.Parameters.AddWithValue("@so", line.SortOrder ?? 0);
                    overrideCmd.Parameters.AddWithValue(
                        "@u",
                        userId == 0 ? (object)DBNull.Value : (object)userId);
                    await overrideCmd.ExecuteNonQueryAsync();
                    // Counted once per line regardless of what the database reports, unlike the
                    // registry counter above.
                    overridesUpserted += 1;

                    pairs += 1;
                    // Sums weekly hours over every section and line; 3 sections with lines of 4
                    // and 2 hours give 18.
                    hours += line.WeeklyHours;
                    // SubjectDefinitionsUpdated ends equal to SubjectDepartmentLinkRows, since
                    // both add the same link count.
                    subjectDefinitionsUpdated += subjectDepartments;
                }
            }

            await tx.CommitAsync();
            // Warnings is always returned empty from this method.
            return new BulkDefineSubjectsResult(
                SectionsAffected: req.SectionIDs.Length,
                PairsWritten: pairs,
                WeeklyHoursAssigned: hours,
                SubjectDefinitionsUpdated: subjectDefinitionsUpdated,
                RegistriesUpserted: registriesUpserted,
                OverridesUpserted: overridesUpserted,
                SubjectDepartmentLinkRows: subjectDepartmentLinkRows,
                Warnings: warnings);
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }
#endif
}
