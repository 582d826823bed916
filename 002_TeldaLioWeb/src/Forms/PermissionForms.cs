namespace TeldaLio.Web.Forms;

/// <summary>Permission form names of the accounting screens; each value is its own name.</summary>
public static class PermissionForms
{
    public const string FrmCostCenters = "FrmCostCenters";
    public const string FrmCurrencies = "FrmCurrencies";
    public const string FrmFinancialStatements = "FrmFinancialStatements";
}
