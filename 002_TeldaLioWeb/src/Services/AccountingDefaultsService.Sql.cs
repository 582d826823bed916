namespace TeldaLio.Web.Services;

/// <summary>The SQL, parameter names and keys that AccountingDefaultsService reads with.</summary>
public sealed partial class AccountingDefaultsService
{
    public const string NoCashPriceMessage = "الحساب المطلوب ليس من حسابات الصندوق والبنك.";

    private const string CashSourceNone = "none";

    /// <summary>Where a resolved cash account or cost centre came from.</summary>
    private static class RuleConstants
    {
        public const string CashSourceUser = "user";
        public const string CashSourceDefault = "default";
        public const string CashSourceAutoOnly = "auto";
        public const string CenterSourceDocKind = "doc_kind";
    }

    /// <summary>Setting keys of the per-document-kind cost centres.</summary>
    private static class KvPayRest
    {
        public const string DefaultCostCenter = "DefaultCostCenterID";
        public const string PurchaseCostCenter = "PurchaseCostCenterID";
    }

    /// <summary>Permission columns on <see cref="OverrideForm"/> for changing the defaults.</summary>
    private static class CostCenter
    {
        public const string PermChangeCashAccount = PermissionCols.CanEdit;
        public const string PermChangeCostCenter = PermissionCols.CanEdit;
    }

    private static class P
    {
        public const string CenterID = "@CenterID";
        public const string CostCenterID = "@CenterID";
        public const string PostingRuleKey = "@RuleKey";
        public const string RuleKey = "@RuleKey";
        public const string UserID = "@UserID";
    }

    private const string SqlCostCenterIsActive =
        "SELECT 1 FROM Cost_Centers WHERE Cost_Center_ID = @CenterID AND Is_Active = 1 LIMIT 1";

    private const string SqlCostCenterName =
        "SELECT Cost_Center_Name FROM Cost_Centers WHERE Cost_Center_ID = @CenterID";

    /// <summary>The active centre marked as head office.</summary>
    private const string SqlSystemCostCenter =
        "SELECT Cost_Center_ID, Cost_Center_Name FROM Cost_Centers WHERE Is_Active = 1 AND Cost_Center_Type = 'Head' ORDER BY Cost_Center_ID LIMIT 1";

    private const string SqlSystemDefaultCash = """
        SELECT a.AccountID, a.AccountCode, a.AccountName
        FROM posting_account_rule_master r
        JOIN accounts a ON a.AccountID = COALESCE(r.OverrideAccountID, r.DefaultAccountID)
        WHERE r.RuleKey = @RuleKey AND r.IsEnabled = 1
        """;

    private const string SqlSettingValue =
        "SELECT SettingValue FROM SchoolSettings WHERE SettingKey = @RuleKey LIMIT 1";

    private const string SqlUserDefaultAccounts =
        "SELECT CashBoxID, DefaultCostCenterID FROM users WHERE UserID = @UserID";
}
