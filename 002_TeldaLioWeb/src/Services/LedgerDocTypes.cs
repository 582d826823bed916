namespace TeldaLio.Web.Services;

/// <summary>
/// فهرست مرجع نوع‌های سند ثابت دفتر حساب‌ها و قطعه‌های SQL ساخته‌شده از آن‌ها.
/// </summary>
public static class LedgerDocTypes
{
    /// <summary>نوع سند افتتاحیهٔ حساب.</summary>
    public const string AccountOpening = "ACCOUNT_OPENING";

    /// <summary>نوع سند بستن سال مالی.</summary>
    public const string FiscalYearClosing = "FISCAL_YEAR_CLOSING";

    /// <summary>نوع سند افتتاحیهٔ سال مالی.</summary>
    public const string FiscalYearOpening = "FISCAL_YEAR_OPENING";

    /// <summary>نوع سند ذخیرهٔ مالیات بر درآمد.</summary>
    public const string IncomeTaxProvision = "INCOME_TAX_PROVISION";

    /// <summary>نوع سند اندوختهٔ قانونی.</summary>
    public const string LegalReserve = "LEGAL_RESERVE";

    /// <summary>نوع سند تقسیم سود.</summary>
    public const string ProfitDistribution = "PROFIT_DISTRIBUTION";

    /// <summary>The names year-end closing uses for the same types.</summary>
    public const string YearEndClosing = FiscalYearClosing;
    public const string YearEndTax = IncomeTaxProvision;
    public const string YearEndReserve = LegalReserve;
    public const string YearEndDividend = ProfitDistribution;
    public const string YearEndOpening = FiscalYearOpening;

    /// <summary>لیست SQL رشته‌های ثابت نوع سند: "('A','B')".</summary>
    public static string InList(params string[] types)
    {
        // Each value is wrapped in single quotes with embedded quotes doubled, so O'X becomes
        // 'O''X'. A null entry yields '' and an empty array yields "()", which is not a valid SQL
        // list, so callers must pass at least one type.
        return "(" + string.Join(",", types.Select(t => "'" + t?.Replace("'", "''") + "'")) + ")";
    }

    /// <summary><c>alias NOT IN (...)</c> با همان نوع‌های ثابت.</summary>
    public static string NotIn(string alias, params string[] types)
    {
        // The alias is concatenated unescaped into the SQL, unlike the types, so it must be a
        // fixed column expression such as "dN.docType" and never user input.
        return alias + " NOT IN " + InList(types);
    }

    /// <summary>
    /// نوع‌های سند افتتاحیه: ACCOUNT_OPENING و FISCAL_YEAR_OPENING.
    /// </summary>
    public static readonly string[] Opening = { AccountOpening, FiscalYearOpening };

    /// <summary>نوع‌های سند افتتاحیه به‌همراه FISCAL_YEAR_CLOSING.</summary>
    public static readonly string[] OpeningAndClosing = { AccountOpening, FiscalYearOpening, FiscalYearClosing };

    /// <summary>
    /// نوع‌های سندی که در پایان سال مالی تولید می‌شوند.
    /// </summary>
    public static readonly string[] YearEndGenerated =
    {
        FiscalYearClosing,
        ProfitDistribution,
        IncomeTaxProvision,
        LegalReserve,
        FiscalYearOpening
    };

    /// <summary><c>dN.docType NOT IN ('ACCOUNT_OPENING','FISCAL_YEAR_OPENING')</c></summary>
    public static readonly string ExcludeOpeningSql = NotIn("dN.docType", Opening);

    /// <summary>همراه با نوع پایان سال: <c>dN.docType NOT IN (...)</c></summary>
    public static readonly string ExcludeOpeningAndClosingSql = NotIn("dN.docType", OpeningAndClosing);

    /// <summary>لیست SQL نوع‌های سند پایان سال: <c>('...','...')</c></summary>
    public static readonly string YearEndGeneratedSql = InList(YearEndGenerated);

    /// <summary>The code of a journal entry dated after @end, other than the year-end ones.</summary>
    public static readonly string PostingLaterSql =
        "SELECT RegHeadCode FROM RegHead WHERE RegHeadDate > @end AND COALESCE(SourceDocType, '') NOT IN "
        + YearEndGeneratedSql + " ORDER BY RegHeadDate LIMIT 1";
}
