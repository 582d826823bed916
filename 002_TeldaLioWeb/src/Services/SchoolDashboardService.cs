/*
 * Builds the school dashboard by running a fixed series of SELECT statements over one opened
 * connection and packing the results into a SchoolDashboard. GetDashboardAsync drives the work: it
 * gathers the financial summary first, then student, attendance and tuition figures, turns them
 * into metric cards, and adds the class rankings. The private helpers each run one statement and
 * reduce its result to an int, a decimal, a nullable string or a list of column-name dictionaries.
 * Every date filter uses the database's CURDATE(), so "today" and "this month" follow the database
 * server's clock rather than the web server's.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed class SchoolDashboardService
{
    /// <summary>
    /// Each dashboard request creates its own connection from this factory, so the service keeps no
    /// open connection between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public SchoolDashboardService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    public async Task<SchoolDashboard> GetDashboardAsync()
    {
        // One connection is opened here and shared by every query below, all run one after
        // another; await using closes it when the method returns or throws.
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        var financial = await GetFinancialSummaryAsync(connection);
        var activeStudents  = await ScalarAsync(connection,
            "SELECT COUNT(*) FROM student WHERE IsActive = 1");
        var allStudents     = await ScalarAsync(connection,
            "SELECT COUNT(*) FROM student");
        // Only active students whose EnrollDate falls in the current calendar month and year are
        // counted, whereas allStudents also includes inactive ones.
        var newThisMonth    = await ScalarAsync(connection,
            "SELECT COUNT(*) FROM student WHERE IsActive = 1 AND YEAR(EnrollDate) = YEAR(CURDATE()) AND MONTH(EnrollDate) = MONTH(CURDATE())");
        // Each status letter is counted separately for today; attendance rows with any other
        // status fall into none of the four counts and are left out of the percentage.
        var todayPresent    = await ScalarAsync(connection,
            "SELECT COUNT(*) FROM attendance WHERE AttDate = CURDATE() AND Status = 'P'");
        var todayAbsent     = await ScalarAsync(connection,
            "SELECT COUNT(*) FROM attendance WHERE AttDate = CURDATE() AND Status = 'A'");
        var todayLate       = await ScalarAsync(connection,
            "SELECT COUNT(*) FROM attendance WHERE AttDate = CURDATE() AND Status = 'L'");
        var todayExcused    = await ScalarAsync(connection,
            "SELECT COUNT(*) FROM attendance WHERE AttDate = CURDATE() AND Status = 'E'");
        // Charges with status U that are due today or earlier count as overdue. Charges with
        // no due date are never counted.
        var dueAmount       = await MoneyAsync(connection,
            "SELECT COALESCE(SUM(Amount),0) FROM tuitioncharge WHERE Status = 'U' AND DueDate IS NOT NULL AND DueDate <= CURDATE()");
        // paidAmount covers every charge with status P regardless of date, so it is an all-time
        // total, while todayCollection sums payment AmountBase dated today only.
        var paidAmount      = await MoneyAsync(connection,
            "SELECT COALESCE(SUM(Amount),0) FROM tuitioncharge WHERE Status = 'P'");
        var todayCollection = await MoneyAsync(connection,
            "SELECT COALESCE(SUM(AmountBase),0) FROM tuitionpayment WHERE PaymentDate = CURDATE()");
        // Uses the same filter as dueAmount, so the count and the sum on the overdue card describe
        // the same set of charges.
        var overdueCount    = await ScalarAsync(connection,
            "SELECT COUNT(*) FROM tuitioncharge WHERE Status = 'U' AND DueDate IS NOT NULL AND DueDate <= CURDATE()");

        var attendanceTotal = todayPresent + todayAbsent + todayLate + todayExcused;
        // Late and excused rows enlarge the denominator but not the numerator. Example: 18
        // present, 1 absent, 1 late, 0 excused gives 1800 / 20 = 90.0; with no rows at all the
        // result is 0 instead of a division by zero.
        var attendancePct   = attendanceTotal > 0 ? Math.Round((double)todayPresent * 100 / attendanceTotal, 1) : 0;
        // All money values on the cards are formatted with this decimal count for the base
        // currency.
        var baseDecimals = await BaseCurrency.DecimalsAsync(connection);

        var metrics = new List<DashboardMetric>
        {
            new("شاگردان فعال",          activeStudents.ToString("N0"),             "ld-icon-primary",
                $"مجموع ثبت‌شده: {allStudents:N0} — ماه جاری: {newThisMonth}"),
            new("حاضری امروز",            $"{attendancePct}٪",                       "ld-icon-success",
                $"حاضر {todayPresent:N0} · غایب {todayAbsent:N0} · تاخیر {todayLate:N0}"),
            new("پرداختی معوقه",          BaseCurrency.Format(dueAmount, baseDecimals),      "ld-icon-warning",
                $"{overdueCount:N0} قلم سررسیدشده و پرداخت‌نشده"),
            new("وصولی امروز",            BaseCurrency.Format(todayCollection, baseDecimals), "ld-icon-info",
                "مجموع پرداخت ثبت‌شده در روز جاری · پرداختی کل: " + BaseCurrency.Format(paidAmount, baseDecimals))
        };

        // These links and icons are fixed and do not depend on any query result.
        var actions = new List<DashboardAction>
        {
            new("پایش حاضری",    "نظارت بر حضور شاگردان امروز", "pages/تعلیمی/شاگردان/حاضری.php", "bi-speedometer2"),
            new("شاگردان",        "ثبت و مدیریت پروفایل شاگردان", "pages/تعلیمی/شاگردان/listserch.php", "bi-people"),
            new("تقرر صنوف",      "جابجایی و تقسیم شاگردان در صنوف", "pages/تعلیمی/شاگردان/rptclasstransfer.php", "bi-arrow-left-right"),
            new("صورت حساب‌ها",  "فاکتور و گزارش پرداخت‌های شاگردان", "pages/تعلیمی/شاگردان/rptstudentinvoice.php", "bi-receipt")
        };

        var readyAttendance = new DashboardAttendance(todayPresent, todayAbsent, todayLate, todayExcused, attendancePct);

        // The LEFT JOINs keep active classes that have no enrollments, which then show 0. DISTINCT
        // is needed because every attendance row multiplies the joined rows per student.
        // PresentToday counts students with a status P row dated today; the rows are ranked by
        // that count, then by enrollment, and cut to five.
        var classCounts = await QueryObjectsAsync(connection,
            @"SELECT c.ClassName AS ClassName,
                     COUNT(DISTINCT sce.StudentID) AS YearStudents,
                     COUNT(DISTINCT CASE WHEN sa.AttDate = CURDATE() THEN sa.StudentID END) AS PresentToday
              FROM class c
              LEFT JOIN student_class_enrollment sce ON sce.ClassID = c.ID AND sce.Status = 'Active'
              LEFT JOIN student_academic_year say ON say.StudentID = sce.StudentID AND say.IsActive = 1
              LEFT JOIN student_attendance sa ON sa.StudentID = sce.StudentID AND sa.Status = 'P'
              WHERE c.IsActive = 1
              GROUP BY c.ID, c.ClassName
              ORDER BY PresentToday DESC, YearStudents DESC
              LIMIT 5");
        var topClasses = await QueryObjectsAsync(connection,
            @"SELECT c.ClassName AS ClassName,
                     COUNT(DISTINCT sce.StudentID) AS YearStudents,
                     COUNT(DISTINCT CASE WHEN sa.AttDate = CURDATE() THEN sa.StudentID END) AS PresentToday
              FROM class c
              LEFT JOIN student_class_enrollment sce ON sce.ClassID = c.ID AND sce.Status = 'Active'
              LEFT JOIN student_academic_year say ON say.StudentID = sce.StudentID AND say.IsActive = 1
              LEFT JOIN student_attendance sa ON sa.StudentID = sce.StudentID AND sa.Status = 'P'
              WHERE c.IsActive = 1
              GROUP BY c.ID, c.ClassName
              ORDER BY PresentToday DESC, YearStudents DESC
              LIMIT 5");

        return new SchoolDashboard(
            metrics,
            actions,
            readyAttendance,
            financial,
            classCounts,
            topClasses);
    }

    /// <summary>
    /// Runs on the caller's already opened connection and leaves opening and closing to the caller.
    /// </summary>
    private static async Task<FinancialSummary> GetFinancialSummaryAsync(DbConnection conn)
    {
        var monthCollections = await MoneyAsync(conn,
            "SELECT COALESCE(SUM(AmountBase),0) FROM tuitionpayment WHERE YEAR(PaymentDate)=YEAR(CURDATE()) AND MONTH(PaymentDate)=MONTH(CURDATE())");
        // Both YEAR and MONTH are taken from the date one month back, so in January the filter
        // matches December of the previous year.
        var lastMonthCollections = await MoneyAsync(conn,
            "SELECT COALESCE(SUM(AmountBase),0) FROM tuitionpayment WHERE YEAR(PaymentDate)=YEAR(CURDATE()-INTERVAL 1 MONTH) AND MONTH(PaymentDate)=MONTH(CURDATE()-INTERVAL 1 MONTH)");
        // Only positive balances of active students are summed; credit balances are not netted
        // against the arrears.
        var totalArrears = await MoneyAsync(conn,
            "SELECT COALESCE(SUM(a.Balance),0) FROM v_student_account_balance a JOIN student s ON s.ID=a.StudentID WHERE a.Balance>0 AND s.IsActive=1");
        var cashBalance = await MoneyAsync(conn,
            "SELECT COALESCE(SUM(b.Balance),0) FROM v_cashbox_balance b JOIN cashbox c ON c.CashboxID=b.CashboxID WHERE c.IsActive=1");
        var monthRevenue = await MoneyAsync(conn,
            "SELECT COALESCE(SUM(AmountBase),0) FROM transaction WHERE EntryType='Revenue' AND YEAR(EntryDate)=YEAR(CURDATE()) AND MONTH(EntryDate)=MONTH(CURDATE())");
        var monthExpenses = await MoneyAsync(conn,
            "SELECT COALESCE(SUM(AmountBase),0) FROM transaction WHERE EntryType='Expense' AND YEAR(EntryDate)=YEAR(CURDATE()) AND MONTH(EntryDate)=MONTH(CURDATE())");
        // Starts at the first day of the month five months back, so it spans the current month and
        // the five before it. Months without payments produce no row, so the list can hold fewer
        // than six entries. Zero-padded year-month strings sort in date order.
        var last6 = await QueryObjectsAsync(conn,
            @"SELECT DATE_FORMAT(PaymentDate, '%Y-%m') AS Month,
                     SUM(AmountBase) AS Amount
              FROM tuitionpayment
              WHERE PaymentDate >= DATE_FORMAT(CURDATE()-INTERVAL 5 MONTH, '%Y-%m-01')
              GROUP BY DATE_FORMAT(PaymentDate, '%Y-%m')
              ORDER BY DATE_FORMAT(PaymentDate, '%Y-%m')");
        // Falls back to "AFN" when the basecurrency table has no row with ID 1 or its CurrencyCode
        // is NULL.
        var baseCurrency = await TextAsync(conn, "SELECT CurrencyCode FROM basecurrency WHERE ID=1") ?? "AFN";
        return new FinancialSummary(monthCollections, lastMonthCollections, totalArrears, cashBalance,
            monthRevenue, monthExpenses, last6, baseCurrency);
    }

    private static async Task<string?> TextAsync(DbConnection conn, string sql)
    {
        await using var cmd = conn.CreateCommand(sql);
        var value = await cmd.ExecuteScalarAsync();
        // Both a missing row (null) and an SQL NULL (DBNull) become a C# null, which lets callers
        // apply ?? defaults.
        return value is null or DBNull ? null : value.ToString();
    }

    private static async Task<int> ScalarAsync(DbConnection connection, string sql)
    {
        await using var command = connection.CreateCommand(sql);
        var value = await command.ExecuteScalarAsync();
        // The ?? 0 covers a query that returns no row. Convert.ToInt32 throws an OverflowException
        // if a count exceeds int.MaxValue.
        return Convert.ToInt32(value ?? 0);
    }

    private static async Task<decimal> MoneyAsync(DbConnection connection, string sql)
    {
        await using var command = connection.CreateCommand(sql);
        var value = await command.ExecuteScalarAsync();
        // The money queries wrap SUM in COALESCE, so an empty match arrives as 0 rather than NULL.
        return Convert.ToDecimal(value ?? 0);
    }

    /// <summary>
    /// Each row becomes a Dictionary keyed by column name or alias, returned as object so callers
    /// receive the raw rows. The reader is disposed before returning, so the next command on the
    /// shared connection does not start while a reader is still open.
    /// </summary>
    internal static async Task<IReadOnlyList<object>> QueryObjectsAsync(DbConnection connection, string sql)
    {
        await using var command = connection.CreateCommand(sql);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object>();
        while (await reader.ReadAsync())
        {
            var values = new Dictionary<string, object?>();
            for (var index = 0; index < reader.FieldCount; index++)
                values[reader.GetName(index)] = reader.IsDBNull(index) ? null : reader.GetValue(index);
            rows.Add(values);
        }
        return rows;
    }
}
