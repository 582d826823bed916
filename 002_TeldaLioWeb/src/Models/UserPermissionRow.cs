/*
 * Holds one user's permissions on one form for nine actions, each given three times: as a role
 * flag, as a nullable user flag, and as an effective flag.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// As a positional record it has value equality over all 31 members, so two rows compare equal only
/// when every ID, name and flag matches.
/// </summary>
public sealed record UserPermissionRow(
    int    PermissionID,
    int    UserID,
    string FormName,
    string FormDisplayName,
    bool RoleCanView, bool RoleCanAdd,   bool RoleCanEdit,
    bool RoleCanDelete, bool RoleCanPrint, bool RoleCanExport,
    bool RoleCanReview, bool RoleCanCancel, bool RoleCanApprove,
    bool? UserCanView, bool? UserCanAdd,   bool? UserCanEdit,
    bool? UserCanDelete, bool? UserCanPrint, bool? UserCanExport,
    bool? UserCanReview, bool? UserCanCancel, bool? UserCanApprove,
    bool EffectiveCanView, bool EffectiveCanAdd,   bool EffectiveCanEdit,
    bool EffectiveCanDelete, bool EffectiveCanPrint, bool EffectiveCanExport,
    bool EffectiveCanReview, bool EffectiveCanCancel, bool EffectiveCanApprove);
