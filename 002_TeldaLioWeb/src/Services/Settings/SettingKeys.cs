namespace TeldaLio.Web.Services.Settings;

/// <summary>Keys of the rows in system_settings.</summary>
public static class SettingKeys
{
    public const string FirstSetupCompleted = "FirstSetupCompleted";
}
