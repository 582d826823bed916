/*
 * Works out and posts the monthly release of deferred fee revenue for each fee contract.
 * BuildPlansAsync reads one row per contract, with its deferred and released totals, its date
 * range and its already-released month keys, and turns it into release lines. PreviewAsync and
 * PendingInPeriodAsync only read those lines. RunAsync posts each line as a two-line journal
 * inside one transaction. AccountsAsync resolves the deferred and revenue account IDs and codes
 * for both the preview and the run.
 */
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>Monthly release of fee revenue deferred per student-fee-contract (accrual).
/// Per contract: the remaining deferred balance is split evenly over the contract's unreleased
/// months and moved from Deferred to the revenue account (profit and loss); every unreleased
/// month ending at/before the period end is pending: read-only preview and bulk run with a
/// per-contract source key (SCH_REV_RELEASE_) for idempotent repetition.</summary>
public sealed class FeeRevenueReleaseService
{
    private readonly MelroliaConnectionFactory _db;
    private readonly AccountingPostingService _posting;
    public const string SourcePrefix = "SCH_REV_RELEASE_";

    public FeeRevenueReleaseService(MelroliaConnectionFactory db, AccountingPostingService posting)
    { _db = db; _posting = posting; }

    /// <summary>
    /// Key is set only on the single catch-up line BuildPlansAsync builds when no unreleased months
    /// remain; month lines leave it null.
    /// </summary>
    public sealed record ReleaseLine(int FeeContractID, int StudentID, string StudentName,
        string YearName, DateTime MonthEnd, decimal Amount, string Status, string? Key = null);
    public sealed record ReleasePreview(DateTime PeriodEnd, string DeferredAccountCode,
        string RevenueAccountCode, int Contracts, decimal DeferredTotal, decimal ReleasedTotal,
        decimal PendingTotal, IReadOnlyList<ReleaseLine> Pending);
    public sealed record ReleaseResult(int Entries, decimal Amount, int Skipped);

    /// <summary>
    /// Deferred and Released are carried per contract so PreviewAsync can total them.
    /// </summary>
    private sealed record Plan(int FeeContractID, decimal Deferred, decimal Released, List<ReleaseLine> Lines);

    public async Task<ReleasePreview> PreviewAsync(DateTime periodEnd)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Passing no transaction makes AccountsAsync open, commit and dispose its own.
        var (deferredId, deferredCode, _, revenueCode) = await AccountsAsync(conn, null);
        var plans = await BuildPlansAsync(conn, null, deferredId, periodEnd);
        // BuildPlansAsync gives every line it creates this same status, so the filter keeps them
        // all; they are then ordered by month, then contract.
        var lines = plans.SelectMany(p => p.Lines).Where(l => l.Status == daa.hnb.bNW())
            .OrderBy(l => l.MonthEnd).ThenBy(l => l.FeeContractID).ToList();
        // Contracts and the two totals cover only contracts that BuildPlansAsync did not skip for
        // a near-zero remaining balance.
        return new ReleasePreview(periodEnd.Date, deferredCode, revenueCode, plans.Count,
            plans.Sum(p => p.Deferred), plans.Sum(p => p.Released),
            lines.Sum(l => l.Amount), lines);
    }

    /// <summary>Posts every pending release line whose month ends at/before PeriodEnd,
    /// one key-scoped journal per line; lines without a resolvable fiscal year are skipped.</summary>
    public async Task<ReleaseResult> RunAsync(DateTime periodEnd, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Every journal of the run shares this transaction, so a failure in any posting undoes all
        // of them.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            var (deferredId, _, revenueId, _) = await AccountsAsync(conn, tx);
            // The base currency is used as both transaction and base currency, with a rate of 1.
            int baseCur = await BaseCurrency.ResolveIdAsync(conn, tx);
            var plans = await BuildPlansAsync(conn, tx, deferredId, periodEnd);
            int entries = 0, skipped = 0; decimal amount = 0m;
            foreach (var p in plans)
            {
                foreach (var l in p.Lines.Where(x => x.Status == daa.hnb.bNW()))
                {
                    int year;
                    // Only an InvalidOperationException counts the line as skipped; any other
                    // error propagates and rolls the run back.
                    try { year = await FiscalYearScope.ResolveOpenAsync(conn, tx, l.MonthEnd, daa.hnb.Cah()); }
                    catch (InvalidOperationException) { skipped++; continue; }

                    string desc = l.Key != null
                        ? daa.hnb.CaI() + l.FeeContractID + daa.hnb.gr() + l.StudentName
                        : daa.hnb.Cai() + l.FeeContractID + daa.hnb.gr() + l.StudentName + daa.hnb.CaJ() +
                          l.MonthEnd.ToString(daa.hnb.bJg());
                    // A positive amount debits Deferred and credits revenue; a negative one swaps
                    // the sides. For example, -50 posts 50 credit to Deferred and 50 debit to
                    // revenue.
                    decimal abs = Math.Abs(l.Amount);
                    bool debit = l.Amount > 0;
                    await _posting.CreateJournalEntryAsync(conn, tx, l.FeeContractID,
                        daa.hnb.Cac() + (l.Key ?? l.MonthEnd.ToString(daa.hnb.CaA())),
                        daa.hnb.HV(), l.MonthEnd, baseCur, baseCur, 1m, null, desc, userId, year,
                        new[]
                        {
                            new JournalLinePosting { AccountID = deferredId,
                                DebitBC = debit ? abs : 0m, CreditBC = debit ? 0m : abs, Notes = desc },
                            new JournalLinePosting { AccountID = revenueId,
                                DebitBC = debit ? 0m : abs, CreditBC = debit ? abs : 0m, Notes = desc },
                        }, daa.hnb.dY());
                    // amount sums the signed line amounts, so negative releases reduce the
                    // reported total.
                    entries++; amount += l.Amount;
                }
            }
            await tx.CommitAsync();
            return new ReleaseResult(entries, amount, skipped);
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>Pending release lines whose month ends inside a period — count and amount
    /// (0 when no deferred account is mapped).</summary>
    public static async Task<(int Count, decimal Amount)> PendingInPeriodAsync(
        MySqlConnection conn, MySqlTransaction? tx, DateTime from, DateTime to)
    {
        // Same rule lookup as the deferred account in AccountsAsync, but an unmapped account
        // yields zeros here instead of an exception.
        var dep = await FeeContractAccrualService.GetRuleAccountIDAsync(conn, tx,
            daa.hnb.awi(), daa.hnb.bgz());
        if (!dep.HasValue) return (0, 0m);
        // Plans are built up to the window end and then cut to the window, so unreleased months
        // ending before the start date are left out.
        var rows = (await BuildPlansAsync(conn, tx, dep.Value, to))
            .SelectMany(p => p.Lines)
            .Where(l => l.Status == daa.hnb.bNW() && l.MonthEnd.Date >= from.Date && l.MonthEnd.Date <= to.Date)
            .ToList();
        return (rows.Count, rows.Sum(l => l.Amount));
    }

    // ---------- plan ----------

    private static async Task<List<Plan>> BuildPlansAsync(MySqlConnection conn, MySqlTransaction? tx,
        int deferredId, DateTime periodEnd)
    {
        var plans = new List<Plan>();
        // The prefix length plus one is spliced into the SQL as a number, giving the 1-based start
        // of the text that follows the prefix in a source reference.
        await using var cmd = new MySqlCommand(daa.hnb.CaC() + daa.hnb.Cac() +
            daa.hnb.CaD() + (daa.hnb.Cac().Length + 1) + daa.hnb.Cad() + daa.hnb.Cac() + daa.hnb.CaE(),
            conn, tx);
        cmd.Parameters.AddWithValue(daa.hnb.Cae(), deferredId);
        // Decimal places of the base currency, used for rounding the even split.
        int dpCur = await BaseCurrency.DecimalsAsync(conn, tx);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            decimal deferred = Convert.ToDecimal(r[daa.hnb.rr()]);
            decimal released = Convert.ToDecimal(r[daa.hnb.CaF()]);
            decimal remaining = deferred - released;
            // A contract whose remaining balance is under 0.005 in magnitude yields no plan at
            // all.
            if (Math.Abs(remaining) < 0.005m) continue;

            var start = Convert.ToDateTime(r[daa.hnb.Sw()]).Date;
            var end = Convert.ToDateTime(r[daa.hnb.BZq()]).Date;
            var months = MonthEnds(start, end);
            // Released-month keys come from one comma-separated column; empty entries are dropped.
            var done = new HashSet<string>((r[daa.hnb.Caf()] as string ?? daa.hnb.cr())
                .Split(',', StringSplitOptions.RemoveEmptyEntries));
            // Months are matched as formatted text, so this format must stay identical to the one
            // used in RunAsync's source reference.
            var due = months.Where(m => !done.Contains(m.ToString(daa.hnb.CaA()))).ToList();

            var lines = new List<ReleaseLine>();
            int fcId = r.GetInt32(daa.hnb.CaG());
            int sid = r.GetInt32(daa.hnb.Ws());
            string sname = r.GetString(daa.hnb.WT());
            string year = r.GetString(daa.hnb.SW());
            if (due.Count == 0)
            {
                // With every month released but a balance still left, the whole remainder becomes
                // one line dated at the period end, but only once the period reaches the
                // contract's final month end.
                if (periodEnd.Date >= months[^1])
                    lines.Add(new ReleaseLine(fcId, sid, sname, year, periodEnd.Date, remaining,
                        daa.hnb.bNW(), daa.hnb.Cag() + Convert.ToInt64(r[daa.hnb.CaH()])));
            }
            else
            {
                // split the remaining carrying evenly over the unreleased months at the active
                // currency's decimals (so the residual posts on the final month)
                decimal even = Math.Round(remaining / due.Count, dpCur, MidpointRounding.AwayFromZero);
                // acc also counts months after the period end, so the final month still takes the
                // exact residual. For example, 100 over 3 months at 2 decimals gives 33.33, 33.33,
                // then 100 − 66.66 = 33.34.
                decimal acc = 0m;
                for (int i = 0; i < due.Count; i++)
                {
                    decimal amt = i == due.Count - 1 ? remaining - acc : even;
                    acc += amt;
                    // Months past the period end and zero amounts produce no line, but their share
                    // is already counted in acc.
                    if (due[i] > periodEnd.Date || amt == 0m) continue;
                    lines.Add(new ReleaseLine(fcId, sid, sname, year, due[i], amt,
                        daa.hnb.bNW(), null));
                }
            }
            plans.Add(new Plan(fcId, deferred, released, lines));
        }
        return plans;
    }

    /// <summary>
    /// Returns one date per calendar month from start's month through end, each the month's last
    /// day, capped at end. For example, mid-January to 10 March gives 31 January, the last day of
    /// February, then 10 March.
    /// </summary>
    public static List<DateTime> MonthEnds(DateTime start, DateTime end)
    {
        var outList = new List<DateTime>();
        for (var m = new DateTime(start.Year, start.Month, 1); m <= end; m = m.AddMonths(1))
        {
            var me = m.AddMonths(1).AddDays(-1);
            outList.Add(me > end ? end : me);
        }
        // If end falls before start's month, the loop never runs and end becomes the single entry,
        // so callers can rely on at least one element.
        if (outList.Count == 0) outList.Add(end);
        return outList;
    }

    private static async Task<(int DeferredId, string DeferredCode, int RevenueId, string RevenueCode)>
        AccountsAsync(MySqlConnection conn, MySqlTransaction? tx)
    {
        // A caller's transaction is reused as is; otherwise a local one is opened here and only it
        // is committed and disposed.
        var t = tx ?? await conn.BeginTransactionAsync();
        try
        {
            int deferred = await FeeContractAccrualService.GetRuleAccountIDAsync(conn, t,
                daa.hnb.awi(), daa.hnb.bgz()) ?? throw new InvalidOperationException(daa.hnb.Caa());
            int revenue = await FeeContractAccrualService.GetRuleAccountIDAsync(conn, t,
                daa.hnb.awh(), daa.hnb.bYK()) ?? throw new InvalidOperationException(daa.hnb.CaB());
            // One query fetches both codes; any row whose ID is not the deferred account is taken
            // as the revenue code.
            await using var codes = new MySqlCommand(daa.hnb.Cab(),
                conn, t);
            codes.Parameters.AddWithValue(daa.hnb.aGs(), deferred);
            codes.Parameters.AddWithValue(daa.hnb.bGx(), revenue);
            string dc = daa.hnb.cr(), rc = daa.hnb.cr();
            await using (var r = await codes.ExecuteReaderAsync())
                while (await r.ReadAsync())
                    if (r.GetInt32(daa.hnb.EU()) == deferred) dc = r.GetString(daa.hnb.Eu());
                    else rc = r.GetString(daa.hnb.Eu());
            if (tx == null) await t.CommitAsync();
            return (deferred, dc, revenue, rc);
        }
        finally
        {
            if (tx == null) await t.DisposeAsync();
        }
    }
}
