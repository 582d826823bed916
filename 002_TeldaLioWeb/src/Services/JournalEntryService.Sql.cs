namespace TeldaLio.Web.Services;

/// <summary>
/// The SQL of the journal-entry form. Entries are read through the jour_reghead / jour_regline
/// views and written to their tables RegHead / RegBody, the journal every ledger report reads.
/// </summary>
public sealed partial class JournalEntryService
{

    private const string HeaderColumns = """
        SELECT h.RegHeadID, h.RegHeadRef, h.RegHeadCode, h.RegHeadDate, h.RegHeadType, h.RegHeadStatus,
               COALESCE(h.RegHeadDescription, '') AS RegHeadDescription,
               h.CurrencyID, COALESCE(c.CurrencyCode, '') AS CurrencyCode, COALESCE(c.CurrencyName, '') AS CurrencyName,
               COALESCE(h.ExchangeRate, 1) AS ExchangeRate, h.BaseCurrencyID, COALESCE(bc.CurrencyCode, '') AS BaseCurrencyCode,
               COALESCE(h.RateType, '') AS RateType, COALESCE(h.RateSource, '') AS RateSource,
               h.RegCostCenterID_FK AS CenterID, COALESCE(cc.Cost_Center_Name, '') AS CenterName,
               COALESCE(t.TotalDebitBC, 0) AS TotalDebitBC, COALESCE(t.TotalCreditBC, 0) AS TotalCreditBC,
               COALESCE(t.TotalDebitFC, 0) AS TotalDebitFC, COALESCE(t.TotalCreditFC, 0) AS TotalCreditFC,
               COALESCE(t.LineCount, 0) AS LineCount,
               COALESCE(h.RegHeadUserID_FK, 0) AS RegHeadUserID_FK, COALESCE(u.UserName, '') AS UserName,
               h.FiscalYearID, COALESCE(fy.Name, '') AS FiscalYearName, COALESCE(fy.IsClosed, 0) AS FiscalYearClosed,
               COALESCE(h.Deactivated, 0) AS Deactivated, COALESCE(h.SourceDocType, '') AS SourceDocType
        """;

    private const string HeaderJoins = """
         LEFT JOIN (SELECT RegLineRegHeadID_FK AS HeadID, SUM(RegLineAmountTotalBC) AS TotalDebitBC,
                           SUM(RegLineAmountDiscountBC) AS TotalCreditBC, SUM(COALESCE(DebitFC, 0)) AS TotalDebitFC,
                           SUM(COALESCE(CreditFC, 0)) AS TotalCreditFC, COUNT(*) AS LineCount
                    FROM jour_regline GROUP BY RegLineRegHeadID_FK) t ON t.HeadID = h.RegHeadID
         LEFT JOIN currency c ON c.CurrencyID = h.CurrencyID
         LEFT JOIN currency bc ON bc.CurrencyID = h.BaseCurrencyID
         LEFT JOIN Cost_Centers cc ON cc.Cost_Center_ID = h.RegCostCenterID_FK
         LEFT JOIN users u ON u.UserID = h.RegHeadUserID_FK
         LEFT JOIN FiscalYear fy ON fy.FiscalYearID = h.FiscalYearID
        """;

    /// <summary>The search adds its WHERE on h and l, then groups to one row per entry.</summary>
    private const string ListSelect = HeaderColumns
        + " FROM jour_reghead h JOIN jour_regline l ON l.RegHeadID = h.RegHeadID" + HeaderJoins;

    private const string ListOrderBy = "GROUP BY h.RegHeadID ORDER BY h.RegHeadDate DESC, h.RegHeadID DESC";

    private const string Paging = "LIMIT @pageSize OFFSET @offset";

    private const string ListSingle = HeaderColumns + " FROM jour_reghead h" + HeaderJoins + " WHERE h.RegHeadID = @id";

    private const string ListLinesByHeadId = """
        SELECT l.RegLineID, l.RegLineRegHeadID_FK, l.RowNo, l.RegLine_FinanceAccountsRelatedID_FK AS AccountID,
               COALESCE(a.AccountCode, '') AS AccountCode, COALESCE(a.AccountName, '') AS AccountTitle,
               COALESCE(a.DMType, 0) AS AccountNature, COALESCE(a.CurrencyPolicy, '') AS CurrencyPolicy,
               a.DefaultCurrencyID, COALESCE(l.Description, '') AS Description, COALESCE(l.NoPaper, '') AS NoPaper,
               l.RegLineAmountTotalBC AS DebitBC, l.RegLineAmountDiscountBC AS CreditBC,
               COALESCE(l.DebitFC, 0) AS DebitFC, COALESCE(l.CreditFC, 0) AS CreditFC,
               l.Acc_CostCenterID_FK AS CostCenterID, COALESCE(cc.Cost_Center_Name, '') AS CostCenterName,
               COALESCE(l.ExchangeRateKindCode, '') AS ExchangeRateKindCode
        FROM jour_regline l
        LEFT JOIN accounts a ON a.AccountID = l.RegLine_FinanceAccountsRelatedID_FK
        LEFT JOIN Cost_Centers cc ON cc.Cost_Center_ID = l.Acc_CostCenterID_FK
        WHERE l.RegLineRegHeadID_FK = @id
        ORDER BY l.RowNo
        """;

    private const string InsertHeader = """
        INSERT INTO RegHead (RegHeadRef, RegHeadCode, RegHeadDate, RegHeadType, Status, Notes, CurrencyID,
                             BaseCurrencyID, ExchangeRate, RateDate, RateType, RateSource, ExchangeRateID,
                             CostCenterID, UserID, FiscalYearID, SourceDocType, SourceDocID)
        VALUES (@regHeadRef, @headCode, @date, @type, @status, @notes, @currencyId,
                @baseCurrencyId, @exchangeRate, @rateDate, @rateType, @rateSource, @exchangeRateId,
                @centerId, @userId, @fiscalYearId, 'ManualEntry', 0);
        SELECT LAST_INSERT_ID();
        """;

    private const string UpdateHeader = """
        UPDATE RegHead SET RegHeadDate = @date, RegHeadType = @type, Status = @status, Notes = @notes,
               CurrencyID = @currencyId, BaseCurrencyID = @baseCurrencyId, ExchangeRate = @exchangeRate,
               RateDate = @rateDate, RateType = @rateType, RateSource = @rateSource, ExchangeRateID = @exchangeRateId,
               CostCenterID = @centerId, FiscalYearID = @fiscalYearId
        WHERE RegHeadID = @regHeadId
        """;

    private const string InsertLine = """
        INSERT INTO RegBody (RegHeadID, AccountID, Notes, NoPaper, CurrencyID, BaseCurrencyID, ExchangeRate,
                             DebitBC, CreditBC, DebitFC, CreditFC, KindCode, LineNo, CostCenterID, SourceModule)
        VALUES (@headId, @accId, @notes, @noPaper, @currId, @baseCurrencyId, @exchangeRate,
                @debitBC, @creditBC, @debitFC, @creditFC, @kindCode, @rowNo, @centerId, 'JE')
        """;

    private const string DeleteLinesByHeadId = "DELETE FROM RegBody WHERE RegHeadID = @id";

    /// <summary>Removes the lines with the head; the count is non-zero only when the head existed.</summary>
    private const string DeleteHeaderById =
        "DELETE FROM RegBody WHERE RegHeadID = @id AND EXISTS (SELECT 1 FROM RegHead WHERE RegHeadID = @id); DELETE FROM RegHead WHERE RegHeadID = @id";
}
