/*
 * Handles per-device licensing of clients, which are identified by a long-lived token cookie.
 * Anonymous callers can ask for their own device state or redeem a pairing ticket. In both cases
 * the controller reads the presented cookie, works out whether the caller counts as local, and
 * reissues the cookie when the service returns a different token. The remaining endpoints let
 * users with the database-settings form rights list seats and devices, approve devices by id or
 * token, block or delete devices, and issue pairing tickets. Each of these turns an
 * InvalidOperationException from the device service into a 400 response carrying the exception
 * message.
 */
using System.Net;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>Per-client device licensing.
/// <c>me</c> is AllowAnonymous on purpose: when no device cookie is trusted
/// yet, the login page still needs to fetch the caller's own token.
/// The management endpoints gate on <c>FrmDbSettings</c> like DataIntegrityController.</summary>
[ApiController]
[Route("api/client-devices")]
public sealed class ClientDevicesController : ControllerBase
{
    private readonly ClientDeviceService devices;
    private readonly PermissionService permissions;
    /// <summary>
    /// Read for the local-passwordless setting on each anonymous request, not once at construction.
    /// </summary>
    private readonly IConfiguration configuration;

    private const string FormName = "FrmDbSettings";

    public ClientDevicesController(ClientDeviceService devices, PermissionService permissions, IConfiguration configuration)
    {
        this.devices = devices;
        this.permissions = permissions;
        this.configuration = configuration;
    }

    [HttpGet("me")]
    [AllowAnonymous]
    public async Task<IActionResult> Me()
    {
        // With no cookie sent, presented stays null, and the service decides what token to issue.
        this.Request.Cookies.TryGetValue(ClientDeviceService.CookieName, out var presented);
        System.Net.IPAddress? remote = this.HttpContext.Connection.RemoteIpAddress;
        // A caller counts as loopback only when the setting (true when absent) is on and the
        // remote address is a loopback one. A missing remote address also counts as loopback.
        bool isLoopback = this.configuration.GetValue("DatabaseSettings:AllowLocalPasswordlessPin", true)
            && (remote == null || System.Net.IPAddress.IsLoopback(remote));
        // The issued token feeds both the cookie and the response's display forms. A token
        // starting "abcdefgh" gives the short form "abcd-efgh" and "DFabcdefgh…"; a token under 8
        // characters is shown unchanged. can is true only for DeviceGate.Allowed.
        var (gate, issuedToken, serverFingerprint) = await this.devices.CheckAsync(
            presented,
            isLoopback,
            this.Request.Headers.UserAgent.ToString(),
            remote?.ToString());

        // A returning client (or the server itself) gets the token cookie
        // (re)issued so it's always ready for the next connection.
        if (!string.Equals(presented, issuedToken, StringComparison.Ordinal))
        {
            // The cookie is written only when the token changed, so an unchanged client gets no
            // Set-Cookie. HttpOnly hides it from page scripts, IsEssential lets it be set
            // regardless of consent policy, and it expires after five years.
            this.Response.Cookies.Append(ClientDeviceService.CookieName, issuedToken, new CookieOptions
            {
                HttpOnly = true, SameSite = SameSiteMode.Lax, IsEssential = true,
                Expires = DateTimeOffset.UtcNow.AddYears(5),
            });
        }

        // Besides the raw token, operators get a short grouped form and a
        // "DF"-prefixed form that are easier to read aloud.
        return this.Ok(new
        {
            deviceToken = issuedToken,                                                    // raw cookie value
            shortFingerprint = !string.IsNullOrEmpty(issuedToken) && issuedToken.Length >= 8
                ? $"{issuedToken[..4]}-{issuedToken.Substring(4, 4)}" : issuedToken,     // lookup/display
            deviceFingerprint = !string.IsNullOrEmpty(issuedToken) ? "DF" + issuedToken : string.Empty, // read-aloud form
            state = gate.ToString(),
            can = gate == DeviceGate.Allowed,
            isLoopback,
            serverFingerprint,
        });
    }

    /// <summary>
    /// Seat status and the device list come from two separate awaited calls, so the response is a
    /// snapshot over both rather than one atomic read.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List()
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "View");
        var status = await this.devices.GetSeatStatusAsync();
        var devices = await this.devices.ListAsync();
        return this.Ok(new { status, devices });
    }

    /// <summary>
    /// A missing body binds to null, and the null-conditional passes a null device name, leaving
    /// naming to the service.
    /// </summary>
    [HttpPost("{id:int}/approve")]
    public async Task<IActionResult> Approve(int id, [FromBody] ApproveDeviceRequest req)
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "Edit");

        try
        {
            // The acting user's id is passed along so the service can record who approved the
            // device. Exceptions other than InvalidOperationException are not caught here.
            await this.devices.ApproveAsync(id, req?.DeviceName, this.permissions.GetUserId(this.HttpContext));
            return this.Ok(new { message = "دستگاه تأیید شد." });
        }
        catch (InvalidOperationException ex)
        {
            return this.BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Approves a device identified by the token it presented, for clients that have no row id on
    /// hand.
    /// </summary>
    [HttpPost("approve-by-token")]
    public async Task<IActionResult> ApproveByToken([FromBody] ApproveByTokenRequest req)
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "Edit");

        try
        {
            await this.devices.ApproveByTokenAsync(req.DeviceToken, req.DeviceName, this.permissions.GetUserId(this.HttpContext));
            return this.Ok(new { message = "دستگاه تأیید شد." });
        }
        catch (InvalidOperationException ex)
        {
            return this.BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Blocking records the acting user, like approval; a rejected block comes back as 400 with the
    /// service's message.
    /// </summary>
    [HttpPost("{id:int}/block")]
    public async Task<IActionResult> Block(int id)
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "Edit");

        try
        {
            await this.devices.BlockAsync(id, this.permissions.GetUserId(this.HttpContext));
            return this.Ok(new { message = "دستگاه مسدود شد." });
        }
        catch (InvalidOperationException ex)
        {
            return this.BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("pairing-ticket")]
    public async Task<IActionResult> CreatePairingTicket([FromBody] CreatePairingTicketRequest req)
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "Edit");
        try
        {
            // The ticket is tied to the creating user. An 8-character code such as "ABCD1234" is
            // also returned as "ABCD-1234", and codes of any other length are returned as they
            // are.
            PairingTicketInfo t = await this.devices.CreatePairingTicketAsync(req?.DeviceName, this.permissions.GetUserId(this.HttpContext));

            // An 8-char ticket code is also returned grouped for reading aloud.
            return this.Ok(new
            {
                ticketCode = t.TicketCode,
                groupedCode = t.TicketCode.Length == 8 ? t.TicketCode[..4] + "-" + t.TicketCode[4..] : t.TicketCode,
                suggestedDeviceName = t.SuggestedDeviceName,
                expiresAtUtc = t.ExpiresAtUtc,
                seatLimit = t.SeatLimit,
                seatsLeft = t.SeatsLeft,
                message = "بلیط ثبت دستگاه ایجاد شد."
            });
        }
        catch (InvalidOperationException ex)
        {
            return this.BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Anonymous, so a device with no trusted cookie yet can pair itself. It uses the same cookie
    /// and loopback rules as Me.
    /// </summary>
    [HttpPost("redeem-pairing-ticket")]
    [AllowAnonymous]
    public async Task<IActionResult> RedeemPairingTicket([FromBody] RedeemPairingTicketRequest req)
    {
        this.Request.Cookies.TryGetValue(ClientDeviceService.CookieName, out var presented);
        System.Net.IPAddress? remote = this.HttpContext.Connection.RemoteIpAddress;
        bool isLoopback = this.configuration.GetValue("DatabaseSettings:AllowLocalPasswordlessPin", true)
            && (remote == null || System.Net.IPAddress.IsLoopback(remote));
        try
        {
            var (deviceToken, serverFingerprint) = await this.devices.RedeemPairingTicketAsync(
                req?.TicketCode,
                presented,
                isLoopback,
                this.Request.Headers.UserAgent.ToString(),
                remote?.ToString(),
                req?.DeviceName);
            // As in Me, the cookie is rewritten only when the redeemed token differs from the one
            // presented.
            if (!string.Equals(presented, deviceToken, StringComparison.Ordinal))
            {
                this.Response.Cookies.Append(ClientDeviceService.CookieName, deviceToken, new CookieOptions
                {
                    HttpOnly = true, SameSite = SameSiteMode.Lax, IsEssential = true,
                    Expires = DateTimeOffset.UtcNow.AddYears(5),
                });
            }

            return this.Ok(new { deviceToken, paired = true, serverFingerprint });
        }
        catch (InvalidOperationException ex)
        {
            return this.BadRequest(new { message = ex.Message });
        }
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        // Deletion requires the Delete right rather than Edit.
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "Delete");

        try
        {
            await this.devices.DeleteAsync(id);
            return this.Ok(new { message = "دستگاه حذف شد." });
        }
        catch (InvalidOperationException ex)
        {
            return this.BadRequest(new { message = ex.Message });
        }
    }
}

/// <summary>
/// Request bodies bound from JSON. A null DeviceName lets the service pick or keep a name.
/// </summary>
public sealed record ApproveDeviceRequest(string? DeviceName);
public sealed record ApproveByTokenRequest(string DeviceToken, string? DeviceName);
public sealed record CreatePairingTicketRequest(string? DeviceName);
public sealed record RedeemPairingTicketRequest(string? TicketCode, string? DeviceName);
