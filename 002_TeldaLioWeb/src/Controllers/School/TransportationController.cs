/*
 * Exposes create, read, update and delete endpoints over TransportationService for buses, routes,
 * stops and student assignments, plus a driver sheet. Each action first runs the local EnsureAsync
 * helper, which binds the caller id and the Transportation form key, so only the required right
 * varies. Save endpoints pick Create or Edit from whether the request carries an existing id. Two
 * answers also depend on the caller's View right on the payment-receipts form: the
 * canDeletePayments flag in the permissions response and the canExportExcel argument to the driver
 * sheet.
 */
using TeldaLio.Web.Filters;

using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// أسطول النقل — الأسطول/الخطوط/المحطات/الاشتراكات/كشف السائق —
/// كل مسار بصلاحية <c>Transportation</c>؛ ملغاة = حذف منطقي.
/// </summary>
[ApiController]
[Route("api/transportation")]
[RequireFeature("Students")]
public sealed class TransportationController : ControllerBase
{
    private readonly TransportationService _svc;
    private readonly PermissionService _permissions;

    private const string Form = "Transportation";

    public TransportationController(TransportationService svc, PermissionService permissions)
    {
        _svc = svc;
        _permissions = permissions;
    }

    private int Uid() => _permissions.GetUserId(HttpContext);
    /// <summary>
    /// Wraps PermissionService.EnsureAsync with the current user and this controller's form, so
    /// each action names only the right it needs.
    /// </summary>
    private Task EnsureAsync(string col) => _permissions.EnsureAsync(Uid(), Form, col);

    // =============== صلاحيات الوحدة ==============================
    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Reading the rights set itself first requires View on this form.
        await EnsureAsync(Ru.View);
        var set = await _permissions.GetPermissionsAsync(Uid(), Form);
        var canDeleteReceipts = await _permissions.HasPermissionAsync(Uid(), SchoolCols.PaymentReceipts, Ru.View);
        return Ok(new { form = set, canDeletePayments = canDeleteReceipts });
    }

    // =============== حافلات =======================================
    [HttpGet("buses")]
    public async Task<IActionResult> GetBuses([FromQuery] bool? active, [FromQuery] int? yearId)
    {
        await EnsureAsync(Ru.View);
        return Ok(await _svc.GetBusesAsync(active, yearId));
    }

    [HttpPost("buses")]
    public async Task<IActionResult> SaveBus([FromBody] SaveBusRequest req)
    {
        // A positive BusID means an update and needs Edit; null, zero or negative means a new bus
        // and needs Create, e.g. BusID 12 checks Edit and null checks Create. Routes, stops and
        // assignments follow the same rule.
        await EnsureAsync(req.BusID is > 0 ? Ru.Edit : Ru.Create);
        var id = await _svc.SaveBusAsync(req);
        return Ok(new { busId = id, message = FixedLiterals.BusSaved });
    }

    [HttpDelete("buses/{id:int}")]
    public async Task<IActionResult> DeleteBus(int id)
    {
        await EnsureAsync(Ru.Delete);
        await _svc.DeleteBusAsync(id);
        return Ok(new { message = FixedLiterals.BusDeleted });
    }

    // =============== خطوط =========================================
    [HttpGet("routes")]
    public async Task<IActionResult> GetRoutes([FromQuery] int? busId, [FromQuery] bool? active,
        [FromQuery] int? yearId)
    {
        await EnsureAsync(Ru.View);
        return Ok(await _svc.GetRoutesAsync(busId, active, yearId));
    }

    [HttpPost("routes")]
    public async Task<IActionResult> SaveRoute([FromBody] SaveRouteRequest req)
    {
        await EnsureAsync(req.RouteID is > 0 ? Ru.Edit : Ru.Create);
        var id = await _svc.SaveRouteAsync(req);
        return Ok(new { routeId = id, message = FixedLiterals.RouteSaved });
    }

    [HttpDelete("routes/{id:int}")]
    public async Task<IActionResult> DeleteRoute(int id)
    {
        await EnsureAsync(Ru.Delete);
        await _svc.DeleteRouteAsync(id);
        return Ok(new { message = FixedLiterals.RouteDeleted });
    }

    // =============== محطات =========================================
    [HttpGet("stops/{routeId:int}")]
    public async Task<IActionResult> GetStops(int routeId)
    {
        await EnsureAsync(Ru.View);
        return Ok(await _svc.GetStopsAsync(routeId));
    }

    [HttpPost("stops")]
    public async Task<IActionResult> SaveStop([FromBody] SaveStopRequest req)
    {
        await EnsureAsync(req.StopID is > 0 ? Ru.Edit : Ru.Create);
        var id = await _svc.SaveStopAsync(req);
        return Ok(new { stopId = id, message = FixedLiterals.StopSaved });
    }

    [HttpDelete("stops/{id:int}")]
    public async Task<IActionResult> DeleteStop(int id)
    {
        await EnsureAsync(Ru.Delete);
        await _svc.DeleteStopAsync(id);
        return Ok(new { message = FixedLiterals.StopDeleted });
    }

    // =============== اشتراكات ======================================
    [HttpGet("assignments")]
    public async Task<IActionResult> GetAssignments([FromQuery] int? routeId, [FromQuery] int? busId,
        [FromQuery] int? yearId, [FromQuery] string? status, [FromQuery] string? q,
        [FromQuery] int? classId, [FromQuery] string? direction)
    {
        await EnsureAsync(Ru.View);
        // A missing status is replaced by Fx.All before reaching the service, while the other
        // filters pass through as given, nulls included.
        return Ok(await _svc.GetAssignmentsAsync(routeId, busId, yearId, status ?? Fx.All, q, classId, direction));
    }

    [HttpPost("assignments")]
    public async Task<IActionResult> SaveAssignment([FromBody] SaveAssignmentRequest req)
    {
        await EnsureAsync(req.AssignmentID is > 0 ? Ru.Edit : Ru.Create);
        // The caller's id goes to the service here, as it does for move, end and delete.
        var id = await _svc.SaveAssignmentAsync(req, Uid());
        return Ok(new { assignmentId = id, message = FixedLiterals.AssignmentSaved });
    }

    [HttpPost("assignments/{id:int}/move")]
    public async Task<IActionResult> MoveAssignment(int id, [FromBody] MoveAssignmentRequest req)
    {
        await EnsureAsync(Ru.Edit);
        // The reported assignmentId is whatever the service returns for the move, not the id taken
        // from the route.
        var newId = await _svc.MoveAssignmentAsync(id, req, Uid());
        return Ok(new { assignmentId = newId, message = FixedLiterals.AssignmentMoved });
    }

    [HttpPost("assignments/{id:int}/end")]
    public async Task<IActionResult> EndAssignment(int id, [FromBody] EndAssignmentRequest? req)
    {
        await EnsureAsync(Ru.Edit);
        // The body may be absent, in which case the reason passed on is null.
        await _svc.EndAssignmentAsync(id, req?.Reason, Uid());
        return Ok(new { message = FixedLiterals.AssignmentEnded });
    }

    [HttpDelete("assignments/{id:int}")]
    public async Task<IActionResult> DeleteAssignment(int id)
    {
        await EnsureAsync(Ru.Delete);
        // Deleting goes through the same end path as EndAssignment, with the fixed SoftDelete
        // reason instead of a user-supplied one, and needs Delete rather than Edit.
        await _svc.EndAssignmentAsync(id, FixedLiterals.SoftDelete, Uid());
        return Ok(new { message = FixedLiterals.AssignmentDeleted });
    }

    // =============== كشف السائق ====================================
    [HttpGet("driver-sheet")]
    public async Task<IActionResult> DriverSheet([FromQuery] int? busId, [FromQuery] int? routeId,
        [FromQuery] string direction, [FromQuery] int? yearId,
        [FromQuery] int? stopId, [FromQuery] int? classId)
    {
        await EnsureAsync(Ru.View);
        // The sheet itself needs only View on this form; a caller lacking the payment-receipts
        // right still reaches GetDriverSheetAsync, with the export flag false.
        var canExportExcel = await _permissions.HasPermissionAsync(Uid(), SchoolCols.PaymentReceipts, Ru.View);
        var sheet = await _svc.GetDriverSheetAsync(busId, routeId, direction, yearId,
            stopId, classId, canExportExcel);
        return Ok(sheet);
    }
}
