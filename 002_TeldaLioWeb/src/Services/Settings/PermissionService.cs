namespace TeldaLio.Web.Services.Settings;

/// <summary>One row in the permission matrix UI: flat permission grid.</summary>
public sealed record PermissionMatrixRow(
    string FormName,
    string DisplayName,
    string Group,
    bool IsLive,
    Dictionary<string, bool> Role,
    Dictionary<string, bool?> User,
    Dictionary<string, bool> Effective);

/// <summary>
/// Values is keyed like the row dictionaries; a null value differs from false, unlike Role and
/// Effective.
/// </summary>
public sealed record PermissionPatch(string FormName, Dictionary<string, bool?> Values);
