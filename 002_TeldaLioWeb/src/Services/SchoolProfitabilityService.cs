/*
 * Builds four school finance reports from SQL over the fee contract, installment, enrolment,
 * timetable and voucher tables: fee revenue by category, receivables ageing, contribution margin
 * by stage, and enrolment statistics. Each public method opens one connection from the factory and
 * hands it to private static helpers, which run their queries on it one after another. The
 * category reports take their grouping columns from the static dimension map, so one query shape
 * serves grade, stage, class, section or fee category. Most reports also compute a ledger-side
 * figure and attach a note saying whether schedule and ledger agree within two cents.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Holds no per-call state; the only instance state is the two injected services, and everything
/// else is static lookup data or locals.
/// </summary>
public sealed class SchoolProfitabilityService
{
    /// <summary>
    /// Source of a fresh connection for each public report; the private helpers never open their
    /// own and always run on the connection passed to them.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Used only by the contribution margin report, for the period's revenue, expense and net
    /// income totals.
    /// </summary>
    private readonly FinancialStatementsService _statements;

    public SchoolProfitabilityService(MelroliaConnectionFactory db, FinancialStatementsService statements)
    {
        _db = db;
        _statements = statements;
    }

    // ---------------------------------------------------------------
    // Category roll-up
    // ---------------------------------------------------------------
    // Every column name is a fixed constant — no request data is ever
    // concatenated into SQL.
    private static readonly Dictionary<string, (string Id, string Name, string Label)> Dimensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["grade"]      = ("c.GradeID",   "g.GradeName",       "By grade"),
            ["stage"]      = ("g.StageID",   "st.StageName",      "By stage"),
            ["class"]      = ("e.ClassID",   "c.ClassName",       "By class"),
            ["section"]    = ("e.SectionID", "sec.SectionName",   "By section"),
            ["feeCategory"]= ("fi.CategoryCode", "fi.CategoryCode", "By fee category"),
        };

    /// <summary>
    /// The dimensions this report understands, for the picker.
    /// </summary>
    public static IReadOnlyList<object> AvailableDimensions =>
        Dimensions.Select(kv => (object)new { id = kv.Key, label = kv.Value.Label }).ToList();

    /// <summary>
    /// Both null and unrecognised keys resolve to the grade entry, so callers always get a usable
    /// column pair. The lookup ignores case, so "Stage" and "stage" match the same entry.
    /// </summary>
    private static (string Id, string Name, string Label) Dim(string? dimension) =>
        Dimensions.TryGetValue(dimension ?? "grade", out var d)
            ? d
            : Dimensions["grade"];

    // Joins shared by the category reports.
    private const string CategoryJoins = """
        FROM sch_student_installments i
        JOIN sch_student_fee_contracts fc ON fc.FeeContractID = i.FeeContractID
        LEFT JOIN sch_enrollments e   ON e.EnrollmentID = fc.EnrollmentID
        LEFT JOIN sch_classes    c    ON c.ClassID      = e.ClassID
        LEFT JOIN sch_grades     g    ON g.GradeID      = COALESCE(e.GradeID, c.GradeID)
        LEFT JOIN sch_stages     st   ON st.StageID     = g.StageID
        LEFT JOIN sch_sections   sec  ON sec.SectionID  = e.SectionID
        LEFT JOIN sch_fee_items  fi   ON fi.FeeItemID   = i.FeeItemID
        """;

    // Document types that can touch the student fee accounts.
    private const string SchoolFeeDocTypesSql =
        "('SCH_RECEIPT','SCH_RECEIPT_REVERSAL','SCH_CONTRACT','SCH_CONTRACT_REVERSAL'," +
        "'SCH_CONTRACT_ADJ','SCH_CONTRACT_ADJ_REVERSAL','SCH_DISCOUNT','SCH_DISCOUNT_REVERSAL'," +
        "'SCH_STUDENT_REFUND','SCH_STUDENT_REFUND_REVERSAL','SCH_FEE_ACCRUAL')";

    /// <summary>
    /// Revenue out of the student fee contracts, by the chosen dimension.
    /// </summary>
    /// <param name="dimension">grade (default) | stage | class | section | feeCategory.</param>
    public async Task<CategoryRevenueReport> GetRevenueByCategoryAsync(
        string? dimension, DateTime from, DateTime to)
    {
        // Unknown dimensions fall back to grade — see Dim().
        var dim = Dim(dimension);

        // A single connection serves this query and the three follow-up helpers below, so it must
        // stay open until the report is built.
        await using DbConnection conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Only the dimension's fixed column names are interpolated; the dates go in as parameters.
        // The GROUP BY must repeat both the id and name expressions because both are selected
        // without aggregation.
        await using DbCommand cmd = conn.CreateCommand($@"
SELECT {dim.Id} AS CatID, {dim.Name} AS CatName,
       COUNT(DISTINCT fc.StudentID) AS Students,
       COUNT(*)                                         AS Installments,

       COALESCE(SUM(i.InstallmentAmount),0)            AS AccruedDue,   -- revenue in the fees register
       COALESCE(SUM(i.DiscountAmount),0)                AS Discount,
       COALESCE(SUM(i.InstallmentAmount - i.DiscountAmount),0) AS GrossDue,
       COALESCE(SUM(i.NetAmount),0)                     AS NetDue,       -- what the family owes
       COALESCE(SUM(i.PaidAmount),0)                    AS Collected,
       COALESCE(SUM(GREATEST(i.NetAmount - i.PaidAmount,0)),0)  AS Remaining

{CategoryJoins}
WHERE fc.ContractDate BETWEEN @pFrom AND @pTo
GROUP BY {dim.Id}, {dim.Name}
ORDER BY {dim.Name}", null);

        // ContractDate is compared with BETWEEN on date-only values, so both end days are
        // included. This differs from the ledger helpers, which use an exclusive next-day bound.
        cmd.Parameters.AddWithValue("@pFrom",  from.Date);
        cmd.Parameters.AddWithValue("@pTo",    to.Date);

        var rows = new List<CategoryRevenueRow>();
        // The reader sits in its own block so it is disposed before the helper queries run on the
        // same connection; a connection generally cannot run a second command while a reader is
        // still open on it.
        await using (DbDataReader r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                // NetDue and Collected are read once because they feed both the row and its
                // collection rate. For example, net 2000 and paid 1500 gives 1500 / 2000 × 100 =
                // 75.00.
                var net   = DbRows.Decimal(r, "NetDue");
                var paid  = DbRows.Decimal(r, "Collected");

                // CatID is null for installments whose joins found no category, so those land in
                // one unnamed group. Fines is always zero here, and ShareOfTotal is set in a
                // second pass.
                rows.Add(new CategoryRevenueRow(
                    CatID:          r["CatID"] == DBNull.Value ? null : Convert.ToInt32(r["CatID"]),
                    CatName:        DbRows.Text(r, "CatName"),
                    Students:       Convert.ToInt32(r["Students"]),
                    Installments:   Convert.ToInt32(r["Installments"]),
                    Fines:          0m,
                    Discount:       DbRows.Decimal(r, "Discount"),
                    GrossDue:       DbRows.Decimal(r, "GrossDue"),
                    NetDue:         net,
                    Collected:      paid,
                    Remaining:      DbRows.Decimal(r, "Remaining"),
                    CollectionRate: net == 0 ? 0m : Math.Round(paid / net * 100m, 2),
                    ShareOfTotal:   0m));  // filled once the total is known
            }
        }

        // The share is computed only after every row is read, because it needs the grand total. A
        // row with net 500 out of a total of 2000 gets 25.00. When the total is zero, every share
        // stays 0.
        var totalNet = rows.Sum(x => x.NetDue);
        if (totalNet != 0)
            rows = rows.Select(x => x with { ShareOfTotal = Math.Round(x.NetDue / totalNet * 100m, 2) }).ToList();

        // Cash collected in the period and fee revenue in the ledger, shown
        // alongside the schedule figures as cross-checks.
        var collectedInPeriod = await GetCollectedInPeriodAsync(conn, from, to);
        // This ledger figure only feeds the reconcile note; it never changes the schedule totals
        // in the rows.
        var ledgerFeeRevenue  = await GetFeeRevenueFromLedgerAsync(conn, from, to);

        // Fetched last so that it also runs on the already-open connection.
        var currency = await GetCurrencyAsync(conn);

        // Dimension echoes the caller's raw key, not the resolved one, so an unknown key is
        // reported as given while its label and grouping are those of grade.
        return new CategoryRevenueReport(
            DimensionLabel:     dim.Label,
            Dimension:          dimension ?? "grade",
            FromDate:           from,
            ToDate:             to,
            CurrencyCode:       currency,
            Rows:               rows,
            TotalGross:         rows.Sum(x => x.GrossDue),
            TotalDiscount:      rows.Sum(x => x.Discount),
            TotalNet:           totalNet,
            TotalCollected:     rows.Sum(x => x.Collected),
            TotalRemaining:     rows.Sum(x => x.Remaining),
            OverallCollectionRate: totalNet == 0 ? 0m : Math.Round(rows.Sum(x => x.Collected) / totalNet * 100m, 2),
            CollectedInPeriod:  collectedInPeriod,
            LedgerFeeRevenue:   ledgerFeeRevenue,
            ReconcileNote:      BuildRevenueNote(totalNet, ledgerFeeRevenue));
    }

    /// <summary>
    /// Compares the fee schedule with the fee revenue in the ledger.
    /// </summary>
    private static string BuildRevenueNote(decimal accrued, decimal ledger)
    {
        // A ledger total under half a cent counts as no postings, so the report does not flag the
        // whole schedule as a difference.
        if (Math.Abs(ledger) < 0.005m)
            return "The fees register has no postings in this period, so it was not compared with the fee schedule.";

        // The difference is rounded before the two-cent check. For example, schedule 1000.00 and
        // ledger 999.99 give 0.01, which reports agreement; schedule 1000.00 and ledger 995.00
        // give 5.00, which produces the difference text.
        var diff = Math.Round(accrued - ledger, 2);
        if (Math.Abs(diff) < 0.02m)
            return "The fees register agrees with the fee schedule.";

        // A positive difference means the schedule exceeds the register.
        return $"Fees register differs from fee schedule by {diff:N2} (schedule {accrued:N2}, register {ledger:N2}). " +
               "This is normal where some instalments are marked direct-pay; otherwise check for a missed posting run.";
    }

    /// <summary>
    /// Sums allocated receipt amounts whose receipt voucher falls in the period, skipping reversed
    /// allocations. Only vouchers in one of three statuses count.
    /// </summary>
    private static async Task<decimal> GetCollectedInPeriodAsync(
        DbConnection conn, DateTime from, DateTime to)
    {
        // The trailing condition comes from ReceiptScope.Active for the voucher alias v and is
        // concatenated as SQL text, not bound as a parameter.
        await using DbCommand cmd = conn.CreateCommand(@"
SELECT COALESCE(SUM(p.AppliedAmount),0)
FROM acc_payment_allocations p
JOIN acc_vouchers v ON v.VoucherID = p.ReceiptVoucherID
WHERE p.AllocationStatus <> 'REVERSED'
  AND v.Status IN ('POSTED','reconciled','closed')
  AND v.VoucherDate >= @pFrom AND v.VoucherDate < @pTo
  AND " + ReceiptScope.Active("v"), null);

        cmd.Parameters.AddWithValue("@pFrom", from.Date);
        // The upper bound is midnight after the last day and is exclusive, so vouchers dated at
        // any time on the to day are included whatever time to carries.
        cmd.Parameters.AddWithValue("@pTo",   to.Date.AddDays(1));

        var v = await cmd.ExecuteScalarAsync();
        // ExecuteScalar can return null when there are no rows, or DBNull when the value is SQL
        // NULL; both become zero.
        return v is null or DBNull ? 0m : Convert.ToDecimal(v);
    }

    /// <summary>Fee revenue booked in the ledger for the period.</summary>
    private static async Task<decimal> GetFeeRevenueFromLedgerAsync(
        DbConnection conn, DateTime from, DateTime to)
    {
        // Nets credits minus debits on a fixed list of account codes, limited to the school fee
        // document types and to posted-family statuses. Credits therefore show as positive revenue
        // and reversing entries reduce it. The filter built by LedgerDocTypes.NotIn over
        // OpeningAndClosing is also applied.
        await using DbCommand cmd = conn.CreateCommand($@"
SELECT COALESCE(SUM(l.CreditAmount),0) - COALESCE(SUM(l.DebitAmount),0)
FROM acc_voucher_lines l
JOIN acc_vouchers v ON v.VoucherID = l.VoucherID
WHERE {LedgerDocTypes.NotIn("v.DocType", LedgerDocTypes.OpeningAndClosing)}
  AND v.DocType IN {SchoolFeeDocTypesSql}
  AND v.Status IN ('POSTED','reconciled','closed')
  AND v.VoucherDate >= @pFrom AND v.VoucherDate < @pTo
  AND l.AccountID IN (SELECT AccountID FROM acc_accounts
                      WHERE AccountCode IN ('4-010','4-020','4-030','5-260','5-270'))", null);

        cmd.Parameters.AddWithValue("@pFrom", from.Date);
        // Same exclusive next-day bound as the collections query, so this figure and the
        // collections figure cover the same days.
        cmd.Parameters.AddWithValue("@pTo",   to.Date.AddDays(1));

        var v = await cmd.ExecuteScalarAsync();
        return v is null or DBNull ? 0m : Convert.ToDecimal(v);
    }

    // ---------------------------------------------------------------
    // Receivables ageing — buckets from the installment schedule
    //     bucket  = DATEDIFF(asOf, i.DueDate)
    // ---------------------------------------------------------------

    /// <summary>
    /// Receivables ageing, grouped by the chosen dimension — see
    /// <see cref="GetRevenueByCategoryAsync"/> for the dimension vocabulary.
    /// </summary>
    public async Task<AgeingReport> GetReceivablesAgeingAsync(string? dimension, DateTime asOf)
    {
        // Uses the same dimension resolution as the revenue report, so the same keys produce the
        // same grouping columns.
        var dim = Dim(dimension);

        await using DbConnection conn = _db.CreateConnection();
        // One connection is shared by the ageing query, the ledger receivable lookup and the
        // currency lookup.
        await conn.OpenAsync();

        // Each installment is aged by its own due date.
        await using DbCommand cmd = conn.CreateCommand($@"
SELECT {dim.Id} AS CatID, {dim.Name} AS CatName,
       COUNT(DISTINCT fc.StudentID) AS Students,

       COALESCE(SUM(CASE WHEN DATEDIFF(@asOf,i.DueDate) <= 0              THEN i.NetAmount - i.PaidAmount ELSE 0 END),0) AS NotDue,
       COALESCE(SUM(CASE WHEN DATEDIFF(@asOf,i.DueDate) BETWEEN 1 AND 30  THEN i.NetAmount - i.PaidAmount ELSE 0 END),0) AS b30,
       COALESCE(SUM(CASE WHEN DATEDIFF(@asOf,i.DueDate) BETWEEN 31 AND 60 THEN i.NetAmount - i.PaidAmount ELSE 0 END),0) AS b60,
       COALESCE(SUM(CASE WHEN DATEDIFF(@asOf,i.DueDate) BETWEEN 61 AND 90 THEN i.NetAmount - i.PaidAmount ELSE 0 END),0) AS b90,
       COALESCE(SUM(CASE WHEN DATEDIFF(@asOf,i.DueDate) > 90              THEN i.NetAmount - i.PaidAmount ELSE 0 END),0) AS Over90,
       COALESCE(SUM(i.NetAmount - i.PaidAmount),0) AS Total

{CategoryJoins}
WHERE i.PaymentStatus <> 'WAIVED' AND fc.Status = 'Active'
  AND (i.NetAmount - i.PaidAmount) > 0.01
GROUP BY {dim.Id}, {dim.Name}
ORDER BY {dim.Name}", null);
        // DATEDIFF(@asOf, DueDate) is the number of days past due. An installment due 45 days
        // before asOf lands in b60, and one due on asOf itself (0 days) counts as not due. Only
        // unwaived installments on active contracts with more than 0.01 outstanding are aged, and
        // asOf is not compared with the contract date at all.
        cmd.Parameters.AddWithValue("@asOf", asOf.Date);

        var rows = new List<AgeingRow>();
        // The reader is disposed before the ledger query reuses the connection.
        await using (DbDataReader r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                // Each bucket holds outstanding NetAmount minus PaidAmount. For each row, Total
                // equals the sum of the five buckets, because the CASE ranges together cover every
                // day count.
                rows.Add(new AgeingRow(
                    CatID:        r["CatID"] == DBNull.Value ? null : Convert.ToInt32(r["CatID"]),
                    CatName:      DbRows.Text(r, "CatName"),
                    Students:     Convert.ToInt32(r["Students"]),
                    NotDue:       DbRows.Decimal(r, "NotDue"),
                    Days30:       DbRows.Decimal(r, "b30"),
                    Days60:       DbRows.Decimal(r, "b60"),
                    Days90:       DbRows.Decimal(r, "b90"),
                    Over90:       DbRows.Decimal(r, "Over90"),
                    Total:        DbRows.Decimal(r, "Total")));
            }
        }

        // Overdue excludes the not-due bucket. For example, a total of 1000 with 250 across the
        // four overdue buckets gives an OverduePercent of 25.00.
        var total   = rows.Sum(x => x.Total);
        var overdue = rows.Sum(x => x.Days30 + x.Days60 + x.Days90 + x.Over90);

        // Cross-check against the receivables balance in the ledger.
        var ledger = await GetStudentReceivableFromLedgerAsync(conn, asOf);

        var currency = await GetCurrencyAsync(conn);

        // Unlike the revenue note, there is no special case for an empty ledger, so a zero ledger
        // against a nonzero schedule reports a disagreement.
        var note = Math.Abs(total - ledger) < 0.02m
            ? "The installment schedule agrees with the ledger."
            : $"The installment schedule and the ledger disagree by {Math.Round(total - ledger, 2):N2} " +
              $"(schedule {total:N2}, ledger {ledger:N2}). Check the system error log for imbalance records.";

        // As with the revenue report, Dimension is the caller's key rather than the resolved one.
        return new AgeingReport(
            DimensionLabel:        dim.Label,
            Dimension:             dimension ?? "grade",
            AsOf:                  asOf,
            CurrencyCode:          currency,
            Rows:                  rows,
            TotalNotDue:           rows.Sum(x => x.NotDue),
            TotalDays30:           rows.Sum(x => x.Days30),
            TotalDays60:           rows.Sum(x => x.Days60),
            TotalDays90:           rows.Sum(x => x.Days90),
            TotalOver90:           rows.Sum(x => x.Over90),
            GrandTotal:            total,
            OverduePercent:        total == 0 ? 0m : Math.Round(overdue / total * 100m, 2),
            LedgerReceivable:      ledger,
            ReconcileNote:         note);
    }

    private static async Task<decimal> GetStudentReceivableFromLedgerAsync(DbConnection conn, DateTime asOf)
    {
        // Opening balance from the monthly balances before the fiscal year (when the scope calls
        // for it) plus the fiscal year's posted movement up to the date.
        BalanceScopeInfo scope = await BalanceScope.ResolveAsync(conn, asOf, null);
        // When the scope does not ask for an opening balance, the literal 0 is used, so only the
        // fiscal-year movement counts.
        var bal = scope.AddOpeningBalanceField
            ? "COALESCE(SUM(CASE WHEN a.AccountType = 'asset' AND m.EntryDate < @fyStart THEN (m.DebitAmount - m.CreditAmount) ELSE 0 END),0)"
            : "0";

        // The movement subquery is inclusive of @pDate. The outer FROM over the monthly balances
        // is filtered by the scope's SQL fragment for alias m together with the same account code.
        await using DbCommand cmd = conn.CreateCommand($@"
            SELECT {bal} + COALESCE((
  SELECT SUM(l.DebitAmount) - SUM(l.CreditAmount)
  FROM acc_voucher_lines l
  JOIN acc_vouchers v ON v.VoucherID = l.VoucherID
  JOIN acc_accounts a ON a.AccountID = l.AccountID
  WHERE v.Status IN ('POSTED','reconciled','closed')
    AND a.AccountCode = '1-050'
    AND v.VoucherDate >= @fyStart AND v.VoucherDate <= @pDate
),0)
FROM acc_account_balances_monthly m
JOIN acc_accounts a ON a.AccountID = m.AccountID
WHERE {scope.Sql("m")}
  AND a.AccountCode = '1-050'", null);

        // The scope binds the parameters of scope.Sql; @pDate, the movement subquery's cut, is bound here.
        scope.Bind(cmd, asOf);
        cmd.Parameters.AddWithValue("@pDate", asOf.Date);

        // Only the first column of the first row is read; null or DBNull becomes zero.
        var v = await cmd.ExecuteScalarAsync();
        return v is null or DBNull ? 0m : Convert.ToDecimal(v);
    }

    // ---------------------------------------------------------------
    // Contribution margin — revenue less the cost of teaching it
    // ---------------------------------------------------------------

    /// <summary>
    /// Contribution margin: revenue less the cost of teaching it, worked out
    /// per stage of study.
    ///
    /// <para>
    /// Ledger fee revenue is split across stages in proportion to each stage's
    /// net due on the fee contracts. Direct cost is the salary charged to the
    /// teachers of each stage; the rest of the period's expense is indirect
    /// and is allocated by weekly teaching hours when timetable data gives a
    /// positive total, otherwise by headcount.
    /// </para>
    /// </summary>
    public async Task<ContributionMarginReport> GetContributionMarginAsync(DateTime from, DateTime to)
    {
        // The income statement is fetched before the connection opens. Its revenue, expense and
        // net income totals are the figures the stage rows are reconciled against.
        var income = await _statements.GetIncomeStatementAsync(from, to, false);

        await using DbConnection conn = _db.CreateConnection();
        await conn.OpenAsync();

        var currency = await GetCurrencyAsync(conn);
        // Stages come from fee contracts dated in the period. Without any, there is nothing to
        // split revenue across, so the method returns early.
        var stages = await GetStageWeightsAsync(conn, from, to);

        if (stages.Count == 0)
        {
            // The early return skips the ledger, expense and timetable queries entirely.
            return ContributionMarginReport.Empty(from, to, currency,
                "No fee contracts were billed in this period, so there is no revenue to weight by stage yet.");
        }

        var feeRevenue   = await GetFeeRevenueFromLedgerAsync(conn, from, to);
        var totalRevenue = income.TotalRevenue;
        // Any revenue that is not ledger fee revenue is kept out of the stage rows and added back
        // only in the reconciliation.
        var otherRevenue = Math.Round(totalRevenue - feeRevenue, 2);

        // Direct cost is keyed by stage id. A stage with no matching teacher salary lines has no
        // entry and is treated as zero further down.
        var direct          = await GetDirectExpenseByStageAsync(conn, from, to);
        var totalExpense    = income.TotalExpenses;
        var directTotal     = direct.Values.Sum();
        // Indirect cost is whatever total expense remains after direct salary, and it is spread
        // over the stages by the weight basis below.
        var indirectTotal   = Math.Round(totalExpense - directTotal, 2);

        var hours    = await GetTeachingHoursByStageAsync(conn);
        // Hours are used only when the timetable query returns rows with a positive sum; otherwise
        // every weight is headcount.
        var useHours = hours.Count > 0 && hours.Values.Sum() > 0m;
        var basis    = useHours ? "teaching hours" : "headcount";
        var callout  = useHours
            ? "Revenue and indirect cost are weighted by each stage's weekly timetabled hours. " +
              "Stages with no timetable rows fall back to headcount for that weight only (direct cost is unaffected)."
            : "No usable timetable data was found, so revenue and indirect cost are weighted by student headcount.";

        // In hours mode, a stage missing from the timetable map gets weight 0m, not its headcount.
        decimal Weight(StageWeight s) => useHours
            ? (hours.TryGetValue(s.StageID, out var h) ? h : 0m)
            : s.Students;

        // Total weight and total net due are the two denominators; both are checked for zero
        // before dividing.
        var totalWeight  = stages.Sum(Weight);
        var totalNetDue  = stages.Sum(s => s.NetDue);

        var rows = new List<ContributionMarginRow>();
        foreach (var s in stages)
        {
            // Fee revenue split by stage in proportion to each stage's net due.
            var share      = totalNetDue == 0 ? 0m : s.NetDue / totalNetDue;
            // For example, fee revenue of 10000 with a stage holding 3000 of 12000 net due gives a
            // share of 0.25 and 2500.00 revenue.
            var feeStage   = Math.Round(feeRevenue * share, 2);

            // Direct cost: salary attributed to this stage via its teachers.
            var directCost = direct.TryGetValue(s.StageID, out var d) ? d : 0m;

            // Indirect cost allocated by the weight basis.
            var weightShare  = totalWeight == 0 ? 0m : Weight(s) / totalWeight;
            // Uses the weight basis, not the revenue share. For example, 20 of 80 weekly periods
            // gives the stage 25% of the indirect total.
            var indirectCost = Math.Round(indirectTotal * weightShare, 2);

            var totalCost = Math.Round(directCost + indirectCost, 2);
            // Both cost parts are subtracted unrounded-together from the rounded revenue, so
            // margin, revenue and total cost stay consistent to the cent within a row.
            var margin    = Math.Round(feeStage - directCost - indirectCost, 2);

            // DriverValue is the weight actually used for indirect cost. AccruedFees and
            // CollectedFees come straight from the contracts, not from the ledger.
            rows.Add(new ContributionMarginRow(
                StageID:       s.StageID,
                StageName:     s.StageName,
                Students:      s.Students,
                DriverValue:   Weight(s),
                RevenueSharePercent: Math.Round(share * 100m, 2),
                Revenue:       feeStage,
                DirectCost:    directCost,
                IndirectCost:  indirectCost,
                TotalCost:     totalCost,
                Margin:        margin,
                MarginPercent: feeStage == 0 ? 0m : Math.Round(margin / feeStage * 100m, 2),
                AccruedFees:   s.NetDue,
                CollectedFees: s.Collected));
        }

        // Sorting happens before the rounding fix, so the fix runs on the sorted list and does not
        // re-sort afterwards.
        rows = rows.OrderByDescending(x => x.Margin).ToList();

        // Reconcile the ROUNDED per-row detail back to the exact revenue and
        // overhead totals, so Revenue - DirectCost - IndirectCost sums to the
        // total margin below with no residual. Rounding each share to 2dp drifts
        // the per-row figures by a few cents against a single rounding of the
        // total; the difference is taken up by the largest-revenue row only.
        rows = FixRounding(rows,
            revDiff: feeRevenue - rows.Sum(x => x.Revenue),
            indDiff: indirectTotal - rows.Sum(x => x.IndirectCost));

        // Summed after the rounding fix, so the adjusted row makes the stage margins total exactly
        // fee revenue minus direct minus indirect.
        var totalMargin    = rows.Sum(x => x.Margin);
        var netIncome      = income.NetIncome;
        // Zero means stage margin plus non-fee revenue equals net income. Any gap of two cents or
        // more is reported in the note.
        var recon          = Math.Round(totalMargin + otherRevenue - netIncome, 2);
        var note           = Math.Abs(recon) < 0.02m
            ? "The contribution margin reconciles to net income."
            : $"Reconciliation gap of {recon:N2} between fee-active margin (plus other revenue) and net income — " +
              "check for a missing cost or revenue allocation elsewhere.";

        return new ContributionMarginReport(
            FromDate:              from,
            ToDate:                to,
            CurrencyCode:          currency,
            Rows:                  rows,
            TotalRevenue:          totalRevenue,
            FeeRevenue:            feeRevenue,
            OtherRevenue:          otherRevenue,
            TotalExpense:          totalExpense,
            DirectExpense:         directTotal,
            IndirectExpense:       indirectTotal,
            TotalMargin:           totalMargin,
            NetIncome:             netIncome,
            ReconcileDifference:   recon,
            DriverLabel:           basis,
            DriverWhy:             callout,
            ReconcileNote:         note);
    }

    /// <summary>
    /// Adds both residuals to a single row and recomputes that row's total cost, margin and margin
    /// percent. For example, 100.00 split three ways gives 33.33 each, a residual of 0.01, and the
    /// largest row becomes 33.34.
    /// </summary>
    private static List<ContributionMarginRow> FixRounding(
        List<ContributionMarginRow> rows, decimal revDiff, decimal indDiff)
    {
        // Returns early when there are no rows or when both residuals are under half a cent,
        // leaving the rows untouched.
        if (rows.Count == 0) return rows;
        if (Math.Abs(revDiff) < 0.005m && Math.Abs(indDiff) < 0.005m) return rows;

        // Picks the row with the largest absolute revenue. Because LINQ ordering is stable, a tie
        // goes to the earliest row in the current margin order.
        var idx = rows.IndexOf(rows.OrderByDescending(x => Math.Abs(x.Revenue)).First());
        var t   = rows[idx];
        var rev = Math.Round(t.Revenue + revDiff, 2);
        var ind = Math.Round(t.IndirectCost + indDiff, 2);
        var mar = Math.Round(rev - t.DirectCost - ind, 2);
        // The list is changed in place at that index, so the list passed in is also the one
        // returned.
        rows[idx] = t with
        {
            Revenue       = rev,
            IndirectCost  = ind,
            TotalCost     = Math.Round(t.DirectCost + ind, 2),
            Margin        = mar,
            MarginPercent = rev == 0 ? 0m : Math.Round(mar / rev * 100m, 2),
        };
        return rows;
    }

    /// <summary>
    /// Fee contract totals for the period, grouped by stage through each
    /// student's enrollment.
    /// </summary>
    private static async Task<List<StageWeight>> GetStageWeightsAsync(
        DbConnection conn, DateTime from, DateTime to)
    {
        // Uses the same enrolment, class, grade and stage joins as the category reports, so the
        // stage grouping here matches the revenue report's stage dimension. The section and fee
        // item joins are left out.
        await using DbCommand cmd = conn.CreateCommand("""
SELECT st.StageID AS StageID,
       st.StageName AS StageName,
       COUNT(DISTINCT fc.StudentID) AS Students,
       COALESCE(SUM(i.NetAmount),0) AS NetDue,
       COALESCE(SUM(i.PaidAmount),0) AS Collected
FROM sch_student_installments i
JOIN sch_student_fee_contracts fc ON fc.FeeContractID = i.FeeContractID
LEFT JOIN sch_enrollments e ON e.EnrollmentID = fc.EnrollmentID
LEFT JOIN sch_classes c ON c.ClassID = e.ClassID
LEFT JOIN sch_grades g ON g.GradeID = COALESCE(e.GradeID, c.GradeID)
LEFT JOIN sch_stages st ON st.StageID = g.StageID
WHERE fc.ContractDate BETWEEN @pFrom AND @pTo
GROUP BY st.StageID, st.StageName
ORDER BY st.StageName
""", null);

        cmd.Parameters.AddWithValue("@pFrom", from.Date);
        // Inclusive date-only bounds, matching GetRevenueByCategoryAsync rather than the exclusive
        // next-day bound used by the ledger helpers.
        cmd.Parameters.AddWithValue("@pTo",   to.Date);

        var list = new List<StageWeight>();
        // This helper's reader lives to the end of the method and is disposed when it returns,
        // before the caller runs its next query.
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new StageWeight(
                StageID:   DbRows.Int(r, "StageID"),   // contracts whose enrolment has no stage group under 0
                StageName: DbRows.Text(r, "StageName"),
                Students:  Convert.ToInt32(r["Students"]),
                NetDue:    DbRows.Decimal(r, "NetDue"),
                Collected: DbRows.Decimal(r, "Collected")));
        }
        return list;
    }

    /// <summary>
    /// Salary charged to the direct-cost accounts, attributed to a stage via
    /// the teacher's grade.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> GetDirectExpenseByStageAsync(
        DbConnection conn, DateTime from, DateTime to)
    {
        // Nets debit minus credit on accounts whose code begins with 5-200. Lines are tied to a
        // teacher through their cost center matching the teacher's PosAccountID. The grade comes
        // from the linked employee's PosGradeID when present, else from the teacher's primary
        // grade, and the grade gives the stage.
        await using DbCommand cmd = conn.CreateCommand(@"
SELECT g.StageID AS StageID,
       COALESCE(SUM(l.DebitAmount - l.CreditAmount),0) AS Cost
FROM acc_voucher_lines l
JOIN acc_vouchers v ON v.VoucherID = l.VoucherID
JOIN acc_accounts a ON a.AccountID = l.AccountID
JOIN sch_teachers th ON th.PosAccountID = l.CostCenterID
LEFT JOIN hr_employees hr ON hr.EmployeeID = th.EmployeeID
LEFT JOIN sch_grades g   ON g.GradeID = COALESCE(hr.PosGradeID, th.PrimaryGradeID)
WHERE a.AccountCode LIKE '5-200%'
  AND " + LedgerDocTypes.NotIn("v.DocType", LedgerDocTypes.OpeningAndClosing) + @"
  AND v.Status IN ('POSTED','reconciled','closed')
  AND v.VoucherDate >= @pFrom AND v.VoucherDate < @pTo
GROUP BY g.StageID", null);

        cmd.Parameters.AddWithValue("@pFrom", from.Date);
        // The exclusive next-day bound keeps this cost window aligned with the fee revenue window
        // from the ledger.
        cmd.Parameters.AddWithValue("@pTo",   to.Date.AddDays(1));

        var map = new Dictionary<int, decimal>();
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // GROUP BY makes each stage id appear once, so plain assignment never overwrites an
            // earlier value.
            map[Convert.ToInt32(r["StageID"])] = DbRows.Decimal(r, "Cost");
        }
        return map;
    }

    /// <summary>
    /// Weekly teaching-period count per stage from the active timetable —
    /// the teaching-hours weighting basis.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> GetTeachingHoursByStageAsync(DbConnection conn)
    {
        // Counts active slots in active timetables per stage through each slot's class grade. This
        // is a period count with no date filter, so the same weights apply whatever the report
        // range.
        await using DbCommand cmd = conn.CreateCommand("""
            SELECT g.StageID AS StageID, COUNT(*) AS Periods
            FROM sch_timetables tt
            JOIN sch_timetable_slots s ON s.TimetableID = tt.TimetableID
            JOIN sch_classes c ON c.ClassID = s.ClassID
            JOIN sch_grades g ON g.GradeID = c.GradeID
            WHERE tt.Status = 'Active' AND s.Status = 'Active'
            GROUP BY g.StageID
            """, null);

        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        var map = new Dictionary<int, decimal>();
        while (await r.ReadAsync())
        {
            // The period count is stored as a decimal so it can be used directly as a weight next
            // to the decimal headcount.
            map[Convert.ToInt32(r["StageID"])] = DbRows.Decimal(r, "Periods");
        }
        return map;
    }

    // ---------------------------------------------------------------
    // Statistics — collection rate, discount %, retention, cohort
    // ---------------------------------------------------------------

    /// <summary>
    /// Enrolment, occupancy, fee averages and retention by the chosen dimension.
    /// </summary>
    public async Task<SchoolStatisticsReport> GetStatisticsAsync(string? dimension)
    {
        // The same dimension map drives grouping here, but both branches of the query below must
        // yield comparable category ids.
        var dim = Dim(dimension);

        await using DbConnection conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Fetched first; the size, fee and retention queries that follow share the same
        // connection.
        var currency = await GetCurrencyAsync(conn);

        // Student rows are counted and class seats summed in one pass through UNION ALL, so a
        // category with classes but no active enrolments still appears with 0 students. A student's
        // fee category is that of the first fee item on the enrolment's contracts; a class has none.
        await using DbCommand sizeCmd = conn.CreateCommand($@"
SELECT Cat AS CatID, MAX(CatName) AS CatName,
       SUM(CASE WHEN type = 'student' THEN 1 ELSE 0 END) AS Students,
       SUM(CASE WHEN type = 'capacity' THEN Seats ELSE 0 END) AS Capacity
FROM (
    SELECT {dim.Id} AS Cat, {dim.Name} AS CatName, 'student' AS type, 0 AS Seats
    FROM sch_enrollments e
    JOIN sch_classes c ON c.ClassID = e.ClassID
    JOIN sch_grades  g ON g.GradeID = COALESCE(e.GradeID, c.GradeID)
    JOIN sch_stages  st ON st.StageID = g.StageID
    LEFT JOIN sch_sections sec ON sec.SectionID = e.SectionID
    LEFT JOIN sch_fee_items fi ON fi.FeeItemID = (SELECT MIN(i.FeeItemID) FROM sch_student_fee_contracts fc
        JOIN sch_student_installments i ON i.FeeContractID = fc.FeeContractID WHERE fc.EnrollmentID = e.EnrollmentID)
    WHERE e.EnrollmentStatus = 'active'
    UNION ALL
    SELECT {dim.Id.Replace("e.", "c.")} AS Cat, NULL AS CatName, 'capacity' AS type, COALESCE(c.Capacity, 0) AS Seats
    FROM sch_classes c
    JOIN sch_grades  g ON g.GradeID = c.GradeID
    JOIN sch_stages  st ON st.StageID = g.StageID
    LEFT JOIN sch_sections sec ON sec.SectionID = c.SectionID
    LEFT JOIN sch_fee_items fi ON FALSE
) u
GROUP BY Cat ORDER BY CatName
", null);

        // Occupancy is rounded to one decimal place, unlike the two used elsewhere. For example,
        // 45 students in 50 seats gives 90.0, and a category with no seats shows 0.
        var rows = new List<StatisticsRow>();
        // The reader is disposed before the fee-average query reuses the connection.
        await using (DbDataReader r = await sizeCmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                var students = Convert.ToInt32(r["Students"]);
                var capacity = Convert.ToInt32(r["Capacity"]);
                rows.Add(new StatisticsRow(
                    CatID:          r["CatID"] == DBNull.Value ? null : Convert.ToInt32(r["CatID"]),
                    CatName:        DbRows.Text(r, "CatName"),
                    Students:       students,
                    Capacity:       capacity,
                    OccupancyPercent: capacity == 0 ? 0m : Math.Round((decimal)students / capacity * 100m, 1),
                    AvgNetFee:      0m, DiscountPercent: 0m, CollectionRate: 0m));
            }
        }

        // Fee averages cover every contract regardless of date, and are keyed by the same category
        // id as the size rows.
        var fees = await GetFeeAveragesAsync(conn, dim);
        rows = rows.Select(x =>
        {
            // Null category ids look up -1, which the fee map never holds because null ids are
            // skipped when it is built, so those rows keep zero fee figures.
            if (!fees.TryGetValue(x.CatID ?? -1, out var f)) return x;
            return x with { AvgNetFee = f.AvgNet, DiscountPercent = f.DiscountPct, CollectionRate = f.CollectionRate };
        }).ToList();

        // Retention is computed over the whole school; it ignores the chosen dimension.
        var (retained, priorTotal) = await GetRetentionAsync(conn);
        var totalStudents = rows.Sum(x => x.Students);
        var totalCapacity = rows.Sum(x => x.Capacity);

        return new SchoolStatisticsReport(
            DimensionLabel:          dim.Label,
            Dimension:               dimension ?? "grade",
            CurrencyCode:            currency,
            Rows:                    rows,
            TotalStudents:           totalStudents,
            TotalCapacity:           totalCapacity,
            OverallOccupancy:        totalCapacity == 0 ? 0m : Math.Round((decimal)totalStudents / totalCapacity * 100m, 1),
            PreviousYearStudents:    priorTotal,
            RetainedStudents:        retained,
            RetentionPercent:        priorTotal == 0 ? 0m : Math.Round((decimal)retained / priorTotal * 100m, 1),
            RetentionNote:           priorTotal == 0
                ? "No prior-year enrol roll on record yet, so retention cannot be measured."
                : $"Of {priorTotal} prior-year students, {retained} re-enrolled in a later year.");
    }

    private static async Task<Dictionary<int, (decimal AvgNet, decimal DiscountPct, decimal CollectionRate)>>
        GetFeeAveragesAsync(DbConnection conn, (string Id, string Name, string Label) d)
    {
        // Uses the shared category joins with no WHERE clause, so every installment on record
        // contributes.
        await using DbCommand cmd = conn.CreateCommand($@"
SELECT {d.Id} AS CatID,
       COUNT(DISTINCT fc.StudentID)          AS Students,
       COALESCE(SUM(i.InstallmentAmount),0)  AS GrossDue,
       COALESCE(SUM(i.DiscountAmount),0)     AS Discount,
       COALESCE(SUM(i.NetAmount),0)          AS NetDue,
       COALESCE(SUM(i.PaidAmount),0)         AS Collected
{CategoryJoins}
GROUP BY {d.Id}", null);

        var map = new Dictionary<int, (decimal, decimal, decimal)>();
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Rows with no category are dropped because the map is keyed by a non-null integer id.
            if (r["CatID"] == DBNull.Value) continue;
            var students = Convert.ToInt32(r["Students"]);
            var gross = DbRows.Decimal(r, "GrossDue");
            var net   = DbRows.Decimal(r, "NetDue");
            var paid  = DbRows.Decimal(r, "Collected");
            // The average net fee is per distinct student, for example 12000 over 4 students gives
            // 3000.00. Discount percent is taken against gross installment amount, and collection
            // rate against net.
            map[Convert.ToInt32(r["CatID"])] = (
                students == 0 ? 0m : Math.Round(net / students, 2),
                gross == 0 ? 0m : Math.Round(DbRows.Decimal(r, "Discount") / gross * 100m, 2),
                net == 0 ? 0m : Math.Round(paid / net * 100m, 2));
        }
        return map;
    }

    /// <summary>
    /// Returns the retained count first and the prior total second; the caller deconstructs the
    /// tuple in that order.
    /// </summary>
    private static async Task<(int Retained, int PriorTotal)> GetRetentionAsync(DbConnection conn)
    {
        // Counts enrolment rows, not distinct students, with either of the two listed statuses as
        // the prior roll. Retained counts those whose student also has an active enrolment in the
        // academic year flagged as current.
        await using DbCommand cmd = conn.CreateCommand(@"
SELECT
  (SELECT COUNT(*) FROM sch_enrollments old
   WHERE old.EnrollmentStatus IN ('waiting','logout')) AS PriorYear,
  (SELECT COUNT(*) FROM sch_enrollments old
   WHERE old.EnrollmentStatus IN ('waiting','logout')
     AND EXISTS (SELECT 1 FROM sch_enrollments cur2
                 JOIN sch_academic_years cy2 ON cy2.YearID = cur2.AcademicYearID
                 WHERE cur2.StudentID = old.StudentID
                   AND cur2.EnrollmentStatus = 'active'
                   AND cy2.IsCurrent = 1)) AS RetainedFromPrior
", null);
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        // An aggregate-only SELECT normally returns one row, but an empty result is still mapped
        // to (0, 0), which the caller reports as no prior-year roll.
        if (!await r.ReadAsync()) return (0, 0);
        return (Convert.ToInt32(r["RetainedFromPrior"]), Convert.ToInt32(r["PriorYear"]));
    }

    private static async Task<string> GetCurrencyAsync(DbConnection conn)
    {
        // LIMIT 1 keeps the result to one row even when several currencies are flagged as base.
        await using DbCommand cmd = conn.CreateCommand(
            "SELECT CurrencyCode FROM acc_currencies WHERE IsBase = 1 LIMIT 1", null);
        var v = await cmd.ExecuteScalarAsync();
        // Falls back to a fixed currency code when no base currency row exists.
        return v?.ToString() ?? "EGP";
    }

    /// <summary>
    /// One row per stage, used only inside the contribution margin report as the revenue split
    /// basis and headcount weight. StageID is 0 for contracts with no stage.
    /// </summary>
    private sealed record StageWeight(int StageID, string StageName, int Students, decimal NetDue, decimal Collected);
}
