/*
 * HTTP API behind the live staff attendance page: a day dashboard, a server-sent event stream, a
 * paged punch list, a queue of unmatched device punches with a linking action, and re-derivation
 * of attendance over a date range. Every action first resolves the caller through the permission
 * service and checks it against one form slug, View for reads and Edit for changes. Device status
 * joins registry records with runtime state from the sync service. Linking and re-derivation go
 * through the event ingestor and are then written to the audit log.
 */
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Devices;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using System.Threading.Channels;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// صفحه زنده حضور کارکنان: داشبورد روز، جریان زنده، تراکنش‌ها و صف تطبیق.
/// وضعیت دستگاه از وضعیت لحظه‌ای خوانده می‌شود و در نبود آن از ثبت دستگاه.
/// اسلاگ فرم: <c>School.StaffAttendanceLive</c>.
/// </summary>
[ApiController]
[Route("api/school/staff-attendance-live")]
[Filters.RequireFeature("Staff")]
public sealed class StaffAttendanceLiveController : ControllerBase
{
    /// <summary>
    /// Form slug used by every permission check and by the permissions listing.
    /// </summary>
    const string Form = "School.StaffAttendanceLive";

    /// <summary>
    /// Web defaults give camelCase property names on the streamed events. One shared instance lets
    /// the serializer reuse its cached metadata.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly StaffAttendanceBoardService board;
    private readonly DeviceEventIngestor ingestor;
    private readonly DeviceSyncService sync;
    private readonly DeviceRegistryService registry;
    private readonly PermissionService permissions;
    private readonly AuditLogService audit;

    public StaffAttendanceLiveController(
        StaffAttendanceBoardService board,
        DeviceEventIngestor ingestor,
        DeviceSyncService sync,
        DeviceRegistryService registry,
        PermissionService permissions,
        AuditLogService audit)
    {
        this.board = board; this.ingestor = ingestor; this.sync = sync;
        this.registry = registry; this.permissions = permissions; this.audit = audit;
    }

    // ───────────────────────────────────────────────────── دسترسی فرم

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Only looks up the flags. No Ensure check is made, so the page can learn what the user
        // may do before any guarded call.
        var p = await permissions.GetPermissionsAsync(Uid(), Form);
        return Ok(p);
    }

    // ───────────────────────────────────────────────────── داشبورد روز

    [HttpGet("day")]
    public async Task<IActionResult> Day([FromQuery] DateTime? date)
    {
        await permissions.EnsureAsync(Uid(), Form, "View");

        // Runtime values win and registry values fill the gaps. For example, a device with no
        // runtime entry and IsEnabled false reports "Disabled". Select is deferred, so GetRuntime
        // runs only when the response is serialized.
        var devices = (await registry.ListAsync()).Select(d =>
        {
            var rt = sync.GetRuntime(d.DeviceID);
            return new
            {
                d.DeviceID,
                d.DeviceName,
                d.Location,
                d.IsEnabled,
                State = rt?.State ?? (d.IsEnabled ? "Registered" : "Disabled"),
                Message = rt?.Message ?? d.LastError,
                LiveChannel = rt?.LiveChannel ?? false,
                LastContactAt = rt?.LastContactAt ?? d.LastSeenAt
            };
        });

        // With no date given, the server's local today is used.
        var board2 = await board.GetDayAsync(date ?? DateTime.Today);
        return Ok(new { board = board2, devices });
    }

    // ───────────────────────────────────────────────────── جریان زنده SSE

    [HttpGet("stream")]
    public async Task Stream([FromServices] AttendanceLiveFeed feed, CancellationToken ct)
    {
        await permissions.EnsureAsync(Uid(), Form, "View");

        // These headers and DisableBuffering make each event reach the browser as soon as it is
        // flushed, not when a buffer fills.
        Response.ContentType = "text/event-stream; charset=utf-8";
        Response.Headers.CacheControl = "no-cache";
        Response.Headers["X-Accel-Buffering"] = "no";      // پشت nginx بافر نشود
        HttpContext.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        // The finally block unsubscribes on every exit path, so a closed tab does not leave a
        // subscriber behind.
        var (id, reader) = feed.Subscribe();
        try
        {
            // The initial ready event tells the client that the subscription is active.
            await Response.WriteAsync("event: ready\ndata: {}\n\n", ct);
            await Response.Body.FlushAsync(ct);

            while (!ct.IsCancellationRequested)
            {
                // heartbeat هر ۲۵ ثانیه — برای پروکسی‌ها و تشخیص قطع مرورگر.
                using var beat = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A fresh linked source each pass restarts the 25-second timer after every
                // delivered event. It fires either on that timeout or on client disconnect.
                beat.CancelAfter(TimeSpan.FromSeconds(25));
                try
                {
                    var evt = await reader.ReadAsync(beat.Token);
                    // LivePunch becomes "punch" and every other event type "status". Serializing
                    // by runtime type keeps derived-type properties.
                    var name = evt is LivePunch ? "punch" : "status";
                    await Response.WriteAsync(
                        $"event: {name}\ndata: {JsonSerializer.Serialize(evt, evt.GetType(), Json)}\n\n", ct);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Reached only when the timer fired and the request is still live, so a ping
                    // is sent and the loop continues.
                    await Response.WriteAsync("event: ping\ndata: {}\n\n", ct);
                }
                await Response.Body.FlushAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally { feed.Unsubscribe(id); }
    }

    // ───────────────────────────────────────────────────── تراکنش‌ها

    [HttpGet("punches")]
    public async Task<IActionResult> Punches([FromQuery] DateTime? from, [FromQuery] DateTime? to,
        [FromQuery] int? staffId, [FromQuery] int? deviceId, [FromQuery] string? match,
        [FromQuery] bool includeIgnored = false, [FromQuery] int page = 1, [FromQuery] int pageSize = 100)
    {
        await permissions.EnsureAsync(Uid(), Form, "View");
        // From defaults to today and to defaults to from, giving one day. A reversed range is
        // swapped, and spans over 366 days are rejected, e.g. 2024-01-01 to 2025-01-02 is 367
        // days.
        var f = from ?? DateTime.Today;
        var t = to ?? f;
        if (t < f) (f, t) = (t, f);
        if ((t - f).TotalDays > 366) return BadRequest(new { message = "" });

        // Page and pageSize pass through unchecked and are echoed back with the total.
        var (data, total) = await board.GetPunchesAsync(f, t, staffId, deviceId, match, includeIgnored, page, pageSize);
        return Ok(new { data, total, page, pageSize });
    }

    // ───────────────────────────────────────────────────── صف تطبیق

    [HttpGet("unmatched")]
    public async Task<IActionResult> Unmatched()
    {
        await permissions.EnsureAsync(Uid(), Form, "View");
        return Ok(await board.GetUnmatchedAsync());
    }

    [HttpPost("unmatched/link")]
    public async Task<IActionResult> Link([FromBody] LinkRequest req)
    {
        await permissions.EnsureAsync(Uid(), Form, "Edit");
        // All three identifiers are required before any data changes.
        if (req.DeviceID <= 0 || string.IsNullOrWhiteSpace(req.EmployeeNo) || req.StaffID <= 0)
            return BadRequest(new { message = "" });

        // The employee number is trimmed before matching. The ingestor returns how many events
        // were linked and how many days they touched.
        var (events, days) = await ingestor.LinkAsync(req.DeviceID, req.EmployeeNo.Trim(), req.StaffID, Uid());
        await audit.SafeLogAsync("AttendanceLinked", "Attendance", req.DeviceID.ToString(), req.EmployeeNo,
            null, new { req.EmployeeNo, req.StaffID, events, days }, "Web", null);
        return Ok(new { events, days, message = $" {req.EmployeeNo} {events} .  {days}  " });
    }

    // ───────────────────────────────────────────────────── دریافت مجدد

    [HttpPost("rederive")]
    public async Task<IActionResult> Rederive([FromBody] RederiveRequest req)
    {
        await permissions.EnsureAsync(Uid(), Form, "Edit");
        // Unlike Punches, a reversed range is rejected here, not swapped.
        if (req.To < req.From || (req.To - req.From).TotalDays > 366)
            return BadRequest(new { message = "" });

        // A null StaffID is passed through as is, and the audit target id is then null too.
        var (events, skipped) = await ingestor.RederiveDetailedAsync(req.From, req.To, req.StaffID, Uid());
        await audit.SafeLogAsync("AttendanceRederived", "Attendance", req.StaffID?.ToString(), null, null,
            null, "Web",
            $"{req.From:yyyy-MM-dd} : {req.To:yyyy-MM-dd}   {events} {(skipped > 0 ? $"  {skipped}" : "")}");
        return Ok(new { events, skipped, message = $" {events}  " + (skipped > 0 ? $" — {skipped}  " : "") });
    }

    /// <summary>
    /// Every action derives the acting user from the request context through the permission
    /// service.
    /// </summary>
    private int Uid() => permissions.GetUserId(HttpContext);
}

// ───────────────────────────────────────────────────── درخواست‌ها

public sealed record LinkRequest(int DeviceID, string EmployeeNo, int StaffID);
/// <summary>
/// From and To are compared as given, time parts included.
/// </summary>
public sealed record RederiveRequest(DateTime From, DateTime To, int? StaffID);
