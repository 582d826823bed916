/*
 * Builds a school analytics dashboard by running a series of MySQL aggregate queries over one
 * shared open connection and packing the results into a single AnalyticsDashboard.
 * GetDashboardAsync opens the connection, settles the academic year, and then awaits each private
 * helper in turn. Each helper takes an optional year id, appends a year filter to its SQL only
 * when the id is present, and binds the matching @YearId parameter. Each helper reads its rows
 * into a list or a KPI record, and the dashboard adds a three-month collection average and the
 * currency name.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// Row shapes for the dashboard; amounts are decimals as read from the SQL aggregates, and rates
/// are percentages on a 0 to 100 scale.
/// </summary>
public sealed record AtRiskStudent(int StudentID, string StudentName, string GradeName, string SectionName, int AbsenceDays, decimal OverdueAmount);
public sealed record GradePerf(string GradeName, decimal AvgScore, decimal PassRate, int StudentCount);
public sealed record FeeCollectionKpi(decimal TotalExpected, decimal TotalCollected, decimal CollectionRate);

/// <summary>
/// Stateless apart from the connection factory, so each dashboard call opens and disposes its own
/// connection.
/// </summary>
public sealed class AnalyticsService
{
    private readonly MelroliaConnectionFactory db;

    public AnalyticsService(MelroliaConnectionFactory db) => this.db = db;

    /// <summary>
    /// The helpers are awaited one after another, and each disposes its reader before returning, so
    /// only one reader is open on the shared connection at a time.
    /// </summary>
    public async Task<AnalyticsDashboard> GetDashboardAsync(int? yearId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        // Only a null argument triggers the lookup. If the id is still null afterwards, every
        // year-aware helper drops its filter and covers all years.
        yearId ??= await AcademicYearResolver.CurrentAsync(conn);

        var enrollment = await EnrollmentTrendAsync(conn, yearId);
        var collection = await CollectionTrendAsync(conn);
        var attendance = await AttendanceTrendAsync(conn, yearId);
        var atRisk = await AtRiskStudentsAsync(conn, yearId);
        var gradePerf = await GradePerformanceAsync(conn, yearId);
        var feeKpi = await FeeKpiAsync(conn, yearId);
        var currency = await CurrencyAsync(conn);

        // Averages the last three monthly collected totals, which are amounts rather than
        // percentages. For months 100, 200, 300 and 400, the last three give 300. With fewer than
        // three months all of them are averaged, and with none the value is 0.
        var collectionRate = collection.Count >= 3
            ? collection.TakeLast(3).Average(m => m.Value)
            : collection.Count > 0 ? collection.Average(m => m.Value) : 0m;

        return new AnalyticsDashboard(
            enrollment,
            collection,
            attendance,
            atRisk,
            gradePerf,
            feeKpi,
            Math.Round(collectionRate, 2),
            currency);
    }

    /// <summary>
    /// Counts active students per month of their CreatedAt timestamp, as "YYYY-MM" keys sorted
    /// ascending. The year filter is on the student's own academic year.
    /// </summary>
    private static async Task<IReadOnlyList<MonthSeries>> EnrollmentTrendAsync(DbConnection conn, int? yearId)
    {
        string filter = yearId is not null ? "AND s.AcademicYear_id = @YearId" : "";

        await using var cmd = conn.CreateCommand(@"
            SELECT DATE_FORMAT(s.CreatedAt, '%Y-%m') AS Ym,
                   COUNT(*) AS Enrolled
            FROM students s
            WHERE s.Active = 1 " + filter + @"
            GROUP BY DATE_FORMAT(s.CreatedAt, '%Y-%m')
            ORDER BY Ym");

        // The parameter is bound only when the filter text that references it was appended.
        if (yearId is not null) cmd.Parameters.AddWithValue("@YearId", yearId.Value);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<MonthSeries>();
        while (await r.ReadAsync())
            list.Add(new MonthSeries(r.GetString(0), r.GetInt32(1)));
        return list;
    }

    /// <summary>
    /// Sums paid amounts per month across fee payments, other income invoices and tuition
    /// installments. UNION ALL keeps equal amounts from different sources. No year filter applies,
    /// so the series spans every recorded month.
    /// </summary>
    private static async Task<IReadOnlyList<MonthSeries>> CollectionTrendAsync(DbConnection conn)
    {
        await using var cmd = conn.CreateCommand(@"
            SELECT ym AS Ym, SUM(Amount) AS Collected
            FROM (
              SELECT DATE_FORMAT(PaymentDate, '%Y-%m') AS ym, PaidAmount AS Amount
              FROM fee_payments WHERE Status = 'paid' AND PaymentDate IS NOT NULL
              UNION ALL
              SELECT DATE_FORMAT(PaidDate, '%Y-%m'), PaidAmount
              FROM other_income_invoices WHERE Status = 'paid' AND PaidDate IS NOT NULL
              UNION ALL
              SELECT DATE_FORMAT(PaymentDate, '%Y-%m'), AmountPaid
              FROM tuition_installments WHERE Status = 'paid' AND PaymentDate IS NOT NULL
            ) t
            GROUP BY ym ORDER BY ym");

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<MonthSeries>();
        while (await r.ReadAsync())
            list.Add(new MonthSeries(r.GetString(0), r.GetDecimal(1)));
        return list;
    }

    /// <summary>
    /// Covers the last 30 days up to today. Each attendance row counts as 1 when present or late
    /// and 0 otherwise, so 18 attended out of 20 rows gives 90.0.
    /// </summary>
    private static async Task<IReadOnlyList<DaySeries>> AttendanceTrendAsync(DbConnection conn, int? yearId)
    {
        string filter = yearId is not null ? "AND d.AcademicYear_id = @YearId" : "";

        await using var cmd = conn.CreateCommand(@"
            SELECT DATE_FORMAT(sa.AttendanceDate, '%Y-%m-%d') AS Day,
                   ROUND(AVG(CASE WHEN sa.Status IN ('present','late') THEN 1 ELSE 0 END) * 100, 1) AS Rate
            FROM student_attendance sa
            JOIN daily_roll_call d ON d.ID = sa.RollCall_id
            WHERE sa.AttendanceDate >= DATE_SUB(CURDATE(), INTERVAL 30 DAY) " + filter + @"
            GROUP BY sa.AttendanceDate
            ORDER BY sa.AttendanceDate");

        if (yearId is not null) cmd.Parameters.AddWithValue("@YearId", yearId.Value);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<DaySeries>();
        while (await r.ReadAsync())
            list.Add(new DaySeries(r.GetString(0), r.IsDBNull(1) ? 0m : r.GetDecimal(1)));
        return list;
    }

    /// <summary>
    /// Ranks students by absences in the last 30 days and keeps the top 10, breaking ties by
    /// overdue tuition. OverdueAmount sums the unpaid part of every tuition row of the student and
    /// ignores the year. For rows due 500 with 200 paid, and due 300 with nothing paid, it gives
    /// 600.
    /// </summary>
    private static async Task<IReadOnlyList<AtRiskStudent>> AtRiskStudentsAsync(DbConnection conn, int? yearId)
    {
        string yearFilter = yearId is not null ? "AND s.AcademicYear_id = @YearId" : "";
        string dayFilter = yearId is not null ? "AND d.AcademicYear_id = @YearId" : "";

        // Both filters use the same @YearId placeholder, so a single parameter binding below
        // serves both.
        await using var cmd = conn.CreateCommand($@"
            SELECT s.ID AS StudentID,
                   s.FullName AS StudentName,
                   g.Name AS GradeName,
                   sec.Name AS SectionName,
                   COUNT(*) AS AbsenceDays,
                   COALESCE((
                     SELECT SUM(st.DueAmount - COALESCE(st.PaidAmount, 0))
                     FROM student_tuitions st
                     WHERE st.Student_id = s.ID AND st.DueAmount > COALESCE(st.PaidAmount, 0)
                   ), 0) AS OverdueAmount
            FROM student_attendance sa
            JOIN students s ON s.ID = sa.Student_id
            LEFT JOIN grades g ON g.ID = s.Grade_id
            LEFT JOIN sections sec ON sec.ID = s.Section_id
            JOIN daily_roll_call d ON d.ID = sa.RollCall_id
            WHERE sa.Status = 'absent'
              AND sa.AttendanceDate >= DATE_SUB(CURDATE(), INTERVAL 30 DAY)
              {dayFilter}
              {yearFilter}
            GROUP BY s.ID, s.FullName, g.Name, sec.Name
            ORDER BY AbsenceDays DESC, OverdueAmount DESC
            LIMIT 10");

        if (yearId is not null) cmd.Parameters.AddWithValue("@YearId", yearId.Value);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AtRiskStudent>();
        while (await r.ReadAsync())
        {
            list.Add(new AtRiskStudent(
                DbRows.Int(r, "StudentID"),
                DbRows.Text(r, "StudentName"),
                DbRows.Text(r, "GradeName"),
                DbRows.Text(r, "SectionName"),
                DbRows.Int(r, "AbsenceDays"),
                DbRows.Decimal(r, "OverdueAmount")));
        }
        return list;
    }

    /// <summary>
    /// Groups scored results by grade name and orders them by the grade's sort order. PassRate
    /// averages 100 for each score at or above its threshold and 0 otherwise, so 3 passes out of 4
    /// results give 75.0. StudentCount counts distinct students, not result rows.
    /// </summary>
    private static async Task<IReadOnlyList<GradePerf>> GradePerformanceAsync(DbConnection conn, int? yearId)
    {
        string filter = yearId is not null ? "AND sr.AcademicYear_id = @YearId" : "";

        await using var cmd = conn.CreateCommand(@"
            SELECT g.Name AS GradeName,
                   ROUND(AVG(sr.Score), 1) AS AvgScore,
                   ROUND(AVG(CASE WHEN sr.Score >= sr.PassThreshold THEN 100 ELSE 0 END), 1) AS PassRate,
                   COUNT(DISTINCT sr.Student_ID) AS StudentCount
            FROM student_results sr
            JOIN grades g ON g.ID = sr.Grade_id
            WHERE sr.Score IS NOT NULL " + filter + @"
            GROUP BY g.Name ORDER BY g.SortOrder");

        if (yearId is not null) cmd.Parameters.AddWithValue("@YearId", yearId.Value);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<GradePerf>();
        while (await r.ReadAsync())
            list.Add(new GradePerf(
                DbRows.Text(r, "GradeName"),
                DbRows.Decimal(r, "AvgScore"),
                DbRows.Decimal(r, "PassRate"),
                DbRows.Int(r, "StudentCount")));
        return list;
    }

    /// <summary>
    /// Expected sums active fee structures, limited to the given year when one is set. Collected
    /// comes from an independent subquery over paid fee payments, and without a year it counts all
    /// of them.
    /// </summary>
    private static async Task<FeeCollectionKpi> FeeKpiAsync(DbConnection conn, int? yearId)
    {
        string filter = yearId is not null ? "AND ay.ID = @YearId" : "";
        // Collected counts the payments dated within the year, as expected counts its fees.
        string paidFilter = yearId is not null
            ? "AND EXISTS (SELECT 1 FROM academic_years y WHERE y.ID = @YearId AND fp2.PaymentDate BETWEEN y.start_date AND y.end_date)" : "";

        // An aggregate without GROUP BY returns one row even when nothing matches, and COALESCE
        // turns the empty sums into 0.
        await using var cmd = conn.CreateCommand(@"
            SELECT COALESCE(SUM(fs.AmountDue), 0) AS TotalExpected,
                   COALESCE((SELECT SUM(fp2.PaidAmount) FROM fee_payments fp2
                             WHERE fp2.Status = 'paid' " + paidFilter + @"), 0) AS TotalCollected
            FROM fee_structures fs
            JOIN academic_years ay ON ay.ID = fs.AcademicYear_id
            WHERE fs.IsActive = 1 " + filter);

        if (yearId is not null) cmd.Parameters.AddWithValue("@YearId", yearId.Value);

        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return new FeeCollectionKpi(0, 0, 0);

        decimal expected = DbRows.Decimal(r, "TotalExpected");
        decimal collected = DbRows.Decimal(r, "TotalCollected");
        // Returns a percentage rounded to one decimal, so 4500 collected of 6000 expected gives
        // 75.0. A zero expected total yields 0 and avoids dividing by zero.
        decimal rate = expected > 0 ? Math.Round(collected / expected * 100, 1) : 0m;
        return new FeeCollectionKpi(expected, collected, rate);
    }

    private static async Task<string> CurrencyAsync(DbConnection conn)
    {
        await using var cmd = conn.CreateCommand("SELECT CurrencyName FROM school_info LIMIT 1");
        var name = await cmd.ExecuteScalarAsync();
        // Falls back to a fixed default name when there is no school_info row or the value is
        // null.
        return name?.ToString() ?? "AFS";
    }
}
