/*
 * Immutable user records: a list row for display, plus request shapes for saving users and
 * changing passwords.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// IsOwner defaults to false, so callers may leave it out when constructing a row.
/// </summary>
public sealed record UserListItem(
    int UserID,
    string UserName,
    string FullName,
    bool IsActive,
    int? RoleID,
    string? RoleName,
    int? CashBoxID,
    string? CashBoxName,
    int? DefaultCostCenterID,
    string? DefaultCostCenterName,
    int? DefaultBankAccountId,
    string? DefaultBankAccountName,
    bool HasFinancialHistory,
    bool IsOwner = false);

public sealed record SaveUserRequest(
    string UserName,
    string FullName,
    string? Password,
    bool IsActive,
    int? RoleID,
    int? CashBoxID,
    int? DefaultCostCenterID,
    int? DefaultBankAccountId);

public sealed record ChangePasswordRequest(
    string? CurrentPassword,
    string? NewPassword);

/// <summary>
/// Unlike ChangePasswordRequest, this carries no current password.
/// </summary>
public sealed record AdminChangePasswordRequest(string? NewPassword);
