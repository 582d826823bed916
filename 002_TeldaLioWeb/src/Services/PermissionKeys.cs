namespace TeldaLio.Web.Services;

/// <summary>Permission forms of the settings and dashboard screens, and the actions they are checked by.</summary>
public static class PermissionKeys
{
    public const string SettingsRead = "FrmInstitutionSettings";
    public const string SettingsWrite = "FrmInstitutionSettings";
    public const string CompanyInfo = "FrmCompanyInfo";
    public const string CommercialLedger = "FrmAccounts";
    public const string CommercialInvoices = "FrmSalesInvoice";
    public const string CommercialInventory = "FrmStockBalance";

    /// <summary>Administrative reading and writing.</summary>
    public static class Scopes
    {
        public const string Admin = PermissionService.View;
        public const string AdminWrite = PermissionService.Edit;
    }
}

/// <summary>The action a permission check asks about.</summary>
public static class PermissionAction
{
    public const string View = PermissionService.View;
}

/// <summary>The level of access a permission check asks about.</summary>
public static class PermissionLevel
{
    public const string Read = PermissionService.View;
}

/// <summary>Permission form codes of the screens whose counters the notification bell shows.</summary>
public static partial class FormCodes
{
    public const string Tuition = "FrmTuition";
    public const string FinancialPayments = "FrmFinancialPayments";
    public const string ReportsTuition = "FrmReportsTuition";
    public const string FinancialDebtors = "FrmFinancialDebtors";
    public const string HrPayrollRunView = "FrmPayrollRunView";
    public const string DashboardPayroll = "FrmDashboardPayroll";
    public const string BalanceTransfer = "FrmBalanceTransfer";
    public const string Admissions = "FrmAdmissions";
}
