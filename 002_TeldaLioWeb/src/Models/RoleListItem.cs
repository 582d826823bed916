/*
 * Immutable role row pairing its name with a system flag and a user count.
 */
namespace TeldaLio.Web.Models;

public sealed record RoleListItem(
    int RoleID,
    string RoleName,
    bool IsSystem,
    int UsersCount);
