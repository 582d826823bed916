/*
 * Produces copies of cached dashboard records with money or screen-restricted sections zeroed or
 * emptied, using record 'with' expressions so the cached originals stay unchanged.
 */
namespace TeldaLio.Web.Services
{
    using System.Linq;

    /// <summary>
    /// Screen-visibility filtering for cached dashboards: sections the caller
    /// may not see are stripped from a copy of the cached data.
    /// </summary>
    public static class DashboardResponseFilter
    {
        /// <summary>
        /// Metric titles treated as money figures, matched by exact ordinal comparison.
        /// </summary>
        private static readonly HashSet<string> MoneyMetrics = new(StringComparer.Ordinal) { daa.hnb.Lu(), daa.hnb.LV() };

        /// <summary>
        /// Keeps only the currency code from Financial; every other money figure there becomes zero
        /// or empty.
        /// </summary>
        public static DashboardResponse WithoutMoney(DashboardResponse d) => d with
        {
            Metrics = d.Metrics.Where(m => !MoneyMetrics.Contains(m.Title)).ToArray(),
            DueInstallments = [],
            Financial = new DashFinancial(0, 0, 0, 0, 0, 0, [], d.Financial.CurrencyCode, 0, 0, new DashAgeing(0, 0, 0, 0, 0)),
        };

        /// <summary>
        /// Each false flag blanks only its own screen's fields; with all three true, d is returned
        /// as given.
        /// </summary>
        public static BusinessDashData ForScreens(BusinessDashData d, bool canLedger, bool canInvoices, bool canInventory)
        {
            if (!canLedger) d = d with { CashBalance = 0, Accounting = new BizAccounting(0, 0, 0, 0, 0) };
            if (!canInvoices) d = d with
            {
                Invoice = new BizInvoiceKpis(0, 0, 0, 0, 0, 0), MonthlySales = [], TopItems = [], RecentInvoices = [],
                AgingSummary = new BizAgingSummary(0, 0, 0, 0),
            };
            if (!canInventory) d = d with { InventoryValue = 0 };
            return d;
        }

        /// <summary>
        /// Hides only ledger figures (cash balance and accounting), leaving invoice and inventory
        /// data intact.
        /// </summary>
        public static BusinessDashData WithoutMoney(BusinessDashData d) => ForScreens(d, false, true, true);
    }
}
