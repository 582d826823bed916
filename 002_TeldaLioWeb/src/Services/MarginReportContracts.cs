/*
 * Immutable shapes for a contribution-margin report: each row holds one stage's students, driver
 * value, revenue share, costs, margin and fees, and the report adds the date range, currency, rows
 * and period totals with reconciliation text.
 */
namespace TeldaLio.Web.Services;
/// <summary>
/// Stage-level contribution margin row.
/// </summary>
public sealed record ContributionMarginRow(
    int StageID, string StageName, int Students, decimal DriverValue, decimal RevenueSharePercent,
    decimal Revenue, decimal DirectCost, decimal IndirectCost, decimal TotalCost, decimal Margin, decimal MarginPercent,
    decimal AccruedFees, decimal CollectedFees);
/// <summary>
/// Contribution/margin report output.
/// </summary>
public sealed record ContributionMarginReport(
    DateTime FromDate, DateTime ToDate, string CurrencyCode,
    IReadOnlyList<ContributionMarginRow> Rows,
    decimal TotalRevenue, decimal FeeRevenue, decimal OtherRevenue,
    decimal TotalExpense, decimal DirectExpense, decimal IndirectExpense,
    decimal TotalMargin, decimal NetIncome, decimal ReconcileDifference,
    string DriverLabel, string DriverWhy, string ReconcileNote)
{
    /// <summary>
    /// Builds a report with no rows and every total at zero; the driver label is fixed to
    /// "AllStudents", and the one note fills both DriverWhy and ReconcileNote.
    /// </summary>
    public static ContributionMarginReport Empty(DateTime from, DateTime to, string cur, string note)
        => new(from, to, cur, Array.Empty<ContributionMarginRow>(),
            0, 0, 0, 0, 0, 0, 0, 0, 0,
            "AllStudents", note, note);
}
