namespace TeldaLio.Web.Services;

/// <summary>The account prefixes, row titles and SQL of the statement of changes in equity.</summary>
public sealed partial class EquityChangesService
{
    private static class C
    {
        // Equity accounts by code prefix (root 3 of the chart).
        public const string MovCapitalPrefix = "31";
        public const string MovReservesPrefix = "32";
        public const string MovRetainedPrefix = "33";
        public const string MovPolicyPrefix = "3301";
        public const string MovErrorPrefix = "3302";
        public const string MovOciPrefix = "34";
        public const string MovMinorityPrefix = "35";
        public const string MovActivityPrefix = "36";

        public const string RowOpening = "مانده در آغاز دوره";
        public const string RowOpeningEn = "Opening balance";
        public const string RowPolicy = "اثر تغییر در رویه‌های حسابداری";
        public const string RowPolicyEn = "Change in accounting policy";
        public const string RowError = "اصلاح اشتباهات";
        public const string RowErrorEn = "Correction of errors";
        public const string RowNetIncome = "سود (زیان) خالص دوره";
        public const string RowNetIncomeEn = "Net income for the period";
        public const string RowOci = "سایر اقلام سود و زیان جامع";
        public const string RowOciEn = "Other comprehensive income";
        public const string RowTotalComp = "سود (زیان) جامع دوره";
        public const string RowTotalCompEn = "Total comprehensive income";
        public const string RowCapitalMove = "افزایش (کاهش) سرمایه";
        public const string RowCapitalMoveEn = "Capital movement";
        public const string RowReserveTransfer = "انتقال به اندوخته‌ها";
        public const string RowReserveTransferEn = "Transfer to reserves";
        public const string RowReserveMove = "تغییر اندوخته‌ها";
        public const string RowReserveMoveEn = "Reserve movement";
        public const string RowReserveDeduct = "کسر از سود انباشته";
        public const string RowReserveDeductEn = "Deduction from retained earnings";
        public const string RowOtherRetained = "سایر تغییرات سود انباشته";
        public const string RowOtherRetainedEn = "Other retained earnings movement";
        public const string RowNciMove = "تغییر منافع فاقد حق کنترل";
        public const string RowNciMoveEn = "Non-controlling interest movement";
        public const string RowActivity = "تفاوت تسعیر ارز";
        public const string RowActivityEn = "Translation differences";
        public const string RowClosing = "مانده در پایان دوره";
        public const string RowClosingEn = "Closing balance";

        /// <summary>Posted lines with their heads (dN) and accounts, for the filters below.</summary>
        private const string PostedLines =
            " FROM RegBody b JOIN RegHead dN ON dN.RegHeadID = b.RegHeadID"
            + " JOIN accounts a ON a.AccountID = b.AccountID WHERE dN.IsPosted = 1";

        /// <summary>Revenue and expense of [@from, @to); the caller appends the doc-type filter.</summary>
        public const string IncomeSql =
            "SELECT COALESCE(SUM(CASE WHEN a.AccountCatID = 4 THEN b.CreditBC - b.DebitBC ELSE 0 END), 0) AS COMP_REV,"
            + " COALESCE(SUM(CASE WHEN a.AccountCatID = 3 THEN b.DebitBC - b.CreditBC ELSE 0 END), 0) AS COMP_EXP"
            + PostedLines + " AND dN.RegHeadDate >= @from AND dN.RegHeadDate < @to AND ";

        public const string SqlClose = ";";

        /// <summary>Equity side of the year-end closing entries from the covered start on; E263 is the
        /// part booked to retained earnings.</summary>
        public const string ClosingTransfersSql =
            "SELECT COALESCE(SUM(b.CreditBC - b.DebitBC), 0) AS `ALL`,"
            + " COALESCE(SUM(CASE WHEN a.AccountCode LIKE '" + MovRetainedPrefix + "%' THEN b.CreditBC - b.DebitBC ELSE 0 END), 0) AS E263"
            + PostedLines + " AND a.AccountType = 'Q' AND dN.DocType = '" + LedgerDocTypes.FiscalYearClosing + "'"
            + " AND dN.RegHeadDate >= GREATEST(@from, @covStart);";

        /// <summary>Retained-earnings movement of [@from, @to) booked by the legal-reserve (E9904)
        /// and profit-distribution (E9905) entries.</summary>
        public const string RetainedMoveByDocSql =
            "SELECT COALESCE(SUM(CASE WHEN dN.DocType = '" + LedgerDocTypes.LegalReserve + "' THEN b.DebitBC - b.CreditBC ELSE 0 END), 0) AS E9904,"
            + " COALESCE(SUM(CASE WHEN dN.DocType = '" + LedgerDocTypes.ProfitDistribution + "' THEN b.DebitBC - b.CreditBC ELSE 0 END), 0) AS E9905"
            + PostedLines + " AND a.AccountCode LIKE '" + MovRetainedPrefix + "%'"
            + " AND dN.RegHeadDate >= @from AND dN.RegHeadDate < @to;";

        /// <summary>Closed fiscal years that cover the whole of [@from, @to).</summary>
        public const string PeriodClosedSql =
            "SELECT COUNT(*) FROM FiscalYear WHERE IsClosed = 1 AND StartDate <= @from AND EndDate >= DATE_SUB(@to, INTERVAL 1 DAY);";

        public const string CurrencySql = "SELECT CurrencyName FROM currency WHERE IsBase = 1 LIMIT 1;";
    }
}
