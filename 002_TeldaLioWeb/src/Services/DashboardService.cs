/*
 * Builds the two admin dashboards: a school view from student, attendance, enrollment, installment
 * and financial figures, and a business view from invoice, cash, ledger, inventory, sales and
 * ageing figures. GetAsync and GetBusinessAsync serve results from DashboardCache when a positive
 * refresh interval is configured. When a cached entry is older than its effective TTL, they ask
 * the cache to refresh in the background. With no usable entry they compute fresh data and store
 * it. ComputeAsync and ComputeBusinessAsync open one connection, run each section on it in
 * sequence, and finish by draining the shared warning list into the response. Most sections catch
 * their own exceptions, record them through Warn and fall back to zeros or empty lists, while some
 * let failures propagate to the caller.
 */
using System.Diagnostics;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Accounting;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>Aggregates everything the admin landing dashboard needs in a single round-trip.</summary>
/// <remarks>
/// <list type="bullet">
///   <item>Runs each aggregate query in turn on one connection.</item>
///   <item>Caches the `School` and `Business` responses with a
///     small TTL in <see cref="DashboardCache"/>.</item>
/// </list>
/// Per-query failures degrade gracefully — a broken ageing query records
/// a warning but the rest of the response still ships.
/// </remarks>
public sealed class DashboardService
{
    /// <summary>
    /// Creates the connection that each compute pass opens and uses for all of its direct queries.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Supplies the month-to-date income statement used by both dashboards.
    /// </summary>
    private readonly FinancialStatementsService _statements;
    /// <summary>
    /// Supplies the cash balance as of a date for both dashboards.
    /// </summary>
    private readonly CashFlowStatementService _cashFlow;
    /// <summary>
    /// Supplies the receivables ageing and the year-to-date collection rate for the school
    /// dashboard.
    /// </summary>
    private readonly SchoolProfitabilityService _schoolReports;
    /// <summary>
    /// Resolves institution type, identity and enabled features, which decide the quick actions and
    /// whether WarmAsync computes the business dashboard.
    /// </summary>
    private readonly InstitutionContextService _context;
    private readonly DashboardCache _cache;
    /// <summary>
    /// Read only for the refresh interval in RefreshSeconds.
    /// </summary>
    private readonly IConfiguration _config;
    /// <summary>
    /// Passed to the cache when it starts a background refresh; this class does not use it
    /// otherwise.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;

    /// <summary>
    /// Warnings collected during the current aggregation, drained into the
    /// response so per-section helpers can record failures without threading
    /// a list through every signature.
    /// </summary>
    private readonly List<string> _warnings = [];

    public DashboardService(
        MelroliaConnectionFactory db,
        FinancialStatementsService statements,
        CashFlowStatementService cashFlow,
        SchoolProfitabilityService schoolReports,
        InstitutionContextService context,
        DashboardCache cache,
        IConfiguration config,
        IServiceScopeFactory scopes)
    {
        _db = db;
        _statements = statements;
        _cashFlow = cashFlow;
        _schoolReports = schoolReports;
        _context = context;
        _cache = cache;
        _config = config;
        _scopes = scopes;
    }

    /// <summary>
    /// Writes the section label and the exception message to standard error. It records only the
    /// label, once per aggregation, so repeated failures with the same label add no duplicate entry
    /// and the message itself never reaches the response.
    /// </summary>
    private void Warn(string what, Exception ex)
    {
        Console.Error.WriteLine(daa.hnb.Lv() + what + daa.hnb.DD() + ex.Message);
        // The lock serializes adds with TakeWarnings, so a drain and an add never interleave on
        // the list.
        lock (_warnings)
        {
            if (!_warnings.Contains(what))
                _warnings.Add(what);
        }
    }

    /// <summary>
    /// Copies and then clears the collected warnings in one locked step. Each response therefore
    /// carries only the warnings recorded since the previous drain, and the next aggregation starts
    /// with an empty list.
    /// </summary>
    private IReadOnlyList<string> TakeWarnings()
    {
        lock (_warnings)
        {
            var w = _warnings.ToArray();
            _warnings.Clear();
            return w;
        }
    }

    /// <summary>
    /// Cache refresh interval in seconds, read from configuration with a default of 60 when the key
    /// is absent. Negative values are clamped to 0, and 0 turns off cached reads in both Get
    /// methods.
    /// </summary>
    public int RefreshSeconds => Math.Max(0, _config.GetValue<int>(daa.hnb.LW(), 60));

    /// <summary>Cached-first read path for the <c>School</c> dashboard.</summary>
    public async Task<DashboardResponse> GetAsync()
    {
        var ttl = RefreshSeconds;
        // A cached response is served only when caching is on and an entry exists; otherwise the
        // dashboard is computed inline and the caller waits for it.
        if (ttl > 0 && _cache.School is { } cached)
        {
            // A stale entry is still returned at once. The cache is only asked to recompute in the
            // background, so this caller never waits for the refresh.
            if (_cache.SchoolAge.TotalSeconds > _cache.EffectiveTtlSeconds(ttl))
                _cache.RefreshInBackground(_scopes);
            return cached;
        }

        // Timing covers only ComputeAsync and is passed to the cache together with the result.
        var sw = Stopwatch.StartNew();
        var fresh = await ComputeAsync();
        // The result is stored even when ttl is 0, although reads then bypass the cache.
        _cache.SetSchool(fresh, sw.Elapsed);
        return fresh;
    }

    /// <summary>Cached-first read path for the <c>Business</c> dashboard.</summary>
    public async Task<BusinessDashData> GetBusinessAsync()
    {
        // Same cache-first flow as GetAsync, using the business entry and its own age.
        var ttl = RefreshSeconds;
        if (ttl > 0 && _cache.Business is { } cached)
        {
            if (_cache.BusinessAge.TotalSeconds > _cache.EffectiveTtlSeconds(ttl))
                _cache.RefreshInBackground(_scopes);
            return cached;
        }

        var sw = Stopwatch.StartNew();
        var fresh = await ComputeBusinessAsync();
        _cache.SetBusiness(fresh, sw.Elapsed);
        return fresh;
    }

    /// <summary>
    /// Force-compute both dashboards and store the results.
    /// </summary>
    public async Task<TimeSpan> WarmAsync()
    {
        // This one stopwatch times the school pass and, when read at the end, the whole warm-up,
        // including the type lookup and any business pass.
        var total = Stopwatch.StartNew();
        var school = await ComputeAsync();
        // At this point total.Elapsed equals the school compute time alone.
        _cache.SetSchool(school, total.Elapsed);

        // Only warm Business if the current institution is commercial.
        var typeKey = await _context.GetInstitutionTypeAsync();
        // Non-commercial institutions skip the business computation, which leaves any existing
        // business cache entry untouched.
        if (_context.GetIdentity(typeKey).IsCommercial)
        {
            // A separate stopwatch so that the business entry records only its own compute time.
            var swBiz = Stopwatch.StartNew();
            var biz = await ComputeBusinessAsync();
            _cache.SetBusiness(biz, swBiz.Elapsed);
        }

        return total.Elapsed;
    }

    /// <summary>Single-shot School dashboard.</summary>
    public async Task<DashboardResponse> ComputeAsync()
    {
        // One connection serves all direct queries in this pass and is disposed when the method
        // returns. The cash-flow, statement and report lookups are made through their own services
        // and are not given this connection.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Local server date; every period bound below is derived from it.
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);

        // prev month
        var prevStart = monthStart.AddMonths(-1);
        // The day before the current month's first day is the last day of the previous month,
        // whatever its length. For a day in month M, prevStart is the first of M-1 and prevEnd is
        // the final day of M-1.
        var prevEnd   = monthStart.AddDays(-1);

        // Sections run one after another because they share a single connection, which allows one
        // open reader at a time. Student counts have no try block, so a failure here aborts the
        // whole school dashboard.
        var (totalStudents, newStudentsMonth) = await GetStudentKpisAsync(conn, monthStart);
        var attendance = await GetAttendanceAsync(conn, today);
        var enrollments = await GetRecentEnrollmentsAsync(conn);
        var installments = await GetDueInstallmentsAsync(conn);
        var financial = await GetFinancialAsync(conn, today, monthStart, prevStart, prevEnd);

        // Number of decimal places of the base currency, used to format the arrears and cash
        // amounts.
        var decimals = await BaseCurrency.DecimalsAsync(conn);
        // Builds four cards from student counts, attendance, arrears and cash balance. The
        // attendance value shows a percentage only when a record exists with a non-zero total. For
        // example, 45 present out of 50 marks shows 90 formatted with the percent suffix, with the
        // present count and the total of 50 in the second text.
        var metrics = new[]
        {
            new DashMetric(daa.hnb.biF(), totalStudents.ToString(daa.hnb.fB()), newStudentsMonth + daa.hnb.bif(), daa.hnb.biG()),
            new DashMetric(daa.hnb.big(),
                attendance is not null && attendance.Present + attendance.Absent + attendance.Late + attendance.Excused > 0
                    ? attendance.Percentage.ToString(daa.hnb.biH()) + daa.hnb.dv()
                    : daa.hnb.Kx(),
                attendance is not null ? $"{attendance.Present}{daa.hnb.biI()}{attendance.Present + attendance.Absent + attendance.Late + attendance.Excused}" : daa.hnb.bih(),
                daa.hnb.bii()),
            new DashMetric(daa.hnb.Lu(), BaseCurrency.Format(financial.TotalArrears, decimals), daa.hnb.biJ(), daa.hnb.bij()),
            new DashMetric(daa.hnb.LV(), BaseCurrency.Format(financial.CashBalance, decimals), daa.hnb.biK(), daa.hnb.bik()),
        };

        // Quick actions — one per high-traffic page, filtered by the
        // institution's enabled-feature list.
        var typeKey = await _context.GetInstitutionTypeAsync();
        // The identity derived from the institution type decides which quick-action set applies.
        var identity = _context.GetIdentity(typeKey);
        // Feature keys are compared case-insensitively, so a stored key that differs only in
        // letter case still enables its action.
        var enabled = new HashSet<string>(await _context.GetEnabledFeaturesAsync(identity.Key), StringComparer.OrdinalIgnoreCase);
        // Each tuple holds four display values for DashQuickAction plus, in Item5, the feature key
        // that must be enabled. The commercial and school sets share their last two entries.
        // Actions whose feature is not enabled are dropped, and the remaining ones keep their
        // order.
        var quickActions = (identity.IsCommercial
            ? new[]
            {
                (daa.hnb.biR(), daa.hnb.bir(), daa.hnb.biS(), daa.hnb.biM(), daa.hnb.auQ()),
                (daa.hnb.bis(), daa.hnb.biT(), daa.hnb.bit(), daa.hnb.biM(), daa.hnb.auQ()),
                (daa.hnb.Bqi(), daa.hnb.biO(), daa.hnb.bio(), daa.hnb.biP(), daa.hnb.aEZ()),
                (daa.hnb.Ii(), daa.hnb.bip(), daa.hnb.biQ(), daa.hnb.biq(), daa.hnb.mz()),
            }
            : new[]
            {
                (daa.hnb.biL(), daa.hnb.bil(), daa.hnb.adO(), daa.hnb.biM(), daa.hnb.aDJ()),
                (daa.hnb.bim(), daa.hnb.biN(), daa.hnb.bin(), daa.hnb.adW(), daa.hnb.aEP()),
                (daa.hnb.Bqi(), daa.hnb.biO(), daa.hnb.bio(), daa.hnb.biP(), daa.hnb.aEZ()),
                (daa.hnb.Ii(), daa.hnb.bip(), daa.hnb.biQ(), daa.hnb.biq(), daa.hnb.mz()),
            })
            .Where(c => enabled.Contains(c.Item5))
            .Select(c => new DashQuickAction(c.Item1, c.Item2, c.Item3, c.Item4)).ToArray();

        // Warnings are drained last so that failures from every section above are included.
        return new DashboardResponse(metrics, attendance, quickActions, enrollments, installments, financial, TakeWarnings());
    }

    // ------------------------------------------------------------------
    // Individual aggregate queries, all on the caller's connection.
    // ------------------------------------------------------------------

    private static async Task<(int Total, int NewThisMonth)> GetStudentKpisAsync(MySqlConnection conn, DateTime monthStart)
    {
        // One round-trip: total students + new this month.
        await using var cmd = new MySqlCommand(daa.hnb.bJM(), conn);
        // The first day of the current month is the only parameter. The single row holds the total
        // in column 0 and the count of new students this month in column 1.
        cmd.Parameters.AddWithValue(daa.hnb.bJD(), monthStart);
        await using var r = await cmd.ExecuteReaderAsync();
        // No row yields zero counts, and null columns also become 0. Column 1 goes through
        // Convert.ToInt32, so a numeric type other than int still converts.
        if (!await r.ReadAsync()) return (0, 0);
        return (r.IsDBNull(0) ? 0 : r.GetInt32(0), r.IsDBNull(1) ? 0 : Convert.ToInt32(r[1]));
    }

    private static async Task<DashAttendance?> GetAttendanceAsync(MySqlConnection conn, DateTime today)
    {
        // Any failure returns null without recording a warning, so attendance is simply absent
        // from the response.
        try
        {
            await using var cmd = new MySqlCommand(daa.hnb.biV(), conn);
            cmd.Parameters.AddWithValue(daa.hnb.biv(), today.Date);
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;

            // Columns 0 to 3 are the present, absent, late and excused counts, each read with null
            // treated as 0.
            var present = r.IsDBNull(0) ? 0 : Convert.ToInt32(r[0]);
            var absent  = r.IsDBNull(1) ? 0 : Convert.ToInt32(r[1]);
            var late    = r.IsDBNull(2) ? 0 : Convert.ToInt32(r[2]);
            var excused = r.IsDBNull(3) ? 0 : Convert.ToInt32(r[3]);
            var total = present + absent + late + excused;
            // Gives the present share of all marked records. For 45 present, 3 absent, 1 late and
            // 1 excused, the total is 50 and pct is 90. Casting to decimal before dividing avoids
            // integer division.
            var pct = total > 0 ? (decimal)present / total * 100m : 0m;
            // A day with no marks returns null rather than a zero percentage.
            return total == 0 ? null : new DashAttendance(present, absent, late, excused, pct);
        }
        catch
        {
            return null;
        }
    }

    private async Task<IReadOnlyList<DashEnrollment>> GetRecentEnrollmentsAsync(MySqlConnection conn)
    {
        // A failed query records a warning and yields an empty list, so the rest of the dashboard
        // still renders.
        try
        {
            await using var cmd = new MySqlCommand(daa.hnb.bJK(), conn);
            await using var r = await cmd.ExecuteReaderAsync();
            var list = new List<DashEnrollment>();
            while (await r.ReadAsync())
            {
                // Columns are read by name. A null date falls back to today, formatted with the
                // shared date pattern, and a null in the last column falls back to a fixed default
                // string.
                list.Add(new DashEnrollment(
                    r.GetString(daa.hnb.WT()),
                    r.GetString(daa.hnb.Sy()),
                    r.GetString(daa.hnb.bJk()),
                    r.IsDBNull(r.GetOrdinal(daa.hnb.BFc())) ? DateTime.Today.ToString(daa.hnb.DF()) : Convert.ToDateTime(r[daa.hnb.BFc()]).ToString(daa.hnb.DF()),
                    r.IsDBNull(r.GetOrdinal(daa.hnb.Qz())) ? daa.hnb.Nu() : r.GetString(daa.hnb.Qz())));
            }
            return list;
        }
        catch (Exception ex)
        {
            Warn(daa.hnb.bJL(), ex);
            return Array.Empty<DashEnrollment>();
        }
    }

    private async Task<IReadOnlyList<DashInstallment>> GetDueInstallmentsAsync(MySqlConnection conn)
    {
        // Here only the amount column is read with a null check. A null in any other column
        // throws, and the whole list is then replaced by an empty one with a warning.
        try
        {
            await using var cmd = new MySqlCommand(daa.hnb.biX(), conn);
            await using var r = await cmd.ExecuteReaderAsync();
            var list = new List<DashInstallment>();
            while (await r.ReadAsync())
            {
                list.Add(new DashInstallment(
                    r.GetString(daa.hnb.WT()),
                    r.GetString(daa.hnb.rY()),
                    r.GetDateTime(daa.hnb.bix()).ToString(daa.hnb.DF()),
                    D(r, daa.hnb.biY()),
                    r.GetString(daa.hnb.Qz())));
            }
            return list;
        }
        catch (Exception ex)
        {
            Warn(daa.hnb.biy(), ex);
            return Array.Empty<DashInstallment>();
        }
    }

    private async Task<DashFinancial> GetFinancialAsync(MySqlConnection conn, DateTime today, DateTime monthStart,
        DateTime prevStart, DateTime prevEnd)
    {
        // Each financial figure is fetched in its own try block. A failing source leaves its value
        // at the default declared here and records a warning, while the other sources still fill
        // in.
        decimal cashBalance = 0;
        try { cashBalance = await _cashFlow.GetCashAsOfAsync(today); }
        catch (Exception ex) { Warn(daa.hnb.biZ(), ex); }

        decimal monthRevenue = 0, monthExpenses = 0;
        try
        {
            // Month-to-date income statement, covering the first of the month through today.
            var inc = await _statements.GetIncomeStatementAsync(monthStart, today, false);
            monthRevenue = inc.TotalRevenue;
            monthExpenses = inc.TotalExpenses;
        }
        catch (Exception ex) { Warn(daa.hnb.biz(), ex); }

        decimal arrears = 0;
        var overduePercent = 0m;
        var collectionRate = 0m;
        var ageingBuckets = new DashAgeing(0, 0, 0, 0, 0);
        try
        {
            // Use the same receivables ageing report as the debt-ageing report,
            // so the dashboard number matches the drill-in report.
            var ageing = await _schoolReports.GetReceivablesAgeingAsync(null, today);
            // The grand total of the ageing report becomes the arrears figure on the arrears card.
            // Its buckets are copied across in order, from not due through over 90 days.
            arrears = ageing.GrandTotal;
            overduePercent = ageing.OverduePercent;
            ageingBuckets = new DashAgeing(ageing.TotalNotDue, ageing.TotalDays30, ageing.TotalDays60, ageing.TotalDays90, ageing.TotalOver90);
        }
        catch (Exception ex) { Warn(daa.hnb.bJA(), ex); }

        // Year-to-date collection rate.
        try
        {
            // First of January of the current year, so the rate covers the year to date.
            var yearStart = new DateTime(today.Year, 1, 1);
            // Only the overall collection rate of the category report is kept.
            var vsCurrency = (await _schoolReports.GetRevenueByCategoryAsync(daa.hnb.xc(), yearStart, today)).OverallCollectionRate;
            collectionRate = vsCurrency;
        }
        catch (Exception ex) { Warn(daa.hnb.bJa(), ex); }

        decimal monthColl = 0, prevColl = 0;
        try
        {
            // One statement returns two columns, this month's and last month's collections. The
            // ReceiptScope.Active filter is inserted at two points in the SQL text.
            await using var collCmd = new MySqlCommand(
                daa.hnb.bJB() + ReceiptScope.Active(daa.hnb.bJb()) + daa.hnb.bJC() + ReceiptScope.Active(daa.hnb.bJb()) + daa.hnb.bJc(), conn);
            // Bound values: this month runs from monthStart to today, and the previous month from
            // prevStart to prevEnd.
            collCmd.Parameters.AddWithValue(daa.hnb.bJD(), monthStart);
            collCmd.Parameters.AddWithValue(daa.hnb.biv(), today);
            collCmd.Parameters.AddWithValue(daa.hnb.bGS(), prevStart);
            collCmd.Parameters.AddWithValue(daa.hnb.bJd(), prevEnd);
            await using var cr = await collCmd.ExecuteReaderAsync();
            // No row leaves both figures at zero; null columns also become zero through D.
            if (await cr.ReadAsync()) { monthColl = D(cr, 0); prevColl = D(cr, 1); }
        }
        catch (Exception ex) { Warn(daa.hnb.bJE(), ex); }

        var last6 = new List<DashMonthData>();
        try
        {
            // Bars chart data for the last 6 months — one query per series.
            var firstMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-5);

            // A query row is matched only when its key string exactly equals a year-month string
            // generated in the loop below.
            var collByMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);
            await using (var collCmd2 = new MySqlCommand(daa.hnb.bJe() + ReceiptScope.Active(daa.hnb.bJb()) + daa.hnb.bJF(), conn))
            {
                collCmd2.Parameters.AddWithValue(daa.hnb.bJf(), firstMonth);
                collCmd2.Parameters.AddWithValue(daa.hnb.biv(), today);
                await using var rd = await collCmd2.ExecuteReaderAsync();
                while (await rd.ReadAsync()) collByMonth[rd.GetString(0)] = D(rd, 1);
            }

            var dueByMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);
            // Due amounts per month, using the same window and the same key format as the
            // collections.
            await using (var dueCmd = new MySqlCommand(daa.hnb.bJG(), conn))
            {
                dueCmd.Parameters.AddWithValue(daa.hnb.bJf(), firstMonth);
                dueCmd.Parameters.AddWithValue(daa.hnb.biv(), today);
                await using var rd = await dueCmd.ExecuteReaderAsync();
                while (await rd.ReadAsync()) dueByMonth[rd.GetString(0)] = D(rd, 1);
            }

            // Walks all six months in order, so months without receipts or dues still appear with
            // zero amounts. A failing query above skips this loop and leaves the series empty.
            for (var i = 0; i < 6; i++)
            {
                // The same format must produce the dictionary keys, or every month would read as
                // zero.
                var ym = firstMonth.AddMonths(i).ToString(daa.hnb.bJg());
                last6.Add(new DashMonthData(
                    FormatMonthLabel(ym),
                    collByMonth.TryGetValue(ym, out var c) ? c : 0m,
                    dueByMonth.TryGetValue(ym, out var d) ? d : 0m));
            }
        }
        catch (Exception ex)
        {
            Warn(daa.hnb.bJH(), ex);
        }

        // Default currency code, kept when the lookup returns nothing or fails.
        string currCode = daa.hnb.JY();
        try
        {
            await using var currCmd = new MySqlCommand(daa.hnb.BZA(), conn);
            var res = await currCmd.ExecuteScalarAsync();
            // Null and DBNull both leave the default in place.
            if (res is not null and not DBNull) currCode = res.ToString()!;
        }
        catch (Exception ex) { Warn(daa.hnb.bJh(), ex); }

        return new DashFinancial(monthColl, prevColl, arrears, cashBalance, monthRevenue, monthExpenses, last6, currCode, overduePercent, collectionRate, ageingBuckets);
    }

    // ==============================================================
    // Business dashboard
    // ==============================================================
    public async Task<BusinessDashData> ComputeBusinessAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);

        // Invoice KPIs, sales trend, top items and recent invoices have no try block, so their
        // failures abort the business dashboard. The other sections fall back to zero values and
        // record a warning.
        var kpis = await GetInvoiceKpisAsync(conn, today, monthStart);
        var cash = await GetBusinessCashAsync(today);
        var acct = await GetBusinessAccountingAsync(conn, today, monthStart);
        var inv = await GetInventoryValueAsync(conn);
        var trend = await GetMonthlySalesTrendAsync(conn, today);
        var top = await GetTopItemsThisMonthAsync(conn, monthStart);
        var recent = await GetRecentInvoicesAsync(conn);
        var ageing = await GetAgingSummaryAsync(conn);

        // Warnings are drained last so that they include every section above.
        return new BusinessDashData(kpis, cash, inv, trend, top, recent, ageing, acct, TakeWarnings());
    }

    /// <summary>
    /// Accounting health for the Business dashboard: this month's
    /// revenue/expenses/net income, plus the receivables and payables
    /// balances as of today.
    /// </summary>
    private async Task<BizAccounting> GetBusinessAccountingAsync(MySqlConnection conn, DateTime today, DateTime monthStart)
    {
        // Revenue and expenses stay at zero if the income statement fails.
        decimal rev = 0, exp = 0;
        try
        {
            var inc = await _statements.GetIncomeStatementAsync(monthStart, today, false);
            rev = inc.TotalRevenue;
            exp = inc.TotalExpenses;
        }
        catch (Exception ex) { Warn(daa.hnb.biW(), ex); }

        // Receivables are debit-natured, payables credit-natured.
        decimal receivables = await LedgerBalanceByPrefixAsync(conn, today, daa.hnb.bgr(), debitNatured: true);
        // Each balance call handles its own failure and returns 0, so one failing ledger lookup
        // does not affect the other.
        var payables      = await LedgerBalanceByPrefixAsync(conn, today, daa.hnb.bgx(), debitNatured: false);

        // Net income is rounded to two places: revenue 1500.456 and expenses 200.10 give 1300.356,
        // which becomes 1300.36. Receivables and payables are passed through unrounded.
        return new BizAccounting(rev, exp, Math.Round(rev - exp, 2), receivables, payables);
    }

    /// <summary>
    /// Signed balance of the accounts under <paramref name="prefix"/>,
    /// as of <paramref name="asOf"/>, using the account's ordinary balance side.
    /// </summary>
    private async Task<decimal> LedgerBalanceByPrefixAsync(MySqlConnection conn, DateTime asOf, string prefix, bool debitNatured)
    {
        // The SQL is assembled from fixed fragments plus a scope clause, and the prefix is bound
        // as a parameter rather than concatenated. On failure the warning label has the prefix
        // appended, so receivables and payables failures stay distinct under Warn's
        // de-duplication.
        try
        {
            // The scope, resolved for the as-of date, contributes a SQL fragment and its own
            // parameter bindings. It also decides whether an opening-balance term is added.
            var scope = await BalanceScope.ResolveAsync(conn, asOf);
            // Debit-natured and credit-natured accounts take different side expressions.
            var sideSql = debitNatured ? daa.hnb.bJn() : daa.hnb.bJN();
            // When the scope adds an opening-balance field, the closing expression embeds a piece
            // that depends on the account's nature; otherwise a single fixed expression is used.
            var closingSql = scope.AddOpeningBalanceField
                ? string.Concat(daa.hnb.bJO(), debitNatured ? daa.hnb.cr() : daa.hnb.De(), daa.hnb.bJo())
                : daa.hnb.Fg();
            var sql = $"{daa.hnb.bHI()}{closingSql}{daa.hnb.bHi()}{scope.Sql(daa.hnb.ik())}{daa.hnb.bJP()}{sideSql}{daa.hnb.bJp()}";

            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue(daa.hnb.aGS(), prefix);
            // Scope parameters are bound after the prefix and must match the placeholders that
            // scope.Sql inserted.
            scope.Bind(cmd, asOf);
            var obj = await cmd.ExecuteScalarAsync();
            // No row or a NULL result yields 0.
            return obj is null or DBNull ? 0m : Convert.ToDecimal(obj);
        }
        catch (Exception ex) { Warn(daa.hnb.bJQ() + prefix, ex); return 0m; }
    }

    private static async Task<BizInvoiceKpis> GetInvoiceKpisAsync(MySqlConnection conn, DateTime today, DateTime monthStart)
    {
        // One row of six columns comes back: five amounts, then an integer count in column 5. No
        // row yields all zeros.
        var sql = daa.hnb.bJJ();
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue(daa.hnb.biv(), today.Date);
        cmd.Parameters.AddWithValue(daa.hnb.bJD(), monthStart);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            return new BizInvoiceKpis(0, 0, 0, 0, 0, 0);
        return new BizInvoiceKpis(D(r, 0), D(r, 1), D(r, 2), D(r, 3), D(r, 4), r.IsDBNull(5) ? 0 : r.GetInt32(5));
    }

    /// <summary>
    /// Cash and bank balances combined, as of <paramref name="asOf"/>.
    /// </summary>
    private async Task<decimal> GetBusinessCashAsync(DateTime asOf)
    {
        // Uses the same cash-as-of source as the school dashboard; a failure yields 0 with a
        // warning.
        try { return await _cashFlow.GetCashAsOfAsync(asOf); }
        catch (Exception ex) { Warn(daa.hnb.biw(), ex); return 0m; }
    }

    /// <summary>Total inventory value.</summary>
    private async Task<decimal> GetInventoryValueAsync(MySqlConnection conn)
    {
        try
        {
            // Single scalar result; NULL or no row reads as 0.
            await using var cmd = new MySqlCommand(daa.hnb.bJI(), conn);
            var obj = await cmd.ExecuteScalarAsync();
            return obj is null or DBNull ? 0m : Convert.ToDecimal(obj);
        }
        catch (Exception ex) { Warn(daa.hnb.bJi(), ex); return 0m; }
    }

    private static async Task<IReadOnlyList<BizMonthSales>> GetMonthlySalesTrendAsync(MySqlConnection conn, DateTime today)
    {
        // Each row is a label in column 0 and two amounts. Only today is bound, so the SQL text
        // itself sets the window, and rows keep the order in which the query returns them.
        var sql = daa.hnb.bJj();
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue(daa.hnb.biv(), today);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<BizMonthSales>();
        while (await r.ReadAsync())
            list.Add(new BizMonthSales(r.GetString(0), D(r, 1), D(r, 2)));
        return list;
    }

    private static async Task<IReadOnlyList<BizTopItem>> GetTopItemsThisMonthAsync(MySqlConnection conn, DateTime monthStart)
    {
        // Bound to monthStart only. Each row gives two strings and two amounts, kept in query
        // order.
        var sql = daa.hnb.bJm();
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue(daa.hnb.bJD(), monthStart);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<BizTopItem>();
        while (await r.ReadAsync())
            list.Add(new BizTopItem(r.GetString(0), r.GetString(1), D(r, 2), D(r, 3)));
        return list;
    }

    private static async Task<IReadOnlyList<BizRecentInvoice>> GetRecentInvoicesAsync(MySqlConnection conn)
    {
        // No parameters. Nine columns are read by position, and only column 4 is null-checked,
        // falling back to a default.
        var sql = daa.hnb.bJl();
        await using var cmd = new MySqlCommand(sql, conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<BizRecentInvoice>();
        while (await r.ReadAsync())
        {
            list.Add(new BizRecentInvoice(
                r.GetInt32(0),
                r.GetString(1),
                r.GetInt32(2),
                r.GetDateTime(3).ToString(daa.hnb.DF()),
                r.IsDBNull(4) ? daa.hnb.cr() : r.GetString(4),
                D(r, 5),
                D(r, 6),
                D(r, 7),
                r.GetInt32(8)));
        }
        return list;
    }

    private async Task<BizAgingSummary> GetAgingSummaryAsync(MySqlConnection conn)
    {
        try
        {
            // Reads one summary row of four amounts. A missing row or any failure gives all zeros,
            // and a failure also records a warning.
            var sql = daa.hnb.biU();
            await using var cmd = new MySqlCommand(sql, conn);
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return new BizAgingSummary(0, 0, 0, 0);
            return new BizAgingSummary(D(r, 0), D(r, 1), D(r, 2), D(r, 3));
        }
        catch (Exception ex)
        {
            Warn(daa.hnb.biu(), ex);
            return new BizAgingSummary(0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Reads a decimal by position, treating null as 0. Convert.ToDecimal accepts whatever numeric
    /// type the column returns.
    /// </summary>
    private static decimal D(MySqlDataReader r, int ord) =>
        r.IsDBNull(ord) ? 0m : Convert.ToDecimal(r[ord]);

    /// <summary>
    /// Same as the positional overload, but resolves the column name first; GetOrdinal throws for
    /// an unknown name.
    /// </summary>
    private static decimal D(MySqlDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? 0m : Convert.ToDecimal(r[ord]);
    }

    private static string FormatMonthLabel(string ym)
    {
        // Appends a fixed suffix to the year-month key so that it parses with the shared date
        // format. Input that fails to parse is returned unchanged as the label.
        if (!DateTime.TryParseExact(ym + daa.hnb.Lw(), daa.hnb.DF(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dt))
            return ym;

        // Short month name plus year.
        string[] names = { daa.hnb.LX(), daa.hnb.Lx(), daa.hnb.LY(), daa.hnb.Ly(), daa.hnb.LZ(), daa.hnb.Lz(), daa.hnb.lA(), daa.hnb.la(), daa.hnb.lB(), daa.hnb.lb(), daa.hnb.lC(), daa.hnb.lc() };
        // Month numbers 1 to 12 map to array indexes 0 to 11.
        return names[dt.Month - 1] + daa.hnb.Db() + dt.Year;
    }
}
