/*
 * Holds one device's live sync status as settable properties, with string constants naming the
 * states that State can be given.
 */
using System;

namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Live sync status pushed to the UI.
/// </summary>
public sealed class DeviceRuntime
{
    public const string Disabled = "disabled";
    public const string Unauthorised = "unauthorised";
    public const string Unconfigured = "unconfigured";
    public const string Connecting = "connecting";
    public const string Connected = "connected";

    /// <summary>
    /// State starts as "idle", which is not one of the constants above, so a runtime that no state
    /// has been assigned to yet reports idle.
    /// </summary>
    public string State { get; set; } = "idle";
    public string Message { get; set; }
    public bool LiveChannel { get; set; }
    /// <summary>
    /// Starts as true, so the live channel counts as supported until something sets this to false.
    /// </summary>
    public bool LiveChannelSupported { get; set; } = true;
    public DateTime? LastContactAt { get; set; }
    public DateTime? LastFetchAt { get; set; }
    public double? ClockDriftSeconds { get; set; }
    public DateTime? ClockCheckedAt { get; set; }
    public string LastClockFix { get; set; }
    public IngestSummary LastIngest { get; set; }
    public int PendingSync { get; set; }
}
