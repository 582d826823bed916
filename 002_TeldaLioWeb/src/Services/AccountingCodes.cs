namespace TeldaLio.Web.Services;

/// <summary>Codes the journal and posting services store and compare.</summary>
public static class SystemCodes
{
    public const string RegHeadStatusPosted = "Posted";
    /// <summary>A manual entry confirmed through the journal form.</summary>
    public const string RegHeadStatusApproved = "Confirmed";
    /// <summary>Source type of entries that stand for themselves (no source document).</summary>
    public const string Voucher = "Voucher";
    public const string ReversalSourceSuffix = "_REV";
    /// <summary>Code prefix of reversal entries.</summary>
    public const string RegisterLet = "REV";
}

/// <summary>Account codes the validators recognise.</summary>
public static class AccountCodes
{
    /// <summary>Cash and banks group; its two-digit prefix is always a cash prefix.</summary>
    public const string CashGroup1 = "11";
    public const string Customers = "1105";
    public const string Vendors = "2101";
}

/// <summary>Sub-types of the accounts that hold money.</summary>
public static class AccountSubTypes
{
    public const string Cash = "Cash";
    public const string Bank = "Bank";
    public const string OtherCash = "OtherCash";
}

/// <summary>Statuses of a voucher header.</summary>
public static class VoucherStatuses
{
    public const string Deleted = "deleted";
    public const string Approved = "approved";
}

/// <summary>Entry sources of the vouchers the general voucher form writes (and may edit).</summary>
public static class SourceForms
{
    public const string ManualReceipt = "MANUAL_RECEIPT";
    public const string ManualPayment = "MANUAL_PAYMENT";
}

/// <summary>How a refund line is settled in the books.</summary>
public static class RefundTreatment
{
    public const string Reverse = "ReverseInstallment";
    public const string Credit = "CreditStudentBalance";
}

/// <summary>The refund form's names for the two treatments.</summary>
public static class StudentRefundTreatment
{
    public const string CashBasis = RefundTreatment.Credit;
    public const string Discount = RefundTreatment.Reverse;
}

public static class StudentRefundReason
{
    public const string DuplicatePayment = "OVER_PAYMENT";
    public const string WrongAllocation = "WRONG_ALLOCATION";
    public const string QuotaCancelled = "QUOTA_CANCELLED";
    public const string Withdrawal = "WITHDRAWAL";
    public const string Goodwill = "GOODWILL";
    public const string Other = "OTHER";
}

public static class AccountingRuleCodes
{
    public const string StudentRefundRevenue = "STUDENT_REFUND_REVENUE";
    /// <summary>The students' receivable account, as the fee contract accrual resolves it.</summary>
    public const string StudentReceivableAccount = "ACReceivables";
}

/// <summary>An account resolved by its posting rule (override before default), or by its code.</summary>
public static class AccountSql
{
    public const string CanonicalRule = "SELECT AccountID FROM ledger_rules WHERE RuleKey = @key LIMIT 1";
    public const string IdByCode = "SELECT IHID FROM sch_books WHERE IHNO = @c LIMIT 1";
}

/// <summary>Setting keys that year-end closing reads, and the period type of a new year.</summary>
public static class FiscalYearSettingKeys
{
    public const string YearEndApplyTax = "YearEndApplyTax";
    public const string YearEndTaxRate = "YearEndTaxRate";
    public const string YearEndApplyLegalReserve = "YearEndApplyLegalReserve";
    public const string YearEndLegalReserveRate = "YearEndLegalReserveRate";
    public const string LegalReserveCapPercent = "LegalReserveCapPercent";
    public const string DefaultPeriodType = "Yearly";
}

/// <summary>Error codes of voucher validation; each value is its own name.</summary>
public static class VoucherErrorCodes
{
    public const string AccountNotFound = "AccountNotFound";
    public const string AlreadyFinalized = "AlreadyFinalized";
    public const string DuplicateAccount = "DuplicateAccount";
    public const string EditApproved = "EditApproved";
    public const string EditDeleted = "EditDeleted";
    public const string FiscalYearClosed = "FiscalYearClosed";
    public const string InvalidAccount = "InvalidAccount";
    public const string InvalidAccountingTreatment = "InvalidAccountingTreatment";
    public const string InvalidAmount = "InvalidAmount";
    public const string InvalidCashAccount = "InvalidCashAccount";
    public const string InvalidCostCenter = "InvalidCostCenter";
    public const string InvalidExchangeRate = "InvalidExchangeRate";
    public const string InvalidInstallment = "InvalidInstallment";
    public const string InvalidVoucherDate = "InvalidVoucherDate";
    public const string InvalidVoucherType = "InvalidVoucherType";
    public const string MainAccountUsed = "MainAccountUsed";
    public const string MissingCashAccount = "MissingCashAccount";
    public const string MissingCurrency = "MissingCurrency";
    public const string MissingRefundReason = "MissingRefundReason";
    public const string MissingStudent = "MissingStudent";
    public const string NoAmount = "NoAmount";
    public const string NoLines = "NoLines";
    public const string NoOpenFiscalYear = "NoOpenFiscalYear";
    public const string RecordNotFound = "RecordNotFound";
    public const string RefundExceedsInstallment = "RefundExceedsInstallment";
    public const string UnauthorizedUser = "UnauthorizedUser";
    public const string UnsupportedEditSource = "UnsupportedEditSource";
    public const string VoucherTypeMismatch = "VoucherTypeMismatch";
}
