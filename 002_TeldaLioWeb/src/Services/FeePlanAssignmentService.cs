using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

// ============================================================================
// Fee plan assignment
//   - FeePlanAssignmentService.PreviewAsync  — compute installment schedule
//     from a plan + start date (no persistence).
//   - FeePlanAssignmentService.AssignAsync   — persist FeeContracts +
//     FeeInstallments + revenue accrual in one transaction.
//   - FeePlanAssignmentService.AssignDirectAsync — single-installment
//     contract with an optional full exemption pending approval.
//
// All amounts are in the active school's base currency (no FX). Rounding to
// MoneyDecimals happens at every per-installment split so the sum of child
// installments never drifts from the parent contract amount.
// ============================================================================

public sealed record FeePlanAssignResult(
    int ContractId,
    int InstallmentCount,
    decimal TotalAmount,
    string Message);

public sealed class FeePlanAssignmentService
{
    private readonly MelroliaConnectionFactory _db;

    public FeePlanAssignmentService(MelroliaConnectionFactory db) => _db = db;

    // ---------------------------------------------------------------------
    // PreviewAsync — given a plan + start date, project the installment
    // schedule so the UI can show "3 × 4,250,000 IRR on these dates" without
    // touching persistence. Uses the plan line's amount/count/policy.
    // ---------------------------------------------------------------------
    public async Task<FeePlanPreview> PreviewAsync(int studentId, int feePlanId, DateTime startDate)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var plan = await GetPlanLineAsync(conn, feePlanId);
        if (plan is null)
            throw new InvalidOperationException("کد جرم یافت نشد.");

        var decimals = await BaseCurrency.DecimalsAsync(conn, null);
        var installments = GenerateInstallments(plan, startDate, decimals);
        // Advisory bounds check: warn-now so the user sees the same banner pre
        // and post store. AssignAsync re-validates inside the transaction.
        await InstallmentDueBounds.EnsureAsync(conn, null, plan.AcademicYearID, installments.Select(i => i.DueDate));
        return new FeePlanPreview(
            feePlanId,
            plan.PlanName,
            plan.Amount,
            plan.InstallmentCount,
            plan.DuePolicy,
            installments);
    }

    // ---------------------------------------------------------------------
    // AssignAsync — opens a transaction, locks the enrollment row, validates,
    // and persists FeeContracts + FeeInstallments + revenue accrual.
    //
    // Atomicity contract: throws on any validation failure, rolls back, and
    // never leaves a half-persisted contract/installment graph.
    // ---------------------------------------------------------------------
    public async Task<FeePlanAssignResult> AssignAsync(int studentId, int feePlanId,
                                                      int? enrollmentId, DateTime startDate, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The inner overload does not commit or roll back. It relies on this wrapper, or on an
            // outer caller sharing the transaction, to do so.
            var result = await AssignAsync(conn, tx, studentId, feePlanId, startDate, enrollmentId, userId);
            await tx.CommitAsync();
            return result;
        }
        catch
        {
            // Any failure, including a failed validation after rows were inserted, undoes the
            // contract, installments and accrual together.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Overload for callers that already own a connection and transaction. A userId of 0 is stored
    /// as a null CreatedBy. If enrollmentId is null, an enrollment is obtained for the plan's year.
    /// </summary>
    public async Task<FeePlanAssignResult> AssignAsync(DbConnection conn, DbTransaction tx,
        int studentId, int feePlanId, DateTime startDate,
        int? enrollmentId = null, int userId = 0)
    {
        // 1) Resolve the plan + its single FeeInstallmentPlan line.
        var plan = await GetPlanLineAsync(conn, feePlanId, tx)
                   ?? throw new InvalidOperationException("کد جرم یافت نشد.");
        // A zero or negative plan amount is rejected before any row is written. Otherwise the
        // split would produce zero or negative installments.
        if (plan.Amount <= 0m)
            throw new InvalidOperationException($"مبلغ جرم «{plan.PlanName}» نامعتبر یا صفر است.");

        // 2) Verify the student exists and is not archived.
        await using (var studentCmd = conn.CreateCommand(
            "SELECT StudentID FROM Student WHERE StudentID = @sid AND IsDeleted = 0;", tx))
        {
            studentCmd.AddWithValue("@sid", studentId);
            if (await studentCmd.ExecuteScalarAsync() is null)
                throw new InvalidOperationException("کد فراگیر یافت نشد یا در آرشیو است.");
        }
        await StudentArchiveGuard.EnsureNotArchivedAsync(conn, tx, studentId, "صدور قرارداد شهریه");

        // 3) Academic year must be open to issue new charges.
        await AcademicYearGuard.EnsureOpenAsync(conn, tx, plan.AcademicYearID, "صدور قرارداد شهریه");

        // 4) A new student saved without an enrollment: create the
        //    (Student, AcademicYear) enrollment now, in this same
        //    transaction, so the plan can bill immediately.
        if (!enrollmentId.HasValue)
        {
            await using var upsertCmd = conn.CreateCommand(
                "SELECT Dbo.UfnGetOrCreateEnrollment(@sid, @ay);", tx);
            upsertCmd.AddWithValue("@sid", studentId);
            upsertCmd.AddWithValue("@ay", plan.AcademicYearID);
            var raw = await upsertCmd.ExecuteScalarAsync();
            // A null or DBNull result means no enrollment id came back. Throwing here rolls back
            // the caller's transaction.
            if (raw is null or DBNull) throw new InvalidOperationException("ایجاد خودکار ثبت‌نام فراگیر ناموفق بود.");
            enrollmentId = Convert.ToInt32(raw);
        }

        // 5) Verify the new contract's AcademicYearId agrees with the
        //    enrollment. A stage/grade-bound plan may only be issued to an
        //    enrollment in the matching band.
        if (enrollmentId.HasValue)
        {
            await using var enrollCheck = conn.CreateCommand(
                @"SELECT AcademicYearID, GradeID, StageID FROM Enrollment WHERE EnrollmentID = @eid", tx);
            enrollCheck.AddWithValue("@eid", enrollmentId.Value);
            int? enrollAyId = null;
            int? enrollGradeId = null;
            await using (var reader = await enrollCheck.ExecuteReaderAsync())
            {
                if (await reader.ReadAsync())
                {
                    enrollAyId = DbRows.Int(reader, "AcademicYearID");
                    enrollGradeId = reader.IsDBNull(reader.GetOrdinal("GradeID"))
                        ? null : DbRows.Int(reader, "GradeID");
                }
            }
            // If no enrollment row exists for the id, enrollAyId stays null. The year check is
            // then skipped, and the id is still used for locking, the duplicate check and the
            // insert.
            if (enrollAyId.HasValue && enrollAyId.Value != plan.AcademicYearID)
                throw new InvalidOperationException("سال ثبت‌نام فراگیر با سال تحصیلی قرارداد هم‌خوانی ندارد.");

            // Grade and stage checks are skipped when either side is null. An enrollment with no
            // grade therefore accepts any grade- or stage-bound plan.
            if (plan.GradeID is { } planGrade && enrollGradeId is { } enrollGrade
                && planGrade != enrollGrade)
                throw new InvalidOperationException(
                    "پایه تحصیلی جرم با پایه تحصیلی ثبت‌نام فراگیر یکی نیست.");
            // A stage-bound plan without a grade is compared to the enrollment grade's
            // SchoolLevelID. If the grade has no level row, or a null level, the check passes.
            if (plan.StageID is { } planStage && plan.GradeID is null && enrollGradeId is { } enrollGradeForStage)
            {
                await using var schoolLevelCmd = conn.CreateCommand(
                    "SELECT SchoolLevelID FROM FeeGrade WHERE GradeID = @g;", tx);
                schoolLevelCmd.AddWithValue("@g", enrollGradeForStage);
                if (await schoolLevelCmd.ExecuteScalarAsync() is var slv
                    && slv is not null and not DBNull
                    && Convert.ToInt32(slv) != planStage)
                    throw new InvalidOperationException(
                        "مرحله تحصیلی جرم با مرحله تحصیلی ثبت‌نام فراگیر یکی نیست.");
            }

            // Takes an update lock on the enrollment row before the duplicate count. Two
            // concurrent assignments for the same enrollment then serialize, and the second sees
            // the first's contract. Moving the lock after the count would let both pass the check.
            await LockEnrollmentAsync(conn, tx, enrollmentId.Value);

            await using var dupCmd = conn.CreateCommand(
                @"SELECT COUNT(1)
                  FROM Dbo.FeeContracts
                  WHERE EnrollmentID = @eid
                    AND Active = 1;", tx);
            dupCmd.AddWithValue("@eid", enrollmentId.Value);
            var existing = Convert.ToInt32(await dupCmd.ExecuteScalarAsync() ?? 0);
            if (existing > 0)
                throw new InvalidOperationException(
                    "قرارداد این جرم برای این فراگیر از قبل صادر شده است.");
        }

        // This check runs even when no enrollment was resolved. It blocks a second active contract
        // for the same student, year and plan. It is not covered by the enrollment lock, so it
        // only guards against sequential repeats.
        await using var planDupCmd = conn.CreateCommand(
            @"SELECT COUNT(1)
              FROM Dbo.FeeContracts
              WHERE StudentID = @sid AND AcademicYearID = @ay AND PlanID = @pid
                AND Active = 1;", tx);
        planDupCmd.AddWithValue("@sid", studentId);
        planDupCmd.AddWithValue("@ay", plan.AcademicYearID);
        planDupCmd.AddWithValue("@pid", feePlanId);
        if (Convert.ToInt32(await planDupCmd.ExecuteScalarAsync() ?? 0) > 0)
            throw new InvalidOperationException(
                "قرارداد این جرم برای این فراگیر از قبل صادر شده است.");

        // The revenue policy is stamped on the contract header and reused for
        // the accrual posting below.
        var policy = await FeeContractAccrualService.GetRevenuePolicyAsync(conn, tx);

        // Contract header
        const string contractSql = @"
INSERT INTO Dbo.FeeContracts
  (StudentID, PlanID, EnrollmentID, AcademicYearID, OriginalAmount, ExemptionAmount,
   NetAmount, Balance, RegistrationStatus, IssueDate, CreatedAt, CreatedBy,
   RevenuePolicy)
VALUES
  (@sid, @pid, @eid, @ay, @orig, 0, @orig, @orig, N'ثبت شده', GETDATE(), GETDATE(), @cb,
   @policy);
SELECT CAST(SCOPE_IDENTITY() AS INT);";
        await using var contractCmd = conn.CreateCommand(contractSql, tx);
        contractCmd.AddWithValue("@sid", studentId);
        contractCmd.AddWithValue("@pid", feePlanId);
        contractCmd.AddWithValue("@eid", (object?)enrollmentId ?? DBNull.Value);
        contractCmd.AddWithValue("@ay", plan.AcademicYearID);
        contractCmd.AddWithValue("@orig", plan.Amount);
        contractCmd.AddWithValue("@cb", userId == 0 ? DBNull.Value : userId);
        contractCmd.AddWithValue("@policy", policy);
        var rawContractId = await contractCmd.ExecuteScalarAsync();
        // The header is inserted first so installments can reference its id. The net amount and
        // balance both start at the full plan amount, with no exemption.
        var contractId = Convert.ToInt32(rawContractId);

        // Build the installment schedule from the plan + startDate, rounded to
        // the base currency's decimals so the split doesn't drift.
        var installments = GenerateInstallments(plan, startDate, await BaseCurrency.DecimalsAsync(conn, tx));

        // Bounds check against the academic year's range to keep out-of-range
        // due dates from entering the system.
        await InstallmentDueBounds.EnsureAsync(conn, tx, plan.AcademicYearID,
            installments.Select(i => i.DueDate));

        // Persist each installment with its index, due date and amount.
        for (var i = 0; i < installments.Count; i++)
        {
            await using var insCmd = conn.CreateCommand(@"
INSERT INTO Dbo.FeeInstallments
  (StudentID, ContractID, FeeItemID, InstallmentNo, DueDate, OriginalAmount,
   DiscountAmount, PayableAmount)
VALUES
  (@sid, @cid, @fid, @no, @due, @amt, 0, @amt);
SELECT CAST(SCOPE_IDENTITY() AS INT);", tx);
            insCmd.AddWithValue("@sid", studentId);
            insCmd.AddWithValue("@cid", contractId);
            insCmd.AddWithValue("@fid", plan.FeeItemId);
            insCmd.AddWithValue("@no", installments[i].Index);
            insCmd.AddWithValue("@due", installments[i].DueDate.Date);
            insCmd.AddWithValue("@amt", installments[i].Amount);
            await insCmd.ExecuteNonQueryAsync();
        }
        // Recalculates the student's installment accounting after all installments exist. Running
        // it before the loop would miss the new rows.
        await StudentInstallmentAccountingService.RecalculateForStudentAsync(
            conn,
            tx,
            studentId,
            userId == 0 ? null : userId);
        // Post the contract's revenue accrual.
        await FeeContractAccrualService.PostAccrualAsync(
            conn, tx, studentId, contractId, plan.Amount, policy, userId,
            "تسویه قرارداد شهریه تخصیص‌یافته");

        var summary = $"تخصیص جرم «{plan.PlanName}» به {installments.Count} قسط تقسیم شد.";
        return new FeePlanAssignResult(contractId, installments.Count, plan.Amount, summary);
    }

    // ---------------------------------------------------------------------
    // AssignDirectAsync — single-installment contract; a full exemption is
    // recorded as a request pending approval.
    // ---------------------------------------------------------------------
    public sealed record DirectFeeAssignResult(
        int ContractId,
        int InstallmentId,
        decimal Amount,
        bool IsExemptionPending);

    /// <summary>
    /// Static and transaction-bound. The caller owns commit and rollback. The full exemption is
    /// only requested here: the contract and installment still carry the full amount, and
    /// ExemptionAmount stays 0 until approval.
    /// </summary>
    public static async Task<DirectFeeAssignResult> AssignDirectAsync(
        DbConnection conn, DbTransaction tx,
        int studentId, int enrollmentId, int academicYearId,
        decimal amount, DateTime dueDate,
        bool fullExempt, string? exemptionReason, int userId)
    {
        if (amount <= 0m)
            throw new InvalidOperationException("مبلغ قرارداد باید بزرگ‌تر از صفر باشد.");

        // Exact base-currency guard — no rounding before comparison.
        var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
        // The amount is rejected, not rounded, if it has more fractional digits than the base
        // currency allows. This keeps the stored amount equal to what was requested.
        if (!BaseCurrency.FitsDecimals(amount, decimals))
            throw new InvalidOperationException(decimals == 0
                ? "مبلغ قرارداد در واحد پول پایه (ریال) باید عدد درستی باشد — کسر ریال ذخیره نمی‌شود."
                : $"تعداد رقم اعشار مبلغ باید با واحد پول پایه ({decimals} رقم) سازگار باشد.");

        await AcademicYearGuard.EnsureOpenAsync(conn, tx, academicYearId, "صدور قرارداد شهریه");
        await InstallmentDueBounds.EnsureAsync(conn, tx, academicYearId, [dueDate.Date]);

        await LockEnrollmentAsync(conn, tx, enrollmentId);

        // Unlike AssignAsync, this duplicate check also excludes soft-deleted contracts, and it
        // runs under the enrollment lock taken just above.
        await using (var dup = conn.CreateCommand(@"
SELECT COUNT(1) FROM Dbo.FeeContracts
 WHERE EnrollmentID = @eid AND Active = 1 AND IsDeleted = 0;", tx))
        {
            dup.AddWithValue("@eid", enrollmentId);
            if (Convert.ToInt32(await dup.ExecuteScalarAsync() ?? 0) > 0)
                throw new InvalidOperationException("یک قرارداد شهریه فعال برای این سال تحصیلی از قبل وجود دارد.");
        }

        // Uses the lowest-numbered active fee item. It throws when none is active, because the
        // installment row needs one.
        await using var feeCmd = conn.CreateCommand(@"
SELECT FeeItemID FROM Dbo.Fee WHERE Active = 1 ORDER BY FeeItemID LIMIT 1;", tx);
        var feeItemId = await feeCmd.ExecuteScalarAsync() switch
        {
            null or DBNull => throw new InvalidOperationException("در حوزه فعال هیچ قلم درآمدی تعریف نشده است."),
            var v => Convert.ToInt32(v)
        };

        var policy = await FeeContractAccrualService.GetRevenuePolicyAsync(conn, tx);
        await using var contractCmd = conn.CreateCommand(@"
INSERT INTO Dbo.FeeContracts
  (StudentID, EnrollmentID, AcademicYearID, OriginalAmount, ExemptionAmount,
   NetAmount, Balance, RegistrationStatus, IssueDate, CreatedAt, CreatedBy, RevenuePolicy)
VALUES
  (@sid, @eid, @ay, @orig, @exm,
   @net, @net, N'ثبت شده',
   GETDATE(), GETDATE(), @cb, @policy);
SELECT CAST(SCOPE_IDENTITY() AS INT);", tx);
        contractCmd.AddWithValue("@sid", studentId);
        contractCmd.AddWithValue("@eid", enrollmentId);
        contractCmd.AddWithValue("@ay", academicYearId);
        contractCmd.AddWithValue("@orig", amount);
        contractCmd.AddWithValue("@exm", 0m);
        contractCmd.AddWithValue("@net", amount);
        contractCmd.AddWithValue("@cb", userId > 0 ? userId : DBNull.Value);
        contractCmd.AddWithValue("@policy", policy);
        var contractId = Convert.ToInt32(await contractCmd.ExecuteScalarAsync());

        await using var insCmd = conn.CreateCommand(@"
INSERT INTO Dbo.FeeInstallments
  (StudentID, ContractID, FeeItemID, DueDate, OriginalAmount,
   DiscountAmount, PayableAmount, InstallmentStatus, ExemptionStatus,
   CreatedAt, CreatedBy)
VALUES
  (@sid, @cid, @fid, @due, @amt, @disc, @pay, @status,
   @xstat, GETDATE(), @cb);
SELECT CAST(SCOPE_IDENTITY() AS INT);", tx);
        insCmd.AddWithValue("@sid", studentId);
        insCmd.AddWithValue("@cid", contractId);
        insCmd.AddWithValue("@fid", feeItemId);
        insCmd.AddWithValue("@due", dueDate.Date);
        insCmd.AddWithValue("@amt", amount);
        insCmd.AddWithValue("@disc", 0m);
        insCmd.AddWithValue("@pay", amount);
        insCmd.AddWithValue("@status", "ثبت شده");
        // The pending text embeds the trimmed reason. A null reason leaves only the prefix.
        insCmd.AddWithValue("@xstat", fullExempt ? "ثبت معافیت — در انتظار تصویب: " + exemptionReason?.Trim() : "بدون معافیت");
        insCmd.AddWithValue("@cb", userId > 0 ? userId : DBNull.Value);
        var installmentId = Convert.ToInt32(await insCmd.ExecuteScalarAsync());

        if (fullExempt)
        {
            await using var exCmd = conn.CreateCommand(@"
INSERT INTO Dbo.FeeContractExemptions
  (StudentID, ContractID, ExemptionAmount, ApprovalStatus, Reason,
   RequestDate, CreatedAt, CreatedBy)
VALUES
  (@sid, @cid, @amt, N'در انتظار تصویب', @reason, GETDATE(), GETDATE(), @cb);", tx);
            exCmd.AddWithValue("@sid", studentId);
            exCmd.AddWithValue("@cid", contractId);
            exCmd.AddWithValue("@amt", amount);
            // A blank reason is replaced with a fixed text, so the exemption row never stores an
            // empty reason.
            exCmd.AddWithValue("@reason", string.IsNullOrWhiteSpace(exemptionReason)
                ? "ثبت تخفیف کامل تایید نشده."
                : exemptionReason!.Trim());
            exCmd.AddWithValue("@cb", userId > 0 ? userId : DBNull.Value);
            await exCmd.ExecuteNonQueryAsync();
        }

        // The accrual is posted on the full amount even when an exemption is pending.
        await FeeContractAccrualService.PostAccrualAsync(
            conn, tx, studentId, contractId, amount, policy, userId,
            "تسویه قرارداد شهریه تخصیص‌یافته");
        return new DirectFeeAssignResult(contractId, installmentId, amount, fullExempt);
    }

    // ---------------------------------------------------------------------
    // Internal helpers
    // ---------------------------------------------------------------------
    private static async Task LockEnrollmentAsync(DbConnection conn, DbTransaction tx,
        int enrollmentId)
    {
        // FOR UPDATE keeps the row locked until the transaction ends, not just for this
        // statement. It only serializes when called inside the caller's transaction.
        await using var lockCmd = conn.CreateCommand(@"
SELECT EnrollmentID FROM dbo.Enrollment
 WHERE EnrollmentID = @eid FOR UPDATE;", tx);
        lockCmd.AddWithValue("@eid", enrollmentId);
        await lockCmd.ExecuteScalarAsync();
    }

    /// <summary>
    /// Generates the installment schedule from a plan line and start date.
    ///
    /// The total amount is allocated across the requested count using the
    /// active school's MoneyDecimals so the installment sum stays exact
    /// — never drifting from rounding noise. The last installment swallows
    /// any residual cents.
    /// </summary>
    internal static List<(int Index, DateTime DueDate, decimal Amount)> GenerateInstallments(
        PlanLineInfo plan, DateTime startDate, int decimals)
    {
        var result = new List<(int, DateTime, decimal)>();

        // Round the per-installment amount down to MoneyDecimals so the first
        // N-1 installments are floored and the final one soaks the residual.
        var base2 = (decimal)Math.Pow(10, decimals);
        // Floors each share to the currency's decimals. Example: 1000 over 3 with 2 decimals gives
        // 333.33, 333.33 and a last share of 333.34. With 0 decimals, 10 over 3 gives 3, 3, 4. A
        // zero InstallmentCount makes this divide by zero.
        var per = Math.Floor(plan.Amount / plan.InstallmentCount * base2) / base2;
        // The last installment takes whatever the floored shares leave, so the installments always
        // add up exactly to plan.Amount.
        var residual = plan.Amount - (per * (plan.InstallmentCount - 1));

        var monthsGap = MonthGapFor(plan.DuePolicy);
        for (var i = 1; i <= plan.InstallmentCount; i++)
        {
            // A zero month gap (SINGLE, ONE_TIME) puts every installment on the start date.
            // Otherwise installment i falls (i-1)*gap months after startDate. AddMonths clamps to
            // the month's last day, so a 31st start falls on the 30th or the 28th/29th in shorter
            // months.
            var due = monthsGap == 0
                ? startDate
                : startDate.AddMonths((i - 1) * monthsGap);
            var amount = i == plan.InstallmentCount ? residual : per;
            result.Add((i, due, amount));
        }
        return result;
    }

    private static int MonthGapFor(string duePolicy)
    {
        switch ((duePolicy ?? string.Empty).Trim().ToUpperInvariant())
        {
            case "MONTHLY":    return 1;
            case "BIMONTHLY":  return 2;
            case "QUARTERLY":  return 3;
            case "SEMESTER":   return 6;
            case "ANNUAL":     return 12;
            case "YEARLY":     return 12;
            case "SINGLE":     return 0;
            case "ONE_TIME":   return 0;
            // Unknown, empty or null policies are billed monthly rather than rejected. Matching
            // ignores case and surrounding spaces.
            default:           return 1;   // sane fallback
        }
    }

    internal sealed record PlanLineInfo(
        int FeePlanId,
        int AcademicYearID,
        string PlanName,
        int FeeItemId,
        decimal Amount,
        int InstallmentCount,
        string DuePolicy,
        int? GradeID,
        int? StageID);

    /// <summary>
    /// Returns null when the plan, or its installment line, is inactive or deleted. If several
    /// active lines exist, only the first row read is used.
    /// </summary>
    internal static async Task<PlanLineInfo?> GetPlanLineAsync(DbConnection conn, int feePlanId, DbTransaction? tx = null)
    {
        const string sql = @"
SELECT fip.FeePlanID, fp.AcademicYearID, fp.PlanNumber, fip.FeeItemID,
       fip.Amount, fip.InstallmentCount, fip.DuePolicy, fp.GradeID, fp.StageID
FROM Dbo.FeeInstallmentPlans fip
JOIN Dbo.FeePlans fp ON fp.FeePlanID = fip.FeePlanID
WHERE fip.FeePlanID = @pid
  AND fp.IsDeleted = 0 AND fip.Active = 1 AND fp.Active = 1;";
        await using var cmd = tx is null
            ? conn.CreateCommand(sql, null)
            : conn.CreateCommand(sql, tx);
        cmd.AddWithValue("@pid", feePlanId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new PlanLineInfo(
            DbRows.Int(r, "FeePlanID"),
            DbRows.Int(r, "AcademicYearID"),
            DbRows.Text(r, "PlanNumber"),
            DbRows.Int(r, "FeeItemID"),
            DbRows.Decimal(r, "Amount"),
            DbRows.Int(r, "InstallmentCount"),
            DbRows.Text(r, "DuePolicy"),
            r.IsDBNull(r.GetOrdinal("GradeID")) ? null : DbRows.Int(r, "GradeID"),
            r.IsDBNull(r.GetOrdinal("StageID")) ? null : DbRows.Int(r, "StageID"));
    }
}
