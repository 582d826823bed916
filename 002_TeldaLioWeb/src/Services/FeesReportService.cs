/*
 * Builds fee reports for a school database by running SQL over fee invoice, payment, student,
 * enrollment and grade tables through connections from MelroliaConnectionFactory. Each public
 * method opens its own connection, runs one or two queries, and returns either rows as column-name
 * dictionaries or typed result records. The receivables report builds one WHERE clause and
 * parameter map in BuildReceivablesWhere and applies it to both a totals query and a paged list
 * query, so the totals and the page cover the same invoices. Several queries treat an invoice
 * stored as 'Unpaid' and past its due date as 'Overdue', either through the EffectiveStatus
 * expression or an inline copy of it. The monthly collection report merges two grouped queries in
 * memory by year, month and grade.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// عمليات التقارير المالية: ذمم القبض، خلاصة الرسوم لكل صف، الإيرادات حسب البند،
/// وأرصدة الطلاب.
/// </summary>
public sealed class FeesReportService
{
    /// <summary>
    /// The factory is the only shared state; every method creates its own connection and disposes
    /// it with await using, so no connection stays open between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    // حالة الفاتورة الفعلية (تأخذ بالاعتبار المهلة)
    private const string EffectiveStatus =
        "(CASE WHEN i.Status = 'Unpaid' AND i.DueDate < CURDATE() THEN 'Overdue' ELSE i.Status END)";

    // EnrollmentID الحالي للطالب (الأحدث)
    private const string CurrentEnrollment =
        @"(SELECT e2.EnrollmentID FROM sch_enrollments e2
  WHERE e2.StudentID = s.StudentID AND e2.EnrollmentStatus IN ('Active','Registered')
  ORDER BY e2.AcademicYearID DESC, e2.EnrollmentID DESC LIMIT 1)";

    public FeesReportService(MelroliaConnectionFactory db) { _db = db; }

    // ============================================================
    // ذمم القبض
    // ============================================================
    public async Task<FeesReceivableResult> GetReceivablesAsync(
        int? gradeId, int? sectionId, int? feeItemId, string? status,
        string? from, string? to, int page = 1, int pageSize = 50)
    {
        // Page numbers below 1 become 1, and pageSize is held to 10..200, so a request for 5 rows
        // gets 10 and a request for 500 gets 200.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 200);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The same clause text and parameter map feed both commands, so the totals describe
        // exactly the rows being paged; the parameters still have to be added to each command
        // separately.
        var (where, parms) = BuildReceivablesWhere(gradeId, sectionId, feeItemId, status, from, to);

        // الإجماليات
        await using var sumCmd = conn.CreateCommand();
        // This uses the same joins as the list query because the grade and section filters refer
        // to the g and sec aliases; invoices without a current enrollment-history row keep null
        // grade and section and are dropped once either filter is set.
        sumCmd.CommandText = @"SELECT
    IFNULL(SUM(i.AmountDue),0),
    IFNULL(SUM(i.DiscountTotal),0),
    IFNULL(SUM(i.TotalPaid),0),
    IFNULL(SUM(i.AmountRemaining),0),
    COUNT(*)
FROM fee_invoices i
INNER JOIN sis_students s       ON s.StudentID       = i.StudentID
LEFT  JOIN sis_enrollment_history eh ON eh.EnrollmentID = i.EnrollmentID AND eh.IsCurrent = 1
LEFT  JOIN sis_grades g    ON g.GradeID    = eh.GradeID
LEFT  JOIN sis_sections sec ON sec.SectionID = eh.SectionID
"
            + where;
        // Copies each name and value from parms onto the command, with null sent as DBNull.
        ApplyParams(sumCmd, parms, gradeId, sectionId, feeItemId, status, from, to);

        decimal totalDue = 0, totalDiscount = 0, totalPaid = 0, totalRemaining = 0;
        int totalRows = 0;
        // The summary reader sits in its own block so it is closed before listCmd runs, since a
        // MySQL connection allows only one open reader at a time.
        await using (var sr = await sumCmd.ExecuteReaderAsync())
        {
            // An aggregate query without GROUP BY returns one row even when nothing matches, so an
            // empty filter yields zero sums through IFNULL and a count of 0.
            if (await sr.ReadAsync())
            {
                totalDue = sr.IsDBNull(0) ? 0m : sr.GetDecimal(0);
                totalDiscount = sr.IsDBNull(1) ? 0m : sr.GetDecimal(1);
                totalPaid = sr.IsDBNull(2) ? 0m : sr.GetDecimal(2);
                totalRemaining = sr.IsDBNull(3) ? 0m : sr.GetDecimal(3);
                totalRows = sr.IsDBNull(4) ? 0 : sr.GetInt32(4);
            }
        }

        // الصفحة الحالية
        await using var listCmd = conn.CreateCommand();
        // Ordering by DueDate and then InvoiceNumber gives a fixed order for LIMIT/OFFSET, so
        // consecutive pages neither repeat nor skip invoices.
        listCmd.CommandText = $@"SELECT
    i.InvoiceID, i.InvoiceNumber, i.IssueDate, i.DueDate,
    {EffectiveStatus} AS EffectiveStatus,
    i.AmountDue, i.DiscountTotal, i.TotalPaid, i.AmountRemaining,
    s.StudentID, s.StudentCode, s.FullName AS StudentName,
    g.GradeID, g.GradeName, sec.SectionID, sec.SectionName
FROM fee_invoices i
INNER JOIN sis_students s       ON s.StudentID       = i.StudentID
LEFT  JOIN sis_enrollment_history eh ON eh.EnrollmentID = i.EnrollmentID AND eh.IsCurrent = 1
LEFT  JOIN sis_grades g    ON g.GradeID    = eh.GradeID
LEFT  JOIN sis_sections sec ON sec.SectionID = eh.SectionID
{where}
ORDER BY i.DueDate ASC, i.InvoiceNumber ASC
LIMIT @Take OFFSET @Skip";
        ApplyParams(listCmd, parms, gradeId, sectionId, feeItemId, status, from, to);
        listCmd.Parameters.AddWithValue("@Take", pageSize);
        // The offset comes from the clamped values: page 3 with pageSize 50 skips 100 rows and
        // returns rows 101 to 150.
        listCmd.Parameters.AddWithValue("@Skip", (page - 1) * pageSize);

        await using var lr = await listCmd.ExecuteReaderAsync();
        var items = new List<object>();
        while (await lr.ReadAsync())
        {
            // Each row becomes a dictionary keyed by column name or alias, with database nulls
            // turned into C# null.
            var dict = new Dictionary<string, object?>();
            for (int i = 0; i < lr.FieldCount; i++)
                dict[lr.GetName(i)] = lr.IsDBNull(i) ? null : lr.GetValue(i);
            items.Add(dict);
        }

        // totalRows is the count of all filtered invoices, not of this page, so callers can work
        // out the number of pages. The summary takes its amounts in the order due, paid,
        // remaining, discount, which differs from the order they were read.
        return new FeesReceivableResult(
            items, totalRows, page, pageSize,
            new FeesReceivableSummary(totalDue, totalPaid, totalRemaining, totalDiscount));
    }

    // ============================================================
    // خلاصة الرسوم حسب الصف
    // ============================================================
    public async Task<IReadOnlyList<object>> GetSummaryByGradeAsync()
    {
        // Starting from sis_grades with LEFT JOINs lists every grade, including grades with no
        // current enrollments or invoices, which come back with zero counts and zero sums.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // Invoices reach a grade only through the current enrollment-history row. OverdueCount
        // counts invoices whose effective status is Overdue, and OpenCount counts Unpaid, Partial
        // or Overdue ones, so an Unpaid invoice due yesterday is counted in both.
        cmd.CommandText = @"SELECT
    g.GradeID, g.GradeName,
    COUNT(DISTINCT i.InvoiceID)         AS InvoiceCount,
    COUNT(DISTINCT i.StudentID)         AS StudentCount,
    IFNULL(SUM(i.AmountDue),0)          AS TotalDue,
    IFNULL(SUM(i.DiscountTotal),0)      AS TotalDiscount,
    IFNULL(SUM(i.TotalPaid),0)          AS TotalPaid,
    IFNULL(SUM(i.AmountRemaining),0)    AS TotalRemaining,
    SUM(CASE WHEN (CASE WHEN i.Status = 'Unpaid' AND i.DueDate < CURDATE() THEN 'Overdue' ELSE i.Status END) IN ('Overdue') THEN 1 ELSE 0 END) AS OverdueCount,
    SUM(CASE WHEN (CASE WHEN i.Status = 'Unpaid' AND i.DueDate < CURDATE() THEN 'Overdue' ELSE i.Status END) IN ('Unpaid','Partial','Overdue') THEN 1 ELSE 0 END) AS OpenCount
FROM sis_grades g
LEFT  JOIN sis_enrollment_history eh ON eh.GradeID = g.GradeID AND eh.IsCurrent = 1
LEFT  JOIN fee_invoices i ON i.EnrollmentID = eh.EnrollmentID
GROUP BY g.GradeID, g.GradeName
ORDER BY g.GradeOrder, g.GradeName";

        // Same row-to-dictionary conversion as ReadRowsAsync.
        await using var r = await cmd.ExecuteReaderAsync();
        var rows = new List<object>();
        while (await r.ReadAsync())
        {
            var dict = new Dictionary<string, object?>();
            for (int i = 0; i < r.FieldCount; i++)
                dict[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(dict);
        }
        return rows;
    }

    // ============================================================
    // الإيرادات حسب البند
    // ============================================================
    public async Task<IReadOnlyList<object>> GetRevenueByFeeAsync(int? yearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // The pd subquery totals payments per invoice first, so joining it adds at most one row
        // for each invoice line. PaidAmount and Outstanding are whole-invoice values added once
        // for each line of this fee item. When @YearId is set, a fee item with no invoices has a
        // NULL EnrollmentID and fails the IN test, so it drops out. FIELD orders categories by
        // their position in the list and returns 0 for an unlisted category, which therefore sorts
        // first.
        cmd.CommandText = @"SELECT
    fi.FeeItemID, fi.ItemName, fi.ItemCode, fi.Category,
    COUNT(DISTINCT i.InvoiceID)        AS InvoiceCount,
    IFNULL(SUM(ii.Quantity * ii.UnitPrice), 0) AS GrossAmount,
    IFNULL(SUM(ii.DiscountAmount),0)  AS DiscountAmount,
    IFNULL(SUM(pd.PaidAmount),0)      AS PaidAmount,
    IFNULL(SUM(i.AmountRemaining ),0) AS Outstanding
FROM fee_items fi
LEFT  JOIN fee_invoice_items ii ON ii.FeeItemID = fi.FeeItemID
LEFT  JOIN fee_invoices      i  ON i.InvoiceID  = ii.InvoiceID
LEFT  JOIN (
    SELECT InvoiceID, SUM(AmountApplied) AS PaidAmount
    FROM fee_payment_details GROUP BY InvoiceID
) pd ON pd.InvoiceID = i.InvoiceID
LEFT  JOIN sis_students s ON s.StudentID = i.StudentID
WHERE (@YearId IS NULL OR i.EnrollmentID IN (SELECT EnrollmentID FROM sis_enrollment_history WHERE AcademicYearID = @YearId))
GROUP BY fi.FeeItemID, fi.ItemName, fi.ItemCode, fi.Category
ORDER BY FIELD(fi.Category,'Tuition','Transport','Feeding','Books','Uniform','Activities','EarlyDismissal','Late','Other'), fi.ItemName";

        // A null year is sent as DBNull, so "@YearId IS NULL" is true and the year filter is
        // switched off.
        cmd.Parameters.AddWithValue("@YearId", yearId ?? (object)DBNull.Value);

        return await ReadRowsAsync(cmd);
    }

    // ============================================================
    // أرصدة الطلاب
    // ============================================================
    public async Task<IReadOnlyList<object>> GetStudentBalancesAsync(int? gradeId, bool debtorsOnly)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // The grade and section come from each student's latest Active or Registered enrollment
        // (highest AcademicYearID, then EnrollmentID), while invoices are joined across all of the
        // student's enrollments. With debtorsOnly, only invoices with AmountRemaining > 0 are
        // summed and students without any drop out. Without it, students with no invoices appear
        // with zero sums, and their NULL SUM sorts last under DESC in MySQL. NextDueDate is the
        // earliest due date among invoices that are still open.
        cmd.CommandText = $@"SELECT
    s.StudentID, s.StudentCode, s.FullName AS StudentName,
    g.GradeID, g.GradeName, sec.SectionID, sec.SectionName,
    COUNT(DISTINCT i.InvoiceID)        AS OpenInvoices,
    IFNULL(SUM(i.AmountDue),0)        AS TotalDue,
    IFNULL(SUM(i.DiscountTotal),0)    AS TotalDiscount,
    IFNULL(SUM(i.TotalPaid),0)        AS TotalPaid,
    IFNULL(SUM(i.AmountRemaining),0)  AS TotalRemaining,
    MIN(CASE WHEN {EffectiveStatus} IN ('Unpaid','Partial','Overdue') THEN i.DueDate END) AS NextDueDate
FROM sis_students s
LEFT  JOIN sis_enrollments enr ON enr.EnrollmentID = (SELECT e2.EnrollmentID FROM sis_enrollments e2 WHERE e2.StudentID = s.StudentID AND e2.EnrollmentStatus IN ('Active','Registered') ORDER BY e2.AcademicYearID DESC, e2.EnrollmentID DESC LIMIT 1)
LEFT  JOIN sis_grades   g   ON g.GradeID   = enr.GradeID
LEFT  JOIN sis_sections sec ON sec.SectionID= enr.SectionID
LEFT  JOIN fee_invoices i   ON i.StudentID  = s.StudentID
WHERE (@GradeId IS NULL OR enr.GradeID = @GradeId)
{(debtorsOnly ? "AND (i.AmountRemaining > 0)" : "")}
GROUP BY s.StudentID, s.StudentCode, s.FullName, g.GradeID, g.GradeName, sec.SectionID, sec.SectionName
ORDER BY SUM(i.AmountRemaining) DESC, s.FullName";

        // A null grade is sent as DBNull, which turns the grade filter off.
        cmd.Parameters.AddWithValue("@GradeId", gradeId ?? (object)DBNull.Value);

        return await ReadRowsAsync(cmd);
    }

    /// <summary>
    /// Reads every row into a dictionary keyed by column name; if two columns share a name, the
    /// later value overwrites the earlier one.
    /// </summary>
    private static async Task<IReadOnlyList<object>> ReadRowsAsync(DbCommand cmd)
    {
        await using var r = await cmd.ExecuteReaderAsync();
        var rows = new List<object>();
        while (await r.ReadAsync())
        {
            var dict = new Dictionary<string, object?>();
            for (int i = 0; i < r.FieldCount; i++)
                dict[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(dict);
        }
        return rows;
    }

    /// <summary>
    /// DBNull.Value is what makes a parameter go to the server as SQL NULL, so each null map value
    /// is replaced with it before the parameter is added.
    /// </summary>
    private static void ApplyParams(DbCommand cmd, Dictionary<string, object?> parms,
        int? gradeId, int? sectionId, int? feeItemId, string? status, string? from, string? to)
    {
        foreach (var (k, v) in parms)
            cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
    }

    // عرض شهري للتحصيل المتوقع مقابل الفعلي لكل صف.
    //  * التقدير = مجموع بنود مطالبات هذا الشهر (بعد الخصم)
    //  * الفعلي  = مجموع تخصيصات سندات القبض لهذا الشهر
    //    (يُحتسب التخصيص ضمن شهر سند القبض لا شهر الفاتورة الأم)
    public async Task<MonthlyCollectionReport> GetMonthlyCollectionAsync(int yearId, int? gradeId)
    {
        // Uses one connection for two sequential queries; each reader is disposed before the next
        // command executes.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // ١) التقدير: من بنود الفاتورة — شهر الفاتورة هو شهر الاستحقاق
        var expectedCmd = conn.CreateCommand();
        // Expected money is grouped by the invoice's issue year and month and by the grade of its
        // enrollment. It is each line's gross minus its discount, and cancelled invoices are
        // excluded. The inner joins drop invoices whose enrollment or grade cannot be found.
        expectedCmd.CommandText = @"
            SELECT YEAR(i.IssueDate)  AS yr,
                   MONTH(i.IssueDate) AS mo,
                   g.GradeID, g.GradeName,
                   SUM(ii.Quantity * ii.UnitPrice - ii.DiscountAmount) AS expected
            FROM fee_invoices i
            INNER JOIN fee_invoice_items ii ON ii.InvoiceID = i.InvoiceID
            INNER JOIN sis_enrollments e ON e.EnrollmentID = i.EnrollmentID
            INNER JOIN sis_grades  g     ON g.GradeID     = e.GradeID
            WHERE i.AcademicYearID = @Y
              AND i.Status <> 'Cancelled'
              AND (@G IS NULL OR g.GradeID = @G)
            GROUP BY YEAR(i.IssueDate), MONTH(i.IssueDate), g.GradeID, g.GradeName";
        expectedCmd.Parameters.AddWithValue("@Y", yearId);
        // A null gradeId disables the "@G IS NULL OR" grade filter.
        expectedCmd.Parameters.AddWithValue("@G", gradeId ?? (object)DBNull.Value);

        // Both maps use the (year, month, grade) tuple as key. gradeNames is filled from both
        // queries, so a grade that only has collections still gets a name.
        var expectedMap = new Dictionary<(int yr, int mo, int gid), decimal>();
        var gradeNames  = new Dictionary<int, string>();
        await using (var r = await expectedCmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                var k = (DbRows.Int(r, "yr"), DbRows.Int(r, "mo"), DbRows.Int(r, "GradeID"));
                // GROUP BY yields each key at most once, so this assignment never overwrites an
                // earlier value.
                expectedMap[k] = DbRows.Decimal(r, "expected");
                gradeNames[DbRows.Int(r, "GradeID")] = DbRows.Text(r, "GradeName");
            }
        }

        // ٢) الفعلي: من تخصيصات سندات القبض — شهر السند هو شهر التحصيل
        var collectedCmd = conn.CreateCommand();
        // Collections are grouped by receipt date, so a payment made in March against a January
        // invoice counts in March. Only the invoice's academic year and grade filter the rows;
        // invoice status is not checked here.
        collectedCmd.CommandText = @"
            SELECT YEAR(rv.ReceiptDate)  AS yr,
                   MONTH(rv.ReceiptDate) AS mo,
                   g.GradeID, g.GradeName,
                   SUM(pd.AmountApplied) AS collected,
                   COUNT(DISTINCT rv.StudentID) AS StudentCount
            FROM fee_payment_details pd
            INNER JOIN fee_payment_vouchers rv ON rv.VoucherID = pd.VoucherID
            INNER JOIN fee_invoices i          ON i.InvoiceID  = pd.InvoiceID
            INNER JOIN sis_enrollments e       ON e.EnrollmentID = i.EnrollmentID
            INNER JOIN sis_grades  g           ON g.GradeID    = e.GradeID
            WHERE i.AcademicYearID = @Y
              AND (@G IS NULL OR g.GradeID = @G)
            GROUP BY YEAR(rv.ReceiptDate), MONTH(rv.ReceiptDate), g.GradeID, g.GradeName";
        collectedCmd.Parameters.AddWithValue("@Y", yearId);
        collectedCmd.Parameters.AddWithValue("@G", gradeId ?? (object)DBNull.Value);

        var collectedMap = new Dictionary<(int yr, int mo, int gid), decimal>();
        // Student counts come only from the collection query, so a month with expected money but
        // no receipts reports 0 students.
        var studentCounts = new Dictionary<(int yr, int mo, int gid), int>();
        await using (var r = await collectedCmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                var k = (DbRows.Int(r, "yr"), DbRows.Int(r, "mo"), DbRows.Int(r, "GradeID"));
                collectedMap[k] = DbRows.Decimal(r, "collected");
                studentCounts[k] = DbRows.Int(r, "StudentCount");
                gradeNames[DbRows.Int(r, "GradeID")] = DbRows.Text(r, "GradeName");
            }
        }

        // ٣) الدمج على مستوى (السنة، الشهر، الصف)
        var keys = expectedMap.Keys.Union(collectedMap.Keys).Distinct().ToList();
        // The keys are the union of both maps, so a month with only expected money or only
        // collections still gets a row; rows are sorted by year, month and then grade.
        var rows = keys
            .OrderBy(k => k.yr).ThenBy(k => k.mo).ThenBy(k => k.gid)
            .Select(k =>
            {
                var exp = expectedMap.GetValueOrDefault(k, 0m);
                var col = collectedMap.GetValueOrDefault(k, 0m);
                var cnt = studentCounts.GetValueOrDefault(k, 0);
                // The percentage is rounded to one decimal: expected 2000 and collected 1500 give
                // 75.0. Expected 0 gives 0 instead of dividing by zero. Collecting more than
                // expected gives over 100 and a negative remaining amount.
                var pct = exp > 0 ? Math.Round(col / exp * 100, 1) : 0m;
                return new MonthlyCollectionRow(
                    k.yr, k.mo, k.gid,
                    gradeNames.GetValueOrDefault(k.gid, ""),
                    exp, col, exp - col, pct, cnt);
            })
            .ToList();

        // Grand totals are summed from the merged rows, so 3000 expected and 2400 collected give
        // an overall 80.0.
        var totalExp = rows.Sum(r => r.Expected);
        var totalCol = rows.Sum(r => r.Collected);
        var overallPct = totalExp > 0 ? Math.Round(totalCol / totalExp * 100, 1) : 0m;

        return new MonthlyCollectionReport(yearId, rows, totalExp, totalCol, totalExp - totalCol, overallPct);
    }

    public async Task<StudentFinancialSummaryResult> GetStudentFinancialSummaryAsync(StudentFinancialSummaryFilter f)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Filter clauses and their parameters are added together, so each placeholder in the
        // clause text has a matching parameter; the filters refer to the derived table t or to the
        // grade alias g.
        var where = new List<string>();
        var cmd = conn.CreateCommand();
        if (f.AcademicYearID is int yrId) { where.Add("t.AcademicYearID = @YearID"); cmd.Parameters.AddWithValue("@YearID", yrId); }
        if (f.StageID is int stId) { where.Add("g.StageID = @StageID"); cmd.Parameters.AddWithValue("@StageID", stId); }
        if (f.GradeID is int grId) { where.Add("t.GradeID = @GradeID"); cmd.Parameters.AddWithValue("@GradeID", grId); }
        if (f.SectionID is int secId) { where.Add("t.SectionID = @SectionID"); cmd.Parameters.AddWithValue("@SectionID", secId); }
        // The query is trimmed and wrapped in wildcards, so "Ali " becomes "%Ali%" and matches
        // either the name or the student code.
        if (!string.IsNullOrWhiteSpace(f.Query)) { where.Add("(t.FullName LIKE @q OR t.StudentCode LIKE @q)"); cmd.Parameters.AddWithValue("@q", "%" + f.Query.Trim() + "%"); }

        // A null ReportType means "all", matching ignores case, and unknown values fall through to
        // the default filter.
        var reportType = (f.ReportType ?? "all").Trim().ToLowerInvariant();
        switch (reportType)
        {
            // debtors requires some balance left; paid requires a zero balance with some payment;
            // overdue requires at least one Unpaid or Overdue invoice past due; the default keeps
            // students with invoices or an amount due.
            case "debtors": where.Add("t.NumberOfInvoices > 0"); where.Add("t.TotalRemaining > 0"); break;
            case "paid": where.Add("t.NumberOfInvoices > 0"); where.Add("t.TotalRemaining = 0"); where.Add("t.TotalAmountPaid > 0"); break;
            case "overdue": where.Add("t.HasOverdue > 0"); break;
            default: where.Add("(t.NumberOfInvoices > 0 OR t.TotalAmountDue > 0)"); break;
        }
        // The switch always adds at least one clause, so the WHERE keyword in the query is never
        // left empty.
        var whereClause = string.Join(" AND ", where);

        // With a year set, enrollments from other years fail the LEFT JOIN and leave null
        // enrollment columns. Their groups have a null AcademicYearID and are removed by the outer
        // year filter.
        var yearJoin = f.AcademicYearID is not null ? " AND e.AcademicYearID = @YearID" : "";

        // The derived table t groups invoices by student and enrollment, so a student with
        // invoices under two enrollments appears as two rows. The overdue amount and count use the
        // stored statuses Unpaid and Overdue with a past due date, so Partial invoices are not
        // counted there. PerformanceTotal and LastPaymentStatus are constant 0 and an empty
        // string.
        cmd.CommandText = $@"SELECT
    t.StudentID, t.StudentCode, t.FullName AS StudentName,
    sy.YearName, sty.StageName, g.GradeID, g.GradeName,
    ss.SectionID, ss.SectionName, t.LastUpdatedDate, t.GuardianName, t.GuardianPhone,
    t.TotalAmountDue, t.TotalDiscount, t.NetFeesDue,
    t.TotalAmountPaid, t.TotalRemaining, t.TotalOverdueAmount,
    t.NumberOfInvoices, t.HasOverdue, t.EarliestDueDate, t.PerformanceTotal, t.LastPaymentStatus
FROM (
  SELECT s.StudentID, s.StudentCode, s.FullName, s.GuardianName, s.GuardianMobile AS GuardianPhone,
         e.EnrollmentID, e.AcademicYearID, e.GradeID, e.SectionID, e.UpdatedAt AS LastUpdatedDate,
         IFNULL(SUM(i.AmountDue),0)                                          AS TotalAmountDue,
         IFNULL(SUM(i.DiscountTotal),0)                                      AS TotalDiscount,
         IFNULL(SUM(i.AmountDue),0) - IFNULL(SUM(i.DiscountTotal),0)         AS NetFeesDue,
         IFNULL(SUM(i.TotalPaid),0)                                          AS TotalAmountPaid,
         IFNULL(SUM(i.AmountRemaining),0)                                     AS TotalRemaining,
         SUM(CASE WHEN i.Status IN ('Unpaid','Overdue') AND i.DueDate < CURDATE() THEN i.AmountRemaining ELSE 0 END) AS TotalOverdueAmount,
         COUNT(DISTINCT i.InvoiceID)                                         AS NumberOfInvoices,
         MIN(i.DueDate)                                                      AS EarliestDueDate,
         SUM(CASE WHEN i.Status IN ('Unpaid','Overdue') AND i.DueDate < CURDATE() THEN 1 ELSE 0 END) AS HasOverdue,
         SUM(CASE WHEN i.Status IN ('Unpaid','Partial','Overdue') THEN 1 ELSE 0 END) AS ActiveOverdue,
         0 AS PerformanceTotal,
         '' AS LastPaymentStatus
  FROM fee_invoices i
  INNER JOIN sis_students s ON s.StudentID = i.StudentID AND s.IsDeleted = 0
  LEFT  JOIN sis_enrollments e ON e.EnrollmentID = i.EnrollmentID{yearJoin}
  GROUP BY s.StudentID, s.StudentCode, s.FullName, s.GuardianName, s.GuardianMobile, e.EnrollmentID, e.AcademicYearID, e.GradeID, e.SectionID, e.UpdatedAt
) t
LEFT  JOIN sis_academic_years sy   ON sy.AcademicYearID = t.AcademicYearID
LEFT  JOIN sis_grades         g    ON g.GradeID          = t.GradeID
LEFT  JOIN sis_sections       ss   ON ss.SectionID       = t.SectionID
LEFT  JOIN sis_stages         sty  ON sty.StageID        = g.StageID
WHERE {whereClause}
ORDER BY g.GradeOrder, ss.SectionName, t.FullName";

        // Totals build up while rows are read, so they always match exactly the rows returned.
        var items = new List<StudentFinancialSummaryItem>();
        decimal sumOrig = 0, sumDisc = 0, sumNet = 0, sumPaid = 0, sumRem = 0, sumOverdue = 0;

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // These reads skip null checks; the IFNULL wrappers keep the sums non-null, and the
            // overdue CASE uses ELSE 0.
            var totalDue    = reader.GetDecimal(reader.GetOrdinal("TotalAmountDue"));
            var discount    = reader.GetDecimal(reader.GetOrdinal("TotalDiscount"));
            var net         = reader.GetDecimal(reader.GetOrdinal("NetFeesDue"));
            var paid        = reader.GetDecimal(reader.GetOrdinal("TotalAmountPaid"));
            var remaining   = reader.GetDecimal(reader.GetOrdinal("TotalRemaining"));
            var overdueAmt  = reader.GetDecimal(reader.GetOrdinal("TotalOverdueAmount"));

            sumOrig    += totalDue;
            sumDisc    += discount;
            sumNet     += net;
            sumPaid    += paid;
            sumRem     += remaining;
            sumOverdue += overdueAmt;

            var earliestDueOrd = reader.GetOrdinal("EarliestDueDate");
            // EarliestDueDate is null only when the group has no due dates.
            DateTime? earliestDue = reader.IsDBNull(earliestDueOrd) ? null : reader.GetDateTime(earliestDueOrd);

            var lastPayOrd = reader.GetOrdinal("LastPaymentStatus");
            var lastPay    = reader.IsDBNull(lastPayOrd) ? null : reader.GetString(lastPayOrd);

            // HasOverdue is a MySQL SUM, which comes back as a decimal, so Convert.ToInt32 turns
            // it into the overdue invoice count.
            items.Add(new StudentFinancialSummaryItem(
                reader.GetInt32(reader.GetOrdinal("StudentID")),
                reader.GetString(reader.GetOrdinal("StudentCode")),
                reader.GetString(reader.GetOrdinal("StudentName")),
                DbRows.Text(reader, "StageName"),
                DbRows.Text(reader, "GradeName"),
                DbRows.Text(reader, "SectionName"),
                DbRows.Text(reader, "YearName"),
                DbRows.Text(reader, "GuardianName"),
                DbRows.Text(reader, "GuardianPhone"),
                totalDue, discount, net, paid, remaining, overdueAmt,
                Convert.ToInt32(reader.GetValue(reader.GetOrdinal("HasOverdue")) ?? 0),
                earliestDue,
                DbRows.Decimal(reader, "PerformanceTotal"),
                reader.GetString(reader.GetOrdinal("LastPaymentStatus")),
                lastPay));
        }

        // The count is the number of rows returned; this report has no paging.
        return new StudentFinancialSummaryResult(items, items.Count, sumOrig, sumDisc, sumNet, sumPaid, sumRem, sumOverdue);
    }

    // ============================================================
    // WHERE builder for receivables
    // ============================================================
    private static (string where, Dictionary<string, object?> parms) BuildReceivablesWhere(
        int? gradeId, int? sectionId, int? feeItemId, string? status, string? from, string? to)
    {
        // Returns the WHERE text and a parameter map whose keys must match the placeholders in the
        // clauses. Clauses are joined with AND, and the text is empty when no filter is given.
        var clauses = new List<string>();
        var parms   = new Dictionary<string, object?>();

        if (gradeId.HasValue)
        {
            clauses.Add($"g.GradeID = @GradeID");
            parms["@GradeID"] = gradeId.Value;
        }
        if (sectionId.HasValue)
        {
            clauses.Add($"sec.SectionID = @SectionID");
            parms["@SectionID"] = sectionId.Value;
        }
        if (feeItemId.HasValue)
        {
            // EXISTS keeps one row per invoice even if several lines carry the fee item. A join
            // would repeat the invoice and inflate both the sums and COUNT(*).
            clauses.Add($"EXISTS (SELECT 1 FROM fee_invoice_items ii2 WHERE ii2.InvoiceID = i.InvoiceID AND ii2.FeeItemID = @FeeItemID)");
            parms["@FeeItemID"] = feeItemId.Value;
        }
        // A blank status or "all" means no status filter. The value is compared with the effective
        // status, so asking for "Overdue" also matches past-due invoices stored as Unpaid.
        if (!string.IsNullOrWhiteSpace(status) && status != "all")
        {
            clauses.Add($"{EffectiveStatus} = @Status");
            parms["@Status"] = status;
        }
        if (!string.IsNullOrWhiteSpace(from))
        {
            // The from and to strings are passed unchanged and compared with DueDate, and both
            // bounds are inclusive.
            clauses.Add("i.DueDate >= @From");
            parms["@From"] = from;
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            clauses.Add("i.DueDate <= @To");
            parms["@To"] = to;
        }

        // A leading space is not needed because the queries put the clause on its own line after
        // the joins.
        var where = clauses.Count > 0 ? "WHERE " + string.Join(" AND ", clauses) : "";
        return (where, parms);
    }
}
