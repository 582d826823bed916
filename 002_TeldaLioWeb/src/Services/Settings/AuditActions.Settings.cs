namespace TeldaLio.Web.Services.Settings;

/// <summary>Action names that audit entries are written under.</summary>
public static partial class AuditActions
{
    public const string MoneyFormatChanged = "MoneyFormatChanged";
}
