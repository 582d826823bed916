/*
 * Two immutable records carry a role's per-form permission flags: a list item that names the role,
 * and a save request that omits it.
 */
namespace TeldaLio.Web.Models;

public sealed record RolePermissionListItem(
    int RoleID,
    string FormName,
    bool CanView,
    bool CanAdd,
    bool CanEdit,
    bool CanDelete,
    bool CanPrint,
    bool CanExport,
    bool CanReview,
    bool CanCancel,
    bool CanApprove,
    bool CanPost,
    bool CanVoid);

/// <summary>
/// Review, cancel, approve, post and void flags that are left out default to false.
/// </summary>
public sealed record SaveRolePermissionsRequest(
    string FormName,
    bool CanView,
    bool CanAdd,
    bool CanEdit,
    bool CanDelete,
    bool CanPrint,
    bool CanExport,
    bool CanReview = false,
    bool CanCancel = false,
    bool CanApprove = false,
    bool CanPost = false,
    bool CanVoid = false);
