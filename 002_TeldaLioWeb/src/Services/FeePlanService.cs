/*
 * Manages tuition fee plans, each a FeePlan row plus a FeePlanLine row that holds its amount,
 * installment count and due policy. Create and update first run the static Validate checks. They
 * then open one connection and transaction, confirm the academic year is open and contains the
 * start date, check that the amount fits the base currency's decimals and that a fee item exists,
 * then write the plan, write its line and commit. After that they write an audit entry and re-read
 * the plan on a fresh connection. Disabling marks a plan inactive after the same closed-year
 * check. Listing and single reads share one column projection and the ReadFeePlan mapping.
 */
using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

/// <summary>
/// Each public method asks db for its own connection and transaction, and none are kept in fields,
/// so every call is a separate unit of work.
/// </summary>
public sealed class FeePlanService(MelroliaConnectionFactory db, Settings.AuditLogService auditLog)
{
    public async Task<IReadOnlyList<FeePlanListItem>> GetFeePlansAsync()
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        // Amount, InstallmentCount and DuePolicy come from the plan's lowest-numbered FeePlanLine.
        // Names come from per-row lookups, and the invoice count ignores cancelled invoices.
        // Ordering puts the highest AcademicYearID first, then plans tied to a stage or grade
        // ahead of plans with neither, then plan names alphabetically.
        await using var command = connection.CreateCommand(
            """
            SELECT FeePlanID,
                   AcademicYearID,
                   (SELECT AcademicYearName FROM FeeAcademicYear WHERE AcademicYearID=f.AcademicYearID LIMIT 1) AS AcademicYearName,
            StartDate,
                   StageID,
                   (SELECT StageName FROM GradeLevel WHERE StageID=f.StageID LIMIT 1) AS StageName,
                   GradeID,
                   (SELECT GradeName FROM FeeGrade WHERE GradeID=f.GradeID LIMIT 1) AS GradeName,
                   PlanName,
                   IsDefault,
                   IsActive,
                   (SELECT li.Amount FROM FeePlanLine li WHERE li.FeePlanID=f.FeePlanID ORDER BY FeePlanLineID LIMIT 1) AS Amount,
                   (SELECT li.InstallmentCount FROM FeePlanLine li WHERE li.FeePlanID=f.FeePlanID ORDER BY FeePlanLineID LIMIT 1) AS InstallmentCount,
                   (SELECT li.DuePolicy FROM FeePlanLine li WHERE li.FeePlanID=f.FeePlanID ORDER BY FeePlanLineID LIMIT 1) AS DuePolicy,
                   COALESCE((SELECT COUNT(*) FROM TuitionContract c WHERE c.FeePlanID=f.FeePlanID), 0) AS ContractCount,
                   COALESCE((SELECT COUNT(*) FROM TuitionFeeInvoice i WHERE i.FeePlanID=f.FeePlanID AND i.Status <> 'Cancelled'), 0) AS InvoiceCount
            FROM FeePlan f
            ORDER BY AcademicYearID DESC,
                     CASE WHEN GradeID IS NOT NULL OR StageID IS NOT NULL THEN 0 ELSE 1 END,
                     PlanName ASC;
            """);
        await using var reader = await command.ExecuteReaderAsync();
        var plans = new List<FeePlanListItem>();
        while (await reader.ReadAsync())
            plans.Add(ReadFeePlan(reader));
        return plans;
    }

    public async Task<FeePlanListItem> CreateFeePlanAsync(SaveFeePlanRequest request)
    {
        // Runs before any connection is opened, so a malformed request is rejected without
        // touching the database.
        Validate(request);
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        // All checks and both inserts share this transaction, so a failure while inserting the
        // line leaves no FeePlan row without its line.
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            await EnsureYearNotClosedAsync(connection, transaction, request.AcademicYearID);
            // The null-forgiving access is backed by Validate, which rejects a request without
            // StartDate.
            await EnsureStartDateWithinYearAsync(connection, transaction, request.AcademicYearID, request.StartDate!.Value);
            await EnsureAmountFitsCurrencyAsync(connection, transaction, request.Amount);
            // Resolved before the insert, so an empty FeeItem table aborts the whole create.
            var feeItemId = await GetDefaultFeeItemIdAsync(connection, transaction);
            await ValidateScopeAsync(connection, transaction, request);

            await using var insertPlan = connection.CreateCommand(
                """
                INSERT INTO FeePlan
                (AcademicYearID,StartDate,StageID,GradeID,PlanName,IsDefault,IsActive)
                VALUES
                (@year,@start,@stage,@grade,@name,@isDefault,@isActive);
                SELECT LAST_INSERT_ID();
                """,
                transaction);
            FillPlanParameters(insertPlan, request);
            // LAST_INSERT_ID is scoped to the connection, so it returns the id of the row just
            // inserted here. Convert.ToInt32 accepts whatever numeric type the driver returns.
            var planId = Convert.ToInt32(await insertPlan.ExecuteScalarAsync());
            await InsertPlanLineAsync(connection, transaction, planId, feeItemId, request);
            await transaction.CommitAsync();
            // Logged only after commit, so the entry refers to a plan that exists. The amount in
            // the notes is formatted with the base currency's decimal count, read on this
            // connection outside the transaction.
            await auditLog.SafeLogAsync(
                "FeePlan_Created",
                "FeePlan",
                planId.ToString(),
                newValues: new { request.PlanName, request.AcademicYearID, request.Amount, request.InstallmentCount },
                notes: $"ایجاد دوره شهریه «{request.PlanName}» با مبلغ {BaseCurrency.Format(request.Amount, await BaseCurrency.DecimalsAsync(connection))} در سال {request.AcademicYearID}.");
            // Re-read through a separate connection so the caller gets lookup names and counts,
            // not just the request echoed back.
            return await GetFeePlanByIdAsync(planId);
        }
        catch
        {
            // Rolls back and rethrows the original exception, so validation messages reach the
            // caller unchanged.
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task<FeePlanListItem?> UpdateFeePlanAsync(int id, SaveFeePlanRequest request)
    {
        Validate(request);
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            // A plan with any non-cancelled invoice is locked against edits. The check runs first,
            // so nothing else is evaluated for such a plan.
            await using (var lockedCmd = connection.CreateCommand(
                "SELECT COUNT(*) FROM TuitionFeeInvoice WHERE FeePlanID=@id AND Status <> 'Cancelled';",
                transaction))
            {
                lockedCmd.Parameters.AddWithValue("@id", id);
                if (Convert.ToInt32(await lockedCmd.ExecuteScalarAsync() ?? 0) > 0)
                    throw new InvalidOperationException("این دوره دارای قبوض فعال است و قابل ویرایش نیست.");
            }
            await ValidateScopeAsync(connection, transaction, request);
            await EnsureAmountFitsCurrencyAsync(connection, transaction, request.Amount);
            var feeItemId = await GetDefaultFeeItemIdAsync(connection, transaction);
            await using var getYearCmd = connection.CreateCommand(
                "SELECT AcademicYearID FROM FeePlan WHERE FeePlanID=@id",
                transaction);
            getYearCmd.Parameters.AddWithValue("@id", id);
            // For an unknown id the scalar is null, Convert.ToInt32 yields 0, and the closed-year
            // check for the current year is skipped. The UPDATE below then matches no row.
            var currentYearId = Convert.ToInt32(await getYearCmd.ExecuteScalarAsync());
            if (currentYearId > 0)
                await EnsureYearNotClosedAsync(connection, transaction, currentYearId);
            // Moving a plan between years requires both the old and the new year to be open. If
            // the year is unchanged it is checked only once.
            if (request.AcademicYearID != currentYearId)
                await EnsureYearNotClosedAsync(connection, transaction, request.AcademicYearID);
            // The start date is checked against the target year, not the plan's current one.
            await EnsureStartDateWithinYearAsync(connection, transaction, request.AcademicYearID, request.StartDate!.Value);

            await using var updatePlan = connection.CreateCommand(
                """
                UPDATE FeePlan
                SET AcademicYearID=@year,
                    StartDate=@start,
                    StageID=@stage,
                    GradeID=@grade,
                    PlanName=@name,
                    IsDefault=@isDefault,
                    IsActive=@isActive
                WHERE FeePlanID=@id;
                """,
                transaction);
            FillPlanParameters(updatePlan, request);
            updatePlan.Parameters.AddWithValue("@id", id);
            // No row matched, so null is returned and nothing is committed; the transaction is
            // disposed without a commit.
            if (await updatePlan.ExecuteNonQueryAsync() == 0)
                return null;

            // Lines are replaced wholesale: all existing lines are deleted and one new line is
            // inserted from the request, so an edited plan ends up with exactly one line.
            await using var deleteLines = connection.CreateCommand(
                "DELETE FROM FeePlanLine WHERE FeePlanID=@id;",
                transaction);
            deleteLines.Parameters.AddWithValue("@id", id);
            await deleteLines.ExecuteNonQueryAsync();
            await InsertPlanLineAsync(connection, transaction, id, feeItemId, request);
            await transaction.CommitAsync();
            await auditLog.SafeLogAsync(
                "FeePlan_Updated",
                "FeePlan",
                id.ToString(),
                newValues: new { request.PlanName, request.AcademicYearID, request.Amount, request.InstallmentCount },
                notes: $"ویرایش دوره شهریه «{request.PlanName}» با مبلغ {BaseCurrency.Format(request.Amount, await BaseCurrency.DecimalsAsync(connection))} در سال {request.AcademicYearID}.");
            // Returns the freshly read row from a separate connection, after commit.
            return await GetFeePlanByIdAsync(id);
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Disables a fee-plan by setting IsActive = 0 rather than hard-deleting it.
    /// Tuition contracts and payment history reference FeePlanID for audit reporting;
    /// a hard DELETE would break those reports if the plan ever had a contract.
    /// </summary>
    public async Task<DeleteFeePlanResult?> DeleteFeePlanAsync(int id)
    { 
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            // Block if the plan's academic year is closed. Disabling a plan
            // changes the ledger the same way deleting it would.
            await using (var getYearCmd = connection.CreateCommand(
                "SELECT AcademicYearID FROM FeePlan WHERE FeePlanID=@id",
                transaction))
            {
                getYearCmd.Parameters.AddWithValue("@id", id);
                var yearId = Convert.ToInt32(await getYearCmd.ExecuteScalarAsync());
                if (yearId > 0)
                    await EnsureYearNotClosedAsync(connection, transaction, yearId);
            }

            // Count contracts that reference this plan (not used for blocking,
            // just to include the count in the audit summary).
            await using var count = connection.CreateCommand(
                "SELECT COUNT(*) FROM TuitionContract WHERE FeePlanID = @id",
                transaction);
            count.Parameters.AddWithValue("@id", id);
            var contractCount = Convert.ToInt32(await count.ExecuteScalarAsync());

            await using var disable = connection.CreateCommand(
                """
                       UPDATE FeePlan
                       SET  IsActive = 0
                       WHERE FeePlanID = @id;
                       """,
                transaction);
            disable.Parameters.AddWithValue("@id", id);
            // Only the flag changes. Contracts keep their FeePlanID, and the plan still appears in
            // GetFeePlansAsync with IsActive false.
            await disable.ExecuteNonQueryAsync();
            await transaction.CommitAsync();
            await auditLog.SafeLogAsync(
                "FeePlan_Disabled",
                "FeePlan",
                id.ToString(),
                notes: $"غیرفعال‌سازی دوره شهریه {id}؛ تعداد قراردادهای مرتبط: {contractCount}.");

            return new DeleteFeePlanResult("disabled",
                "دوره غیرفعال شد. قراردادهای شهریه و سوابق پرداخت مرتبط حفظ خواهند شد.");
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

    /// <summary>
    /// Uses its own connection, so it sees only committed data. The create and update paths call it
    /// after CommitAsync for that reason. An id with no row throws.
    /// </summary>
    private async Task<FeePlanListItem> GetFeePlanByIdAsync(int id)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand(
            """
            SELECT FeePlanID,
                   AcademicYearID,
                   (SELECT AcademicYearName FROM FeeAcademicYear WHERE AcademicYearID=f.AcademicYearID LIMIT 1) AS AcademicYearName,
            StartDate,
                   StageID,
                   (SELECT StageName FROM GradeLevel WHERE StageID=f.StageID LIMIT 1) AS StageName,
                   GradeID,
                   (SELECT GradeName FROM FeeGrade WHERE GradeID=f.GradeID LIMIT 1) AS GradeName,
                   PlanName,
                   IsDefault,
                   IsActive,
                   (SELECT li.Amount FROM FeePlanLine li WHERE li.FeePlanID=f.FeePlanID ORDER BY FeePlanLineID LIMIT 1) AS Amount,
                   (SELECT li.InstallmentCount FROM FeePlanLine li WHERE li.FeePlanID=f.FeePlanID ORDER BY FeePlanLineID LIMIT 1) AS InstallmentCount,
                   (SELECT li.DuePolicy FROM FeePlanLine li WHERE li.FeePlanID=f.FeePlanID ORDER BY FeePlanLineID LIMIT 1) AS DuePolicy,
                   COALESCE((SELECT COUNT(*) FROM TuitionContract c WHERE c.FeePlanID=f.FeePlanID), 0) AS ContractCount,
                   COALESCE((SELECT COUNT(*) FROM TuitionFeeInvoice i WHERE i.FeePlanID=f.FeePlanID AND i.Status <> 'Cancelled'), 0) AS InvoiceCount
            FROM FeePlan f
            WHERE FeePlanID=@id;
            """);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            throw new InvalidOperationException("دوره شهریه پس از ایجاد یافت نشد.");
        return ReadFeePlan(reader);
    }

    /// <summary>
    /// StartDate, StageID and GradeID become null when the column is NULL. IsDefault and IsActive
    /// are true only when the stored value is exactly 1.
    /// </summary>
    private static FeePlanListItem ReadFeePlan(DbDataReader reader) =>
        new(DbRows.Int(reader, "FeePlanID"),
            DbRows.Int(reader, "AcademicYearID"),
            DbRows.Text(reader, "AcademicYearName"),
            reader.IsDBNull(reader.GetOrdinal("StartDate")) ? null : DbRows.DateVal(reader, "StartDate"),
            reader.IsDBNull(reader.GetOrdinal("StageID")) ? null : DbRows.Int(reader, "StageID"),
            DbRows.Text(reader, "StageName"),
            reader.IsDBNull(reader.GetOrdinal("GradeID")) ? null : DbRows.Int(reader, "GradeID"),
            DbRows.Text(reader, "GradeName"),
            DbRows.Text(reader, "PlanName"),
            DbRows.Int(reader, "IsDefault") == 1,
            DbRows.Int(reader, "IsActive") == 1,
            DbRows.Decimal(reader, "Amount"),
            DbRows.Int(reader, "InstallmentCount"),
            DbRows.Text(reader, "DuePolicy"),
            DbRows.Int(reader, "ContractCount"),
            DbRows.Int(reader, "ContractCount"));

    /// <summary>
    /// Purely in-memory checks that throw InvalidOperationException on the first failure. For
    /// example, a request with Amount 0, or with both StageID and GradeID null, is rejected here,
    /// while one with only StageID set passes the scope check.
    /// </summary>
    private static void Validate(SaveFeePlanRequest request)
    {
        if (request.AcademicYearID <= 0)
            throw new InvalidOperationException("سال تحصیلی معتبر نیست.");
        if (!request.StartDate.HasValue)
            throw new InvalidOperationException("تاریخ شروع دوره الزامی است. این تاریخ مبنای تعیین موعد قبض و بدهکاری است.");
        if (string.IsNullOrWhiteSpace(request.PlanName))
            throw new InvalidOperationException("نام طرح شهریه الزامی است.");
        if (request.Amount <= 0)
            throw new InvalidOperationException("مبلغ شهریه باید بزرگ‌تر از صفر باشد.");
        if (request.InstallmentCount <= 0)
            throw new InvalidOperationException("تعداد قسط باید حداقل ۱ باشد.");
        if (!request.StageID.HasValue && !request.GradeID.HasValue)
            throw new InvalidOperationException("مقطع یا پایه هدف طرح شهریه الزامی است.");
    }

    private static void FillPlanParameters(DbCommand command, SaveFeePlanRequest request)
    {
        command.Parameters.AddWithValue("@year", request.AcademicYearID);
        command.Parameters.AddWithValue("@start", request.StartDate?.Date is { } d ? d : DBNull.Value);
        command.Parameters.AddWithValue("@stage", request.StageID is null ? DBNull.Value : request.StageID);
        command.Parameters.AddWithValue("@grade", request.GradeID is null ? DBNull.Value : request.GradeID);
        command.Parameters.AddWithValue("@name", request.PlanName.Trim());
        command.Parameters.AddWithValue("@isDefault", request.IsDefault ? 1 : 0);
        command.Parameters.AddWithValue("@isActive", request.IsActive ? 1 : 0);
    }

    /// <summary>
    /// Writes the single line for a plan. The fee item id comes from GetDefaultFeeItemIdAsync, and
    /// all other values come straight from the request.
    /// </summary>
    private static async Task InsertPlanLineAsync(DbConnection connection, DbTransaction transaction, int planId,
        int feeItemId, SaveFeePlanRequest request)
    {
        await using var insertLine = connection.CreateCommand(
            """
            INSERT INTO FeePlanLine
            (FeePlanID,FeeItemID,Amount,InstallmentCount,DuePolicy)
            VALUES
            (@plan,@item,@amount,@count,@due);
            """,
            transaction);
        insertLine.Parameters.AddWithValue("@plan", planId);
        insertLine.Parameters.AddWithValue("@item", feeItemId);
        insertLine.Parameters.AddWithValue("@amount", request.Amount);
        insertLine.Parameters.AddWithValue("@count", request.InstallmentCount);
        // A null, empty or whitespace DuePolicy falls back to AppConstants.DefaultDuePolicy; any
        // other value is stored trimmed.
        insertLine.Parameters.AddWithValue("@due", string.IsNullOrWhiteSpace(request.DuePolicy) ? AppConstants.DefaultDuePolicy : request.DuePolicy.Trim());
        await insertLine.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Only GradeID is looked up here. It is rejected when FeeGrade has no such row or the row's
    /// GradeLevelID is NULL. StageID is not checked against any table.
    /// </summary>
    private static async Task ValidateScopeAsync(DbConnection connection, DbTransaction transaction, SaveFeePlanRequest request)
    {
        if (request.GradeID.HasValue)
        {
            await using var command = connection.CreateCommand("SELECT GradeLevelID FROM FeeGrade WHERE GradeID=@grade;", transaction);
            command.Parameters.AddWithValue("@grade", request.GradeID);
            if (await command.ExecuteScalarAsync() is null or DBNull)
                throw new InvalidOperationException("پایه انتخاب‌شده معتبر نیست.");
        }
    }

    /// <summary>
    /// Always picks the FeeItem with the lowest id. When the table is empty the scalar is null, and
    /// the method throws instead of returning 0.
    /// </summary>
    private static async Task<int> GetDefaultFeeItemIdAsync(DbConnection connection, DbTransaction transaction)
    {
        await using var command = connection.CreateCommand(
            "SELECT FeeItemID FROM FeeItem ORDER BY FeeItemID LIMIT 1;",
            transaction);
        return await command.ExecuteScalarAsync() is var id and not null and not DBNull
            ? Convert.ToInt32(id)
            : throw new InvalidOperationException("هیچ آیتم پولی تعریف نشده است.");
    }

    /// <summary>
    /// The allowed decimal count is read inside the transaction. The error text depends on it: one
    /// message for a currency with no decimals, and one naming the maximum otherwise.
    /// </summary>
    private static async Task EnsureAmountFitsCurrencyAsync(DbConnection connection, DbTransaction transaction, decimal amount)
    {
        var decimals = await BaseCurrency.DecimalsAsync(connection, transaction);
        if (!BaseCurrency.FitsDecimals(amount, decimals))
            throw new InvalidOperationException(decimals == 0
                ? "مبلغ باید عدد صحیح بدون رقم اعشار باشد چون واحد پول فاقد اعشار است."
                : $"حداکثر {decimals} رقم اعشار مجاز است.");
    }

    /// <summary>
    /// Throws only when the year row exists and IsClosed is exactly 1. An unknown year id passes
    /// silently here; EnsureStartDateWithinYearAsync is what rejects it on the create and update
    /// paths.
    /// </summary>
    private static async Task EnsureYearNotClosedAsync(DbConnection connection, DbTransaction transaction, int academicYearId)
    {
        await using var command = connection.CreateCommand(
            "SELECT AcademicYearName,IsClosed FROM FeeAcademicYear WHERE AcademicYearID=@id LIMIT 1;",
            transaction);
        command.Parameters.AddWithValue("@id", academicYearId);
        await using var reader = await command.ExecuteReaderAsync();
        if (await reader.ReadAsync() && DbRows.Int(reader, "IsClosed") == 1)
        {
            var yearName = DbRows.Text(reader, "AcademicYearName");
            // The reader is closed before throwing, so the connection has no open reader when the
            // caller's catch block issues RollbackAsync.
            await reader.CloseAsync();
            throw new InvalidOperationException($"سال تحصیلی {yearName} بسته شده و تغییر طرح شهریه در آن مجاز نیست.");
        }
        await reader.CloseAsync();
    }

    /// <summary>
    /// Unlike the closed-year check, a missing year row throws here. Both bounds are inclusive and
    /// compared by date only, and a NULL bound leaves that side open. A start equal to EndDate
    /// passes; one day later fails.
    /// </summary>
    private static async Task EnsureStartDateWithinYearAsync(DbConnection connection, DbTransaction transaction, int academicYearId, DateTime startDate)
    {
        await using var command = connection.CreateCommand(
            "SELECT AcademicYearName,StartDate,EndDate FROM FeeAcademicYear WHERE AcademicYearID=@id LIMIT 1;",
            transaction);
        command.Parameters.AddWithValue("@id", academicYearId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            throw new InvalidOperationException("سال تحصیلی انتخاب‌شده یافت نشد.");
        var yearStart = reader.IsDBNull(reader.GetOrdinal("StartDate")) ? (DateTime?)null : DbRows.DateVal(reader, "StartDate");
        var yearEnd = reader.IsDBNull(reader.GetOrdinal("EndDate")) ? (DateTime?)null : DbRows.DateVal(reader, "EndDate");
        var yearName = DbRows.Text(reader, "AcademicYearName");
        if ((yearStart.HasValue && startDate.Date < yearStart.Value.Date) ||
            (yearEnd.HasValue && startDate.Date > yearEnd.Value.Date))
        {
            throw new InvalidOperationException($"تاریخ شروع باید داخل بازه سال تحصیلی {yearName} باشد.");
        }
    }
}
