namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// Lightweight snapshot of a data-entry form: its name, the group it
/// belongs to, and whether it is live.
/// </summary>
public sealed record FormInfo(string Name, string Group, bool IsLive);
