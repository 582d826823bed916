namespace TeldaLio.Web.Models;

/// <summary>
/// One cost center for the management list: its tree position, how many
/// direct children it has, and how often it is used.
/// </summary>
public sealed record CostCenterListItem(
    int CenterID,
    string CenterCode,
    string CenterName,
    int? ParentID,
    string? ParentName,
    bool IsActive,
    string? CenterType,
    string? Notes,
    int ChildCount,
    int UsageCount);
