/*
 * Describes how an installed database schema compares with the version this build requires, and
 * signals a version mismatch with an exception. The status record gathers the two version strings,
 * upgrade and newer-database flags, table counts, missing tables and columns, privileges and a
 * message. The exception picks its message wording from the newer-database flag and keeps all
 * three arguments as properties.
 */
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// One absent column, named by its table and column.
/// </summary>
public sealed record MissingColumnInfo(string TableName, string ColumnName);

public sealed record DatabaseUpgradeStatus(
    string InstalledVersion,
    string RequiredVersion,
    bool NeedsUpgrade,
    bool DatabaseIsNewer,
    int TableCount,
    int TemplateTableCount,
    IReadOnlyList<string> MissingTables,
    IReadOnlyList<MissingColumnInfo> MissingColumns,
    IReadOnlyList<string> SchemaPrivileges,
    string UpgradeMessage);

/// <summary>Thrown when the installed database schema version does not match the version this build requires.</summary>
public sealed class DatabaseSchemaMismatchException(
    string installedVersion,
    string requiredVersion,
    bool databaseIsNewer) : InvalidOperationException(
    databaseIsNewer
        ? $"Database schema version {installedVersion} is newer than the required version {requiredVersion}."
        : $"Database schema version {installedVersion} does not match the required version {requiredVersion}.")
{
    public string InstalledVersion { get; } = installedVersion;
    public string RequiredVersion { get; } = requiredVersion;
    public bool DatabaseIsNewer { get; } = databaseIsNewer;
}
