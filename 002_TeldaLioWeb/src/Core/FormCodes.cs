namespace TeldaLio.Core.ValueObjects;

/// <summary>Form names that permission checks outside their own controllers refer to.</summary>
public static class FormCodes
{
    /// <summary>The chart of accounts form (AccountsController).</summary>
    public const string MoneyAccounts = "FrmAccounts";
}
