using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Which ledger rows count toward balances as of a cut date. Without an opening entry in the
/// fiscal year, everything posted before the as-of date counts (opening documents excluded);
/// an opening entry, once posted, moves the boundary back to the fiscal year.
/// </summary>
/// <param name="UnclosedSince">First date that is not covered by a closed fiscal year.</param>
public sealed record BalanceScopeInfo(
    DateTime FyStart,
    int? FiscalYearID,
    bool HasOpeningEntry,
    DateTime UnclosedSince)
{
    /// <summary>
    /// With an opening entry: rows of this fiscal year (its opening documents whatever their date,
    /// since period lines leave them out), or rows from fyStart on that are neither
    /// opening nor closing documents. Without one: all non-opening rows before the cut, limited to
    /// earlier dates or this fiscal year; &lt;=&gt; keeps rows with a NULL year id when
    /// FiscalYearID is null.
    /// </summary>
    public string Sql(string alias = "h")
    {
        var notOpening = " AND " + LedgerDocTypes.NotIn($"COALESCE({alias}.DocType, '')", LedgerDocTypes.Opening);
        var notOpeningOrClosing = " AND " + LedgerDocTypes.NotIn($"COALESCE({alias}.DocType, '')", LedgerDocTypes.OpeningAndClosing);
        return HasOpeningEntry
            ? $"(({alias}.FiscalYearID = @fyId AND ({alias}.EntryDate < @asOf OR COALESCE({alias}.DocType, '') IN {LedgerDocTypes.InList(LedgerDocTypes.Opening)}))"
              + $" OR ({alias}.EntryDate >= @fyStart"
              + $" AND {alias}.EntryDate < @asOf{notOpeningOrClosing}))"
            : $"({alias}.EntryDate < @asOf{notOpening} AND ({alias}.EntryDate < @fyStart"
              + $" OR {alias}.FiscalYearID <=> @fyId))";
    }

    /// <summary>Whether <see cref="OpeningFieldSql"/> adds the opening-balance column to the select list.</summary>
    public bool AddOpeningBalanceField => !HasOpeningEntry;

    /// <summary>Binds @asOf plus the scope parameters used by <see cref="Sql"/>.</summary>
    public void Bind(DbCommand cmd, DateTime asOf)
    {
        // The cut is exclusive, so moving it to the next midnight includes every entry on the
        // as-of day, e.g. 2024-03-31 14:00 binds 2024-04-01.
        cmd.Parameters.AddWithValue("@asOf", asOf.Date.AddDays(1));
        cmd.Parameters.AddWithValue("@fyStart", FyStart);
        // A missing fiscal year binds NULL, which only the null-safe <=> in Sql can match.
        cmd.Parameters.AddWithValue("@fyId", FiscalYearID ?? (object)DBNull.Value);
    }

    /// <summary>Binds @asOf to the start of an activity window at <paramref name="from"/> plus the
    /// scope parameters (pairs with <see cref="Sql"/>).</summary>
    public void BindBefore(DbCommand cmd, DateTime from)
    {
        // Here the cut is the start of the from day, so that day's entries fall in the activity
        // window, not the starting balance.
        cmd.Parameters.AddWithValue("@asOf", from.Date);
        cmd.Parameters.AddWithValue("@fyStart", FyStart);
        cmd.Parameters.AddWithValue("@fyId", FiscalYearID ?? (object)DBNull.Value);
    }

    /// <summary>SQL expression for the per-account starting balance. When an opening entry exists it
    /// is already part of the ledger sums (0 here); otherwise the prior-year totals are computed here.</summary>
    public string OpeningFieldSql(string alias = "a") => !AddOpeningBalanceField
        ? "0"
        : "(SELECT COALESCE(SUM(pd.DebitAmount-pd.CreditAmount),0) FROM tblHsbknDocumentDetail pd "
          + "JOIN tblHsbknDocumentHeader ph ON ph.DocHeaderID=pd.DocHeaderID "
          + $"WHERE ph.EntryDate<@fyStart AND pd.AccountID={alias}.AccountID)";
}
