using TeldaLio.Web.Services.Security;
using MySqlConnector;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;

namespace TeldaLio.Web.Services.Settings;

/// <summary>How many backups of each kind to keep.</summary>
public sealed record BackupRetention(int Daily, int Session, int Manual, int Safety);

/// <summary>Metadata for one .sql.gz in the backup folder.</summary>
public sealed record BackupFileInfo(string FileName, string Label, long SizeBytes, DateTime CreatedAt, string Kind = "manual");
