using TeldaLio.Web.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using MySqlConnector;

namespace TeldaLio.Web.Services.Settings;

/// <summary>Ties an issued cookie to the account's current state, so that
/// changes to it take effect on the next request.
///
/// Each cookie carries a stamp of the account's password hash at sign-in;
/// once the stored hash changes, the stamp stops matching and every session
/// opened with it is invalidated. The account row is re-read on every
/// request, so a missing or inactive account is signed out right away.
///
/// MustChangePasswordClaim is re-checked the same way, but unlike the stamp
/// it doesn't sign the user out: the claim is updated and the cookie
/// re-issued.</summary>
public static class SessionGuard
{
    public const string StampClaim = "PwdStamp";
    public const string MustChangePasswordClaim = "MustChangePassword";

    /// <summary>
    /// Stamp is the first 8 bytes of SHA-256 over the UTF-8 hash, as 16 upper-case hex characters;
    /// a null hash is stamped like an empty one.
    /// </summary>
    public static string StampOf(string passwordHash) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(passwordHash ?? "")), 0, 8);

    /// <summary>Cookie-authenticated requests only. If the cookie carries no
    /// stamp, or the account's current PasswordHash (a fresh read — not on
    /// the principal) no longer produces it, the principal is rejected and
    /// the cookie deleted.</summary>
    public static async Task ValidatePrincipalAsync(CookieValidatePrincipalContext ctx)
    {
        // A principal without a positive user id is rejected.
        if (!int.TryParse(ctx.Principal?.FindFirst("userId")?.Value, out int userId) || userId <= 0)
        { await RejectAsync(ctx); return; }

        // A new connection per validated request, disposed when the method returns.
        var factory = ctx.HttpContext.RequestServices.GetRequiredService<MelroliaConnectionFactory>();
        await using var cn = factory.CreateConnection();
        await cn.OpenAsync();
        // LEFT JOINs keep the user row even with no permission row for the role; the first column
        // is then NULL.
        await using var cmd = new MySqlCommand(
            "SELECT cls.CanShowImplementerToStudent,u.PasswordHash,COALESCE(u.PasswordChangePolicy,u.MustChangePassword) " +
            "FROM dbo_users u LEFT JOIN dbo_panelCoursePermissions r ON r.Role=u.Role " +
            "LEFT JOIN dbo_panelClassPermissions cls ON cls.Role=u.Role " +
            "WHERE u.Id=@i AND u.IsActive=1", cn);
        // Only active users match, so a deactivated account yields no row.
        cmd.Parameters.AddWithValue("@i", userId);
        await using var rd = await cmd.ExecuteReaderAsync();

        bool exists = await rd.ReadAsync();
        // Read the whole row, then release the reader before going on.
        bool mustChange = false;
        // Stays empty when no row was read; that case is rejected before the stamp is compared.
        string stamp = "";
        bool allowImpl = false;
        if (exists)
        {
            // Convert.ToInt32 of a NULL column (no matching class-permission row) throws rather
            // than returning 0, so NULL is read as not set.
            allowImpl = !rd.IsDBNull(0) && Convert.ToInt32(rd.GetValue(0)) == 1;
            stamp = rd.GetString(1);
            // The password-change policy wins over MustChangePassword when it is not NULL.
            mustChange = Convert.ToInt32(rd.GetValue(2)) == 1;
        }
        // Released here so the reader is not held open while signing out or renewing.
        await rd.DisposeAsync();

        // No row, a missing stamp or one that
        // no longer matches the account's current hash → sign out.
        if (!exists
         || ctx.Principal.FindFirst(StampClaim)?.Value is not { } s
         || !string.Equals(s, StampOf(stamp), StringComparison.Ordinal)) { await RejectAsync(ctx); return; }

        // The must-change-password flag is re-read every request; when it
        // differs from the claim, the claim is replaced and ctx.ShouldRenew
        // re-issues (and so persists) the cookie.
        if (mustChange != (ctx.Principal.FindFirst(MustChangePasswordClaim)?.Value == "1"))
        {
            // The claim is edited in place on the current identity before the principal is handed
            // back.
            var identity = (System.Security.Claims.ClaimsIdentity)ctx.Principal.Identity!;
            var staleClaim = identity.FindFirst(MustChangePasswordClaim);
            if (staleClaim is not null) identity.RemoveClaim(staleClaim);
            if (mustChange) identity.AddClaim(new System.Security.Claims.Claim(MustChangePasswordClaim, "1"));

            // Passing the same principal lets the handler pick up the edited claims; ShouldRenew
            // writes them into a fresh cookie.
            ctx.ReplacePrincipal(ctx.Principal);
            ctx.ShouldRenew = true;
        }
    }

    /// <summary>
    /// Rejecting alone only fails this request; signing out of the admin scheme also deletes the
    /// cookie.
    /// </summary>
    private static async Task RejectAsync(CookieValidatePrincipalContext ctx)
    {
        ctx.RejectPrincipal();
        await ctx.HttpContext.SignOutAsync(AdminAuthEndpoints.AdminScheme);
    }
}
