/*
 * Carries one form name with nullable permission flags; CanPost and CanVoid default to null, so
 * callers may omit them.
 */
namespace TeldaLio.Web.Models;

public sealed record SaveUserPermissionRequest(
    string FormName,
    bool? CanView,
    bool? CanAdd,
    bool? CanEdit,
    bool? CanDelete,
    bool? CanPrint,
    bool? CanExport,
    bool? CanReview,
    bool? CanCancel,
    bool? CanApprove,
    bool? CanPost = null,
    bool? CanVoid = null);
