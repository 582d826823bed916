using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Devices;

/// <summary>Attendance thresholds, loaded from the shared attendance settings.</summary>
public sealed record AttendanceRules(
    int DuplicatePunchSeconds,   // collapse repeat scans of one card within this many s
    int MinOutGapMinutes)        // verification error: out this soon after in
{
    /// <summary>
    /// Rules come from the shared settings, so they change whenever those settings change.
    /// </summary>
    public static class Keys
    {
        public const string DuplicateWindowSeconds = GQ.AttSettingPrefix + "DuplicatePunchSeconds";
        public const string MinOutGapMinutes = GQ.AttSettingPrefix + "MinOutGapMinutes";
    }

    public static async Task<AttendanceRules> LoadAsync(DbConnection conn)
        => (await AttendanceSettings.LoadAsync(conn)).Rules;
}
