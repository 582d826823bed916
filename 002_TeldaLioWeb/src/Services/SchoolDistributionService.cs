/*
 * Manages school item distribution plans in MySQL: each plan is a header plus per-student item
 * lines, and the service also executes a plan for students and reports what each student has
 * received. SavePlanAsync checks the request with ValidatePlanAsync, then writes the header and
 * items in one transaction. GetPlanAsync reads a plan back, and ExecuteDistributionAsync, the
 * report and the eligible-student list each call it first to get limits and items. Executing a
 * plan runs one transaction per student: it locks the student, counts earlier distributions,
 * writes a sale invoice through InvoiceService, then records an itemdistribution header with its
 * lines. Each database method opens and disposes its own connection from the factory.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Holds no state besides the connection factory and the invoice service, and every call works on
/// connections it opens and disposes itself.
/// </summary>
public sealed class SchoolDistributionService
{
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Used only by ExecuteDistributionAsync, which writes the sale invoice inside the per-student
    /// transaction.
    /// </summary>
    private readonly InvoiceService _invoiceService;

    public SchoolDistributionService(MelroliaConnectionFactory db, InvoiceService invoiceService)
    {
        _db = db;
        _invoiceService = invoiceService;
    }

    // ── Read ──────────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<DistributionPlanListItem>> GetPlansAsync(int? yearId = null, bool? activeOnly = true)
    {
        // Lists plan headers, newest first, each with an item count and a usage count taken from
        // correlated subqueries on the item and distribution tables.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        
        cmd.CommandText = """
            SELECT dp.DistributionPlanID, dp.PlanName, dp.AcademicYearID, dp.PlanType, dp.DistributionMode,
                   dp.MaxDistributions, dp.AlertOnExceed, dp.DefaultStoreID, st.StoreName AS DefaultStoreName,
                   dp.AppliesTo, dp.IsActive,
                   ay.YearName,
                   (SELECT COUNT(1) FROM schoolitemdistributionplanitem i WHERE i.DistributionPlanID = dp.DistributionPlanID) AS ItemCount,
                   (SELECT COUNT(1) FROM itemdistribution di WHERE di.DistributionPlanID = dp.DistributionPlanID) AS UsageCount,
                   dp.CreateDate
            FROM schoolitemdistributionplan dp
            LEFT JOIN schoolacademicyear ay ON ay.AcademicYearID = dp.AcademicYearID
            LEFT JOIN schoolstore st ON st.StoreID = dp.DefaultStoreID
        """;
        
        // WHERE 1=1 lets each optional filter be appended as an AND clause without tracking
        // whether it is the first one.
        var where = " WHERE 1=1";
        if (yearId.HasValue) { where += " AND dp.AcademicYearID = @YearID"; }
        // activeOnly == true is false for both null and false, so passing either one also lists
        // inactive plans.
        if (activeOnly == true) { where += " AND dp.IsActive = 1"; }
        cmd.CommandText += where + " ORDER BY dp.CreateDate DESC";

        // @YearID is added only when the year clause is in the SQL, and the active filter needs no
        // parameter.
        if (yearId.HasValue) { cmd.Parameters.AddWithValue("@YearID", yearId.Value); }

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<DistributionPlanListItem>();
        while (await r.ReadAsync())
        {
            // DefaultStoreID can be null because the store join is LEFT. The flag columns become
            // bools by comparing with 1, so any other value reads as false.
            list.Add(new DistributionPlanListItem(
                DbRows.Int(r, "DistributionPlanID"),
                DbRows.Text(r, "PlanName"),
                DbRows.Int(r, "AcademicYearID"),
                DbRows.Text(r, "YearName"),
                DbRows.Text(r, "PlanType"),
                DbRows.Text(r, "DistributionMode"),
                DbRows.Int(r, "MaxDistributions"),
                DbRows.Int(r, "AlertOnExceed") == 1,
                r.IsDBNull(r.GetOrdinal("DefaultStoreID")) ? null : DbRows.Int(r, "DefaultStoreID"),
                DbRows.Text(r, "DefaultStoreName"),
                DbRows.Text(r, "AppliesTo"),
                DbRows.Int(r, "IsActive") == 1,
                DbRows.Int(r, "ItemCount"),
                DbRows.Int(r, "UsageCount"),
                DbRows.DateVal(r, "CreateDate")));
        }
        return list;
    }

    /// <summary>
    /// Loads one plan header and then its items, running both queries on the same connection.
    /// </summary>
    public async Task<DistributionPlanDetail?> GetPlanAsync(int planId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        DistributionPlanDetail? plan;
        // This scoped using closes the first reader before the items query starts, because a MySQL
        // connection can have only one open reader at a time.
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT dp.DistributionPlanID, dp.PlanName, dp.AcademicYearID,
                       dp.PlanType, dp.DistributionMode,
                       dp.MaxDistributions, dp.AlertOnExceed, dp.RevenueAccID,
                       cr.AccountName AS RevAccName,
                       dp.DefaultStoreID, st.StoreName AS DefaultStoreName, dp.DefaultCashBoxID,
                       dp.AppliesTo, dp.GradeIDs, dp.SectionIDs,
                       dp.Notes, dp.IsActive
                FROM schoolitemdistributionplan dp
                LEFT JOIN chartofaccounts cr ON cr.AccountID = dp.RevenueAccID
                LEFT JOIN schoolstore st ON st.StoreID = dp.DefaultStoreID
                WHERE dp.DistributionPlanID = @ID
                """;
            cmd.Parameters.AddWithValue("@ID", planId);
            await using var r = await cmd.ExecuteReaderAsync();
            // When there is no plan row the method returns null and skips the items query.
            if (!await r.ReadAsync()) { return null; }
            // The item list starts empty and is filled in by the with-expression at the end.
            plan = new DistributionPlanDetail(
                DbRows.Int(r, "DistributionPlanID"), DbRows.Text(r, "PlanName"), DbRows.Int(r, "AcademicYearID"),
                DbRows.Text(r, "PlanType"), DbRows.Text(r, "DistributionMode"),
                DbRows.Int(r, "MaxDistributions"), DbRows.Int(r, "AlertOnExceed") == 1,
                r.IsDBNull(r.GetOrdinal("RevenueAccID")) ? null : DbRows.Int(r, "RevenueAccID"),
                DbRows.Text(r, "RevAccName"),
                r.IsDBNull(r.GetOrdinal("DefaultStoreID")) ? null : DbRows.Int(r, "DefaultStoreID"),
                DbRows.Text(r, "DefaultStoreName"),
                r.IsDBNull(r.GetOrdinal("DefaultCashBoxID")) ? null : DbRows.Int(r, "DefaultCashBoxID"),
                DbRows.Text(r, "AppliesTo"),
                r.IsDBNull(r.GetOrdinal("GradeIDs")) ? null : DbRows.Text(r, "GradeIDs"),
                r.IsDBNull(r.GetOrdinal("SectionIDs")) ? null : DbRows.Text(r, "SectionIDs"),
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
                DbRows.Int(r, "IsActive") == 1, []);
        }

        var items = new List<DistributionPlanItemDto>();
        await using (var cmd = conn.CreateCommand())
        {
            // The inner joins to the unit and item master leave out any plan item whose unit or
            // item row no longer exists.
            cmd.CommandText = """
                SELECT pi.DistributionPlanItemID, iu.ItemID, pi.ItemUnitID,
                       it.ItemCode, it.ItemName, iu.UnitName, pi.QtyPerStudent, pi.UnitPrice,
                       pi.DisplayName, pi.StoreID, st.StoreName, pi.LineNo
                FROM schoolitemdistributionplanitem pi
                JOIN schemaitemunit iu ON iu.ItemUnitID = pi.ItemUnitID
                JOIN itemmaster it ON it.ItemID = iu.ItemID
                LEFT JOIN schoolstore st ON st.StoreID = pi.StoreID
                WHERE pi.DistributionPlanID = @ID ORDER BY pi.LineNo
                """;
            cmd.Parameters.AddWithValue("@ID", planId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // The fifth argument is null here. Items come back in LineNo order, which
                // SavePlanAsync numbers from 1.
                items.Add(new DistributionPlanItemDto(
                    DbRows.Int(r, "DistributionPlanItemID"), DbRows.Int(r, "ItemUnitID"),
                    DbRows.Text(r, "ItemName"),
                    r.IsDBNull(r.GetOrdinal("UnitName")) ? null : DbRows.Text(r, "UnitName"), null,
                    DbRows.Decimal(r, "QtyPerStudent"), DbRows.Decimal(r, "UnitPrice"),
                    r.IsDBNull(r.GetOrdinal("DisplayName")) ? null : DbRows.Text(r, "DisplayName"),
                    r.IsDBNull(r.GetOrdinal("StoreID")) ? null : DbRows.Int(r, "StoreID"),
                    DbRows.Text(r, "StoreName"),
                    DbRows.Int(r, "LineNo")));
            }
        }

        // plan is definitely assigned here, because the missing-row case has already returned.
        return plan with { Items = items };
    }

    // ── Write ─────────────────────────────────────────────────────────────────

    public async Task<int> SavePlanAsync(int? planId, SaveDistributionPlanRequest req, int userId)
    {
        // Validation runs before the transaction opens, so a rejected request writes nothing. A
        // null planId inserts a new plan; otherwise the existing plan is updated and its items
        // replaced. Returns the plan's ID.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await ValidatePlanAsync(conn, req);

        // The header and items are committed together. The catch rolls back and rethrows, so a
        // failure on any item leaves the stored plan as it was.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            int id;
            if (planId is null)
            {
                await using var ins = conn.CreateCommand();
                ins.CommandText = """
                    INSERT INTO schoolitemdistributionplan
                        (PlanName, AcademicYearID, PlanType, DistributionMode,
                         MaxDistributions, AlertOnExceed, RevenueAccID,
                         DefaultStoreID, DefaultCashBoxID,
                         AppliesTo, GradeIDs, SectionIDs,
                         Notes, IsActive, CreatedBy, CreateDate)
                    VALUES (@Name,@YearID,@Type,@Mode,@Max,@Alert,@RevAcc,@StoreID,@CashID,@Applies,@GradeID,@SectionID,@Notes,@Active,@UserID,NOW())
                """;
                SetPlanParams(ins, req, userId);
                ins.Transaction = tx;
                await ins.ExecuteNonQueryAsync();
                // LAST_INSERT_ID is per connection, so it must run on this same connection and
                // transaction right after the insert to return the new plan's ID.
                id = Convert.ToInt32(await conn.CreateCommand("SELECT LAST_INSERT_ID()", tx).ExecuteScalarAsync());
            }
            else
            {
                id = planId.Value;
                await using var upd = conn.CreateCommand();
                // CreatedBy and CreateDate are not part of the update, so they keep the values
                // written at insert time.
                upd.CommandText = """
                    UPDATE schoolitemdistributionplan SET PlanName=@Name,AcademicYearID=@YearID,
                        PlanType=@Type,MaxDistributions=@Max,AlertOnExceed=@Alert,
                        DistributionMode=@Mode,
                        RevenueAccID=@RevAcc,DefaultStoreID=@StoreID,DefaultCashBoxID=@CashID,AppliesTo=@Applies,
                        GradeIDs=@GradeID,SectionIDs=@SectionID,Notes=@Notes,IsActive=@Active,UpdatedBy=@UserID
                    WHERE DistributionPlanID=@ID
                """;
                // SetPlanParams adds the same named parameters for both insert and update. @ID is
                // added here only because the update needs it.
                SetPlanParams(upd, req, userId);
                upd.Parameters.AddWithValue("@ID", id);
                upd.Transaction = tx;
                await upd.ExecuteNonQueryAsync();

                // Replace items
                await using var del = conn.CreateCommand();
                // Items are not compared one by one. All existing item rows are deleted, and the
                // request's items are inserted again below.
                del.CommandText = "DELETE FROM schoolitemdistributionplanitem WHERE DistributionPlanID=@ID";
                del.Parameters.AddWithValue("@ID", id);
                del.Transaction = tx;
                await del.ExecuteNonQueryAsync();
            }

            // Insert items
            int lineNo = 1;
            // lineNo starts at 1 and goes up per item in request order, so three items get 1, 2
            // and 3, the same row numbers ValidatePlanAsync uses in its messages.
            foreach (var it in req.Items)
            {
                await using var itc = conn.CreateCommand();
                itc.CommandText = """
                    INSERT INTO schoolitemdistributionplanitem
                        (DistributionPlanID, ItemUnitID, QtyPerStudent, UnitPrice,
                         DisplayName, StoreID, LineNo)
                    VALUES (@PlanID,@UnitID,@Qty,@Price,@DisplayName,@StoreID,@LineNo)
                """;
                itc.Parameters.AddWithValue("@PlanID", id);
                itc.Parameters.AddWithValue("@UnitID", it.ItemUnitID);
                itc.Parameters.AddWithValue("@Qty", it.QtyPerStudent);
                itc.Parameters.AddWithValue("@Price", it.UnitPrice);
                // DisplayName and StoreID go in as DBNull when null. A null StoreID makes
                // execution fall back to the plan's default store.
                itc.Parameters.AddWithValue("@DisplayName", (object?)it.DisplayName ?? DBNull.Value);
                itc.Parameters.AddWithValue("@StoreID", (object?)it.StoreID ?? DBNull.Value);
                itc.Parameters.AddWithValue("@LineNo", lineNo++);
                itc.Transaction = tx;
                await itc.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
            return id;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Throws InvalidOperationException at the first problem found. It checks the header fields
    /// first, then each item in order, with a 1-based row number in the message. Runs on the
    /// caller's open connection, outside any transaction.
    /// </summary>
    private static async Task ValidatePlanAsync(System.Data.Common.DbConnection conn, SaveDistributionPlanRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.PlanName))
        {
            throw new InvalidOperationException("نام طرح الزامی است.");
        }

        // A null mode becomes an empty string, which is not a key of GetDistributionModes, so only
        // Sale or Free pass.
        if (!GetDistributionModes().ContainsKey(req.DistributionMode ?? ""))
        {
            throw new InvalidOperationException("حالت توزیع نامعتبر است.");
        }

        // At least 1 is required because execution and the reports compare each student's
        // distribution count against this limit.
        if (req.MaxDistributions < 1)
        {
            throw new InvalidOperationException("حداقل تعداد مجاز توزیع کالا باید بزرگ‌تر از صفر باشد.");
        }

        if (req.Items is null || req.Items.Count <= 0)
        {
            throw new InvalidOperationException("حداقل یک کالا برای طرح توزیع الزامی است.");
        }

        // The base currency's decimal count is read once and reused for every row.
        var decimals = await BaseCurrency.DecimalsAsync(conn);
        var lineNo = 0;
        foreach (var it in req.Items)
        {
            lineNo++;
            // Quantities must be positive, but prices may be zero, so a line can carry no charge.
            if (it.QtyPerStudent <= 0)
            {
                throw new InvalidOperationException($"ردیف {lineNo}: تعداد باید بزرگ‌تر از صفر باشد.");
            }
            if (it.UnitPrice < 0)
            {
                throw new InvalidOperationException($"ردیف {lineNo}: قیمت نمی‌تواند منفی باشد.");
            }
            // The line total is quantity times unit price rounded to 7 places, checked against the
            // base currency decimals. Execution records the same product as LineAmount and sums it
            // into TotalAmount.
            if (!BaseCurrency.FitsDecimals(Math.Round(it.QtyPerStudent * it.UnitPrice, 7), decimals))
            {
                throw new InvalidOperationException(BaseCurrency.DecimalsMessage(
                    $"ردیف {lineNo}: مبلغ کل بیش از دقت ارز پایه است.", decimals));
            }

            await using (var checkItem = conn.CreateCommand())
            {
                // COUNT(1) shows whether the unit exists, and the SUM counts serial- or
                // batch-tracked rows. Tracked units are rejected because a plan line carries only
                // one fixed unit price.
                checkItem.CommandText = """
                    SELECT COUNT(1),
                           SUM(CASE WHEN IsSerialTracked = 1 OR IsBatchTracked = 1 THEN 1 ELSE 0 END)
                    FROM schemaitemunit
                    WHERE ItemUnitID=@UnitID
                    """;
                checkItem.Parameters.AddWithValue("@UnitID", it.ItemUnitID);
                await using var ir = await checkItem.ExecuteReaderAsync();
                if (!await ir.ReadAsync())
                {
                    throw new InvalidOperationException($"ردیف {lineNo}: واحد کالا یافت نشد.");
                }
                // The count is checked before the sum because, with no matching row, the SUM is
                // NULL, and Convert.ToInt32 cannot convert DBNull.
                if (Convert.ToInt32(ir.GetValue(0)) == 0)
                {
                    throw new InvalidOperationException($"ردیف {lineNo}: واحد کالا معتبر نیست.");
                }
                if (Convert.ToInt32(ir.GetValue(1)) == 1)
                {
                    throw new InvalidOperationException(
                        $"ردیف {lineNo} دارای سریال یا سری ساخت است و نمی‌تواند با قیمت واحد ثابت در طرح توزیع ذخیره شود.");
                }
            }

            // The row's own store wins and the plan default is the fallback, the same choice
            // execution makes for invoice lines. For example, StoreID null with DefaultStoreID 4
            // checks store 4.
            var storeId = it.StoreID ?? req.DefaultStoreID;
            if (storeId is null || storeId <= 0)
            {
                throw new InvalidOperationException($"ردیف {lineNo} برای خروج انبار نیاز به انبار دارد.");
            }

            // Each row costs up to two queries, so validation time grows with the number of items.
            await using var checkStore = conn.CreateCommand();
            checkStore.CommandText = "SELECT COUNT(1) FROM schoolstore WHERE StoreID=@StoreID";
            checkStore.Parameters.AddWithValue("@StoreID", storeId.Value);
            if (Convert.ToInt32(await checkStore.ExecuteScalarAsync()) == 0)
            {
                throw new InvalidOperationException($"ردیف {lineNo}: انبار انتخاب‌شده نامعتبر است.");
            }
        }
    }

    /// <summary>
    /// Fills the header parameters shared by the insert and update statements, so the names must
    /// match both. Optional IDs and text go in as DBNull, and both flags as 1 or 0.
    /// </summary>
    private static void SetPlanParams(System.Data.Common.DbCommand cmd, SaveDistributionPlanRequest r, int userId)
    {
        cmd.Parameters.AddWithValue("@Name", r.PlanName);
        cmd.Parameters.AddWithValue("@YearID", r.AcademicYearID);
        cmd.Parameters.AddWithValue("@Type", r.PlanType);
        cmd.Parameters.AddWithValue("@Mode", r.DistributionMode);
        cmd.Parameters.AddWithValue("@Max", r.MaxDistributions);
        cmd.Parameters.AddWithValue("@Alert", r.AlertOnExceed ? 1 : 0);
        cmd.Parameters.AddWithValue("@RevAcc", (object?)r.RevenueAccID ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@StoreID", (object?)r.DefaultStoreID ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@CashID", (object?)r.DefaultCashBoxID ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Applies", r.AppliesTo);
        cmd.Parameters.AddWithValue("@GradeID", (object?)r.GradeIDs ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@SectionID", (object?)r.SectionIDs ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Notes", (object?)r.Notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Active", r.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@UserID", userId);
    }

    /// <summary>
    /// Refuses to delete a plan that any itemdistribution row references, so a plan that has been
    /// executed stays with its history.
    /// </summary>
    public async Task DeletePlanAsync(int planId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var chk  = conn.CreateCommand();
        chk.CommandText = "SELECT COUNT(1) FROM itemdistribution WHERE DistributionPlanID=@ID";
        chk.Parameters.AddWithValue("@ID", planId);
        if (Convert.ToInt32(await chk.ExecuteScalarAsync()) > 0)
            throw new InvalidOperationException("این طرح توزیع دارای تاریخچه توزیع است و قابل حذف نمی‌باشد.");

        await using var del = conn.CreateCommand();
        // Item rows are deleted before the header, in one batch of two statements that share @ID.
        del.CommandText = """
            DELETE FROM schoolitemdistributionplanitem WHERE DistributionPlanID=@ID;
            DELETE FROM schoolitemdistributionplan WHERE DistributionPlanID=@ID;
            """;
        del.Parameters.AddWithValue("@ID", planId);
        await del.ExecuteNonQueryAsync();
    }

    // ── Distribution Execution ────────────────────────────────────────────────

    public async Task<ExecuteDistributionResult> ExecuteDistributionAsync(
        ExecuteDistributionRequest req, int userId)
    {
        // Loads the plan once, so every student uses the same items, prices and limits. Outcomes
        // are collected per student instead of stopping at the first problem.
        var plan = await GetPlanAsync(req.PlanID) ?? throw new InvalidOperationException("طرح توزیع یافت نشد.");
        if (plan.Items.Count == 0)
        {
            throw new InvalidOperationException("طرح توزیع هیچ آیتمی ندارد.");
        }

        var alerts    = new List<DistributionAlert>();
        var successes = new List<DistributionSuccess>();
        var failures  = new List<DistributionFailure>();

        // Each student gets a fresh connection and transaction, so one student's commit or failure
        // does not touch the others.
        foreach (var studentId in req.StudentIDs)
        {
            try
            {
                string studentName = "", studentCode = "";
                int? classroomId = null;

                // The connection is opened inside the try, so a connection failure also becomes
                // this student's failure entry.
                await using var conn = _db.CreateConnection();
                await conn.OpenAsync();

                await using (var si = conn.CreateCommand())
                {
                    si.CommandText = "SELECT StudentName,StudentCode,ClassID FROM schoolstudent WHERE StudentID=@ID";
                    si.Parameters.AddWithValue("@ID", studentId);
                    await using var ir = await si.ExecuteReaderAsync();
                    if (!await ir.ReadAsync())
                    {
                        failures.Add(new DistributionFailure(studentId, "", "دانش‌آموز یافت نشد."));
                        // continue leaves the reader's using scope and moves to the next student.
                        // A missing student is recorded as a failure, not thrown.
                        continue;
                    }
                    studentName = DbRows.Text(ir, "StudentName");
                    studentCode = DbRows.Text(ir, "StudentCode");
                    classroomId = ir.IsDBNull(ir.GetOrdinal("ClassID")) ? null : DbRows.Int(ir, "ClassID");
                }

                // A class is required because it is passed into the invoice request.
                if (!classroomId.HasValue)
                {
                    failures.Add(new DistributionFailure(studentId, studentName, "برای دانش‌آموز کلاس ثبت نشده است."));
                    continue;
                }

                // If the archive guard throws, the catch below records the exception as this
                // student's failure.
                await StudentArchiveGuard.EnsureNotArchivedAsync(conn, null, studentId, "ارائه هدیه موفقیت انجام نشده است");

                // Lines whose quantity ends up 0 or less are dropped from both the invoice and the
                // distribution lines.
                var pricedLines = plan.Items
                    .Select(pi =>
                    {
                        // Uses the first override matching this student and plan item. A missing
                        // override, a null DeliveredQty or a null ItemOverrides list leaves the
                        // plan's QtyPerStudent.
                        var ov = req.ItemOverrides?.FirstOrDefault(o => o.StudentID == studentId && o.PlanItemID == pi.PlanItemID);
                        return (Plan: pi, Qty: ov?.DeliveredQty ?? pi.QtyPerStudent);
                    })
                    .Where(x => x.Qty > 0)
                    .ToList();

                // The total always uses plan unit prices, for example 2 × 150 + 1 × 40 = 340, even
                // in Free mode where the invoice lines carry price 0.
                decimal totalAmount = pricedLines
                    .Sum(x => x.Qty * x.Plan.UnitPrice);

                // True when any kept line delivers less than planned, for example plan 3 with
                // override 2. A line overridden to 0 was already dropped, so it does not count.
                var freeInputExists = pricedLines.Any(x => x.Qty < x.Plan.QtyPerStudent);
                // Any mode other than the exact string Sale is handled as free.
                bool isSale = plan.DistributionMode == "Sale";
                string desc = isSale
                    ? $"فروش کالا به دانش‌آموز از طرح {plan.PlanName} - {studentCode}"
                    : $"توزیع کالا به دانش‌آموز از طرح {plan.PlanName} - {studentCode}";
                // A sale-type invoice is built in both modes and only the line prices differ. Each
                // line's store is the item store, then the plan default, then 0.
                var invoiceReq = new SaveInvoiceRequest(
                    InvoiceType.Sale,
                    req.DistributionDate,
                    classroomId,
                    plan.DefaultStoreID,
                    null,
                    null,
                    1,
                    null,
                    0,
                    0,
                    desc,
                    pricedLines.Select(p => new InvoiceLineRequest(
                        p.Plan.ItemUnitID,
                        p.Plan.StoreID ?? plan.DefaultStoreID ?? 0,
                        p.Qty,
                        isSale ? p.Plan.UnitPrice : 0,
                        0,
                        p.Plan.DisplayName,
                        null,
                        null)).ToList(),
                    null,
                    null,
                    null,
                    null);

                // Accounting defaults are resolved on the same connection before the transaction
                // begins.
                invoiceReq = await InvoiceService.ResolveAccountingDefaultsAsync(conn, invoiceReq, userId);
                await using var tx = await conn.BeginTransactionAsync();

                await using var lck = conn.CreateCommand();
                lck.Transaction = tx;
                // Locking the student row first makes concurrent runs for the same student wait
                // here, so they cannot both read the same count and reuse a distribution number.
                lck.CommandText = "SELECT StudentID FROM schoolstudent WHERE StudentID=@ID FOR UPDATE";
                lck.Parameters.AddWithValue("@ID", studentId);
                await lck.ExecuteScalarAsync();

                await using var cnt = conn.CreateCommand();
                cnt.Transaction = tx;
                // Counted under the lock, this is the number of earlier distributions of this plan
                // to this student. It drives both the limit check and the next distribution
                // number.
                cnt.CommandText = """
                    SELECT COUNT(1)
                    FROM itemdistribution
                    WHERE DistributionPlanID=@PlanID
                      AND StudentID=@StudentID
                    FOR UPDATE
                    """;
                cnt.Parameters.AddWithValue("@PlanID", req.PlanID);
                cnt.Parameters.AddWithValue("@StudentID", studentId);
                var lockedDistributionCount = Convert.ToInt32(await cnt.ExecuteScalarAsync());

                // The limit applies only when AlertOnExceed is set. At the limit without
                // IgnoreAlerts, the student gets an alert and is skipped with the transaction
                // never committed; for example, Max 2 with 2 earlier runs is skipped.
                if (plan.AlertOnExceed && lockedDistributionCount >= plan.MaxDistributions && !req.IgnoreAlerts)
                {
                    alerts.Add(new DistributionAlert(studentId, studentName,
                        $"تعداد توزیع این دانش‌آموز {lockedDistributionCount} بار است (حداکثر {plan.MaxDistributions} بار). توزیع متوقف شده است و نیاز به تأیید دستی دارد."));
                    continue;
                }
                // With IgnoreAlerts, the same condition still adds an alert, but the distribution
                // goes ahead.
                if (plan.AlertOnExceed && lockedDistributionCount >= plan.MaxDistributions)
                    alerts.Add(new DistributionAlert(studentId, studentName,
                        $"تعداد توزیع این دانش‌آموز {lockedDistributionCount} از {plan.MaxDistributions} بار مجاز است. به دلیل بازبینی دستی، توزیع ادامه یافت."));

                // The invoice is written inside this transaction, so it is committed or rolled
                // back together with the distribution rows.
                var invoice = await _invoiceService.SaveSaleInvoiceCoreAsync(
                    conn, tx, invoiceReq, userId);
                // The invoice's ID and code are stored on the distribution as its receipt.
                int? receiptId = invoice.InvoiceID;
                var receiptNo = invoice.InvoiceCode;

                await using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                // The insert and SELECT LAST_INSERT_ID run as one batch, so ExecuteScalarAsync
                // returns the new distribution's ID.
                ins.CommandText = """
                    INSERT INTO itemdistribution
                        (DistributionPlanID, StudentID, AcademicYearID,
                         DistributionDate, DistributionNo,
                         ReceiptHeaderID, ReceiptCode,
                         TotalAmount, DistributionMode, AutoReceiptStatus, ReceivedBy,
                         Notes, CreatedBy, CreateDate)
                    VALUES
                        (@PlanID,@StudentID,@YearID,
                         @Date,@No,@RecID,@RecCode,@Total,@Mode,@Status,@RecBy,
                         @Notes,@UserID,NOW());
                    SELECT LAST_INSERT_ID();
                """;
                ins.Parameters.AddWithValue("@PlanID", req.PlanID);
                ins.Parameters.AddWithValue("@StudentID", studentId);
                ins.Parameters.AddWithValue("@YearID", plan.AcademicYearID);
                ins.Parameters.AddWithValue("@Date", req.DistributionDate.Date);
                // Numbers run from 1 per plan and student, so two earlier runs make this one
                // number 3.
                ins.Parameters.AddWithValue("@No", lockedDistributionCount + 1);
                ins.Parameters.AddWithValue("@RecID", (object?)receiptId ?? DBNull.Value);
                ins.Parameters.AddWithValue("@RecCode", (object?)receiptNo ?? DBNull.Value);
                ins.Parameters.AddWithValue("@Total", totalAmount);
                ins.Parameters.AddWithValue("@Mode", plan.DistributionMode);
                // InProgress marks a short delivery on at least one line; otherwise the status is
                // NotRequired.
                ins.Parameters.AddWithValue("@Status", freeInputExists ? "InProgress" : "NotRequired");
                ins.Parameters.AddWithValue("@RecBy", (object?)req.ReceivedBy ?? DBNull.Value);
                ins.Parameters.AddWithValue("@Notes", (object?)req.Notes ?? DBNull.Value);
                ins.Parameters.AddWithValue("@UserID", userId);
                var newDistId = Convert.ToInt32(await ins.ExecuteScalarAsync());
                // Each kept line stores the planned quantity as QtyPrepared and the delivered
                // quantity as QtyDistributed. LineAmount is the delivered quantity times the plan
                // unit price.
                foreach (var p in pricedLines)
                {
                    await using var ci = conn.CreateCommand();
                    ci.Transaction = tx;
                    ci.CommandText = """
                        INSERT INTO itemdistributionline
                            (ItemDistributionID, PlanItemID,
                             ItemUnitID, QtyPrepared, QtyDistributed,
                             UnitPrice, LineAmount)
                        VALUES
                            (@DistID,@PlanItemID,
                             @UnitID,@Prepared,@Qty,@Price,@Total)
                    """;
                    ci.Parameters.AddWithValue("@DistID", newDistId);
                    ci.Parameters.AddWithValue("@PlanItemID", p.Plan.PlanItemID);
                    ci.Parameters.AddWithValue("@UnitID", p.Plan.ItemUnitID);
                    ci.Parameters.AddWithValue("@Prepared", p.Plan.QtyPerStudent);
                    ci.Parameters.AddWithValue("@Qty", p.Qty);
                    ci.Parameters.AddWithValue("@Price", p.Plan.UnitPrice);
                    ci.Parameters.AddWithValue("@Total", p.Qty * p.Plan.UnitPrice);
                    await ci.ExecuteNonQueryAsync();
                }

                // Success is recorded only after the commit. An exception before this point leaves
                // the transaction uncommitted when it is disposed.
                await tx.CommitAsync();
                successes.Add(new DistributionSuccess(studentId, studentName,
                    newDistId, receiptId, receiptNo, totalAmount));
            }
            catch (Exception ex)
            {
                // Any exception becomes a failure entry carrying its message, and the loop
                // continues with the next student.
                failures.Add(new DistributionFailure(studentId, $"شماره {studentId}", ex.Message));
            }
        }

        // The three counts are the sizes of the lists returned alongside them.
        return new ExecuteDistributionResult(successes.Count, failures.Count, alerts.Count,
            alerts, successes, failures);
    }

    // ── Reports ───────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<DistributionReportRow>> GetDistributionReportAsync(
        int planId, int? gradeId = null, int? sectionId = null, string? statusFilter = null)
    {
        // Builds one row per non-archived student, optionally filtered by grade and section,
        // showing that student's history under this plan. Students with no distributions appear as
        // NotStarted. Returns an empty list for an unknown plan.
        var plan = await GetPlanAsync(planId);
        if (plan is null) { return []; }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd  = conn.CreateCommand();

        // The filters are fixed SQL fragments with parameters, so only the bound values vary.
        var gradeFilter   = gradeId.HasValue   ? " AND s.GradeID=@GradeID"     : "";
        var sectionFilter = sectionId.HasValue ? " AND s.SectionID=@SectionID" : "";

        // Correlated subqueries supply each student's count, last date, total and last receipt.
        // The last receipt comes from the newest date, with the higher distribution number
        // breaking ties.
        cmd.CommandText = $"""
            SELECT s.StudentID, s.StudentCode, s.StudentName, s.FullNameEn,
                   sg.GradeName, ss.SectionName,
                   (SELECT COUNT(1) FROM itemdistribution di WHERE di.DistributionPlanID=@PlanID AND di.StudentID=s.StudentID) AS DistCount,
                   (SELECT MAX(di.DistributionDate) FROM itemdistribution di WHERE di.DistributionPlanID=@PlanID AND di.StudentID=s.StudentID) AS LastDate,
                   (SELECT COALESCE(SUM(di.TotalAmount), 0) FROM itemdistribution di WHERE di.DistributionPlanID=@PlanID AND di.StudentID=s.StudentID) AS TotalAmt,
                   (SELECT di.ReceiptCode FROM itemdistribution di WHERE di.DistributionPlanID=@PlanID AND di.StudentID=s.StudentID
                    ORDER BY di.DistributionDate DESC, di.DistributionNo DESC LIMIT 1) AS LastRecCode,
                   NULL AS RevJvID
            FROM schoolstudent s
            LEFT JOIN schoolgrade sg ON sg.GradeID=s.GradeID
            LEFT JOIN schoolsection ss ON ss.SectionID=s.SectionID
            WHERE s.IsArchived=0{gradeFilter}{sectionFilter}
            ORDER BY s.StudentName
            """;

        cmd.Parameters.AddWithValue("@PlanID", planId);
        cmd.Parameters.AddWithValue("@YearID", plan.AcademicYearID);
        if (gradeId.HasValue)   { cmd.Parameters.AddWithValue("@GradeID", gradeId.Value); }
        if (sectionId.HasValue) { cmd.Parameters.AddWithValue("@SectionID", sectionId.Value); }

        await using var r = await cmd.ExecuteReaderAsync();
        var rows = new List<DistributionReportRow>();
        while (await r.ReadAsync())
        {
            var dc = DbRows.Int(r, "DistCount");
            // LastDate is NULL when the student has no distribution for this plan, which gives a
            // null date here.
            var lastDate = r.IsDBNull(r.GetOrdinal("LastDate")) ? (DateTime?)null : DbRows.DateVal(r, "LastDate");

            string status, reason;
            // Status comes from the count against the plan limit. With Max 3, a count of 0 is
            // NotStarted, 1 or 2 is InProgress, and 3 or more is LimitExceeded.
            if (dc == 0)
            {
                status = "NotStarted";
                reason = "هنوز توزیعی انجام نشده است";
            }
            else if (dc < plan.MaxDistributions)
            {
                status = "InProgress";
                reason = $"{dc} از {plan.MaxDistributions} توزیع انجام شده";
            }
            else
            {
                status = "LimitExceeded";
                reason = $"حد مجاز تکمیل: {dc} توزیع انجام شده";
            }

            // statusFilter is matched against these status codes after each row is read, and a
            // null filter keeps every row.
            if (statusFilter is not null && status != statusFilter) { continue; }

            // The final flag is set only when the plan alerts on exceeding and the count has
            // reached the limit.
            rows.Add(new DistributionReportRow(
                DbRows.Int(r, "StudentID"), DbRows.Text(r, "StudentCode"), DbRows.Text(r, "StudentName"),
                r.IsDBNull(r.GetOrdinal("FullNameEn")) ? null : DbRows.Text(r, "FullNameEn"),
                DbRows.Text(r, "GradeName"),
                DbRows.Text(r, "SectionName"),
                dc, status, reason, DbRows.Decimal(r, "TotalAmt"), lastDate,
                r.IsDBNull(r.GetOrdinal("LastRecCode")) ? null : DbRows.Text(r, "LastRecCode"),
                r.IsDBNull(r.GetOrdinal("RevJvID")) ? null : DbRows.Int(r, "RevJvID"),
                plan.AlertOnExceed && dc >= plan.MaxDistributions));
        }
        return rows;
    }

    /// <summary>
    /// Returns a student's distributions, newest first, each with its item lines. The optional year
    /// filter uses the year stored on each distribution.
    /// </summary>
    public async Task<IReadOnlyList<StudentDistributionHistoryRow>> GetStudentHistoryAsync(int studentId, int? yearId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd  = conn.CreateCommand();

        cmd.CommandText = """
            SELECT di.DistributionID, di.DistributionPlanID, dp.PlanName,
                   di.DistributionDate, di.DistributionNo, di.DistributionMode,
                   di.AutoReceiptStatus, di.TotalAmount,
                   di.ReceiptHeaderID, di.ReceiptCode, di.ReceivedBy, di.Notes
            FROM itemdistribution di
            JOIN schoolitemdistributionplan dp ON dp.DistributionPlanID = di.DistributionPlanID
            WHERE di.StudentID = @StudentID
        """;
        // The year clause must come before ORDER BY, so it is appended first.
        if (yearId.HasValue) { cmd.CommandText += " AND di.AcademicYearID = @YearID"; }
        cmd.CommandText += " ORDER BY di.DistributionDate DESC, di.DistributionNo DESC";
        cmd.Parameters.AddWithValue("@StudentID", studentId);
        if (yearId.HasValue) { cmd.Parameters.AddWithValue("@YearID", yearId.Value); }

        // Each row keeps its ID alongside it so the item lines can be attached after the second
        // query.
        var rows = new List<(int DistID, StudentDistributionHistoryRow Row)>();
        // This block closes the reader before the item query runs on the same connection.
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                var did = DbRows.Int(r, "DistributionID");
                rows.Add((did, new StudentDistributionHistoryRow(
                    did, DbRows.Int(r, "DistributionPlanID"), DbRows.Text(r, "PlanName"),
                    DbRows.DateVal(r, "DistributionDate"), DbRows.Int(r, "DistributionNo"),
                    DbRows.Text(r, "DistributionMode"), DbRows.Text(r, "AutoReceiptStatus"),
                    DbRows.Decimal(r, "TotalAmount"),
                    r.IsDBNull(r.GetOrdinal("ReceiptHeaderID")) ? null : DbRows.Int(r, "ReceiptHeaderID"),
                    r.IsDBNull(r.GetOrdinal("ReceiptCode")) ? null : DbRows.Text(r, "ReceiptCode"),
                    r.IsDBNull(r.GetOrdinal("ReceivedBy")) ? null : DbRows.Text(r, "ReceivedBy"),
                    r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
                    [])));
            }
        }

        // The early return avoids building an empty IN () list.
        if (rows.Count == 0) { return []; }

        var itemsByDist = new Dictionary<int, List<DistributionItemDetail>>();
        // The IN list is joined from integer IDs, so it holds only digits and commas. One query
        // then fetches the lines for every distribution at once.
        var inList = string.Join(",", rows.Select(h => h.DistID));
        await using var c2 = conn.CreateCommand();
        c2.CommandText = $"""
            SELECT dil.ItemDistributionID AS DistributionID, it.ItemCode, it.ItemName, iu.UnitName,
                   dil.QtyDistributed, dil.QtyPrepared, dil.UnitPrice
            FROM itemdistributionline dil
            JOIN schemaitemunit iu ON iu.ItemUnitID = dil.ItemUnitID
            JOIN itemmaster it ON it.ItemID = iu.ItemID
            WHERE dil.ItemDistributionID IN ({inList})
        """;
        await using var r2 = await c2.ExecuteReaderAsync();
        while (await r2.ReadAsync())
        {
            var distId = DbRows.Int(r2, "DistributionID");
            // Lines are grouped by distribution ID, and each list is created the first time its ID
            // appears.
            if (!itemsByDist.TryGetValue(distId, out var list))
            {
                itemsByDist[distId] = list = [];
            }
            list.Add(new DistributionItemDetail(
                DbRows.Text(r2, "ItemName"),
                DbRows.Text(r2, "UnitName"),
                DbRows.Decimal(r2, "QtyPrepared"),
                DbRows.Decimal(r2, "QtyDistributed"),
                DbRows.Decimal(r2, "UnitPrice")));
        }

        // Rows keep the header order, and a distribution with no item lines gets an empty list.
        return rows.Select(h => h.Row with { Items = itemsByDist.TryGetValue(h.DistID, out var l) ? l : [] }).ToList();
    }

    // ── Eligible students for execution ───────────────────────────────────────

    public async Task<IReadOnlyList<EligibleStudentDto>> GetEligibleStudentsAsync(
        int planId, int? gradeId = null, int? sectionId = null)
    {
        // Lists non-archived students, optionally filtered by grade and section, with how often
        // each has received this plan. Returns an empty list for an unknown plan.
        var plan = await GetPlanAsync(planId);
        if (plan is null) { return []; }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd  = conn.CreateCommand();

        var gradeFilter   = gradeId.HasValue   ? " AND s.GradeID=@GradeID"     : "";
        var sectionFilter = sectionId.HasValue ? " AND s.SectionID=@SectionID" : "";

        cmd.CommandText = $"""
            SELECT s.StudentID, s.StudentCode, s.StudentName, s.AccountID, sg.GradeName, ss.SectionName, s.GradeID, s.SectionID,
                   (SELECT COUNT(1) FROM itemdistribution di WHERE di.DistributionPlanID=@PlanID AND di.StudentID=s.StudentID) AS DistCount,
                   (SELECT dp.MaxDistributions FROM schoolitemdistributionplan dp WHERE dp.DistributionPlanID=@PlanID) AS MaxDistributions
            FROM schoolstudent s
            LEFT JOIN schoolgrade sg ON sg.GradeID=s.GradeID
            LEFT JOIN schoolsection ss ON ss.SectionID=s.SectionID
            WHERE s.IsArchived=0{gradeFilter}{sectionFilter}
            ORDER BY s.StudentName
        """;
        cmd.Parameters.AddWithValue("@PlanID", planId);
        cmd.Parameters.AddWithValue("@YearID", plan.AcademicYearID);
        if (gradeId.HasValue)   { cmd.Parameters.AddWithValue("@GradeID", gradeId.Value); }
        if (sectionId.HasValue) { cmd.Parameters.AddWithValue("@SectionID", sectionId.Value); }

        await using var r = await cmd.ExecuteReaderAsync();
        var result = new List<EligibleStudentDto>();
        while (await r.ReadAsync())
        {
            // The limit flag uses the loaded plan's values. With Max 2 and AlertOnExceed set, a
            // count of 2 or more is flagged.
            var dc = DbRows.Int(r, "DistCount");
            result.Add(new EligibleStudentDto(
                DbRows.Int(r, "StudentID"), DbRows.Text(r, "StudentCode"), DbRows.Text(r, "StudentName"),
                r.IsDBNull(r.GetOrdinal("AccountID")) ? null : DbRows.Int(r, "AccountID"),
                DbRows.Text(r, "GradeName"),
                DbRows.Text(r, "SectionName"),
                DbRows.Int(r, "GradeID"), DbRows.Int(r, "SectionID"),
                dc,
                plan.AlertOnExceed && dc >= plan.MaxDistributions));
        }
        return result;
    }

    /// <summary>
    /// Builds a new dictionary on each call, mapping plan type codes to display labels.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetPlanTypes() => new Dictionary<string, string>
    {
        ["Uniform"] = "لباس فرم",
        ["Books"]   = "کتاب",
        ["Supplies"]= "لوازم‌التحریر",
        ["Other"]   = "سایر",
    };

    /// <summary>
    /// These are the mode codes ValidatePlanAsync accepts, and only Sale puts prices on invoice
    /// lines during execution. A new dictionary is built on each call.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetDistributionModes() => new Dictionary<string, string>
    {
        ["Sale"]    = "فروش کالا (فاکتور خودکار)",
        ["Free"]    = "هدیه / امانی (بدون فاکتور)",
    };
}
