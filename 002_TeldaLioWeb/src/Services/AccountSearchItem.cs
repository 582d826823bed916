namespace TeldaLio.Web.Services;

/// <summary>Serializable row for account picker search.</summary>
public sealed record AccountSearchItem(int AccountID, string AccountCode, string AccountName);
