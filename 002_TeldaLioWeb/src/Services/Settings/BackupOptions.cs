namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// Settings for automatic backup. Kept as a configurable class (bound from
/// appsettings "Backup" section) so an operator can point at the right
/// mysqldump binary or change the schedule without a recompile.
/// </summary>
public sealed class BackupOptions
{
    /// <summary>The configuration section these options are bound from.</summary>
    public const string SectionName = "Backup";

    /// <summary>Path to the mysqldump binary.</summary>
    public string MysqldumpPath { get; set; } = "mysqldump";

    /// <summary>Folder backups are written to; relative paths resolve under the content root.</summary>
    public string BackupFolder { get; set; } = "App_Data/backups";

    /// <summary>Rolling retention for backup files.</summary>
    public int MaxBackupsToKeep { get; set; } = 30;

    /// <summary>Local time of day the automatic daily dump runs (HH:mm, 24h).</summary>
    public string DailyBackupTime { get; set; } = "23:59";

    /// <summary>Also dump once automatically on every logout.</summary>
    public bool BackupOnLogout { get; set; } = true;
}
