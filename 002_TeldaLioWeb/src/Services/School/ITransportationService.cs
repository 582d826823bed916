/*
 * Declares the contract for school transport management: dashboard figures, routes with their
 * ordered stops, buses, student assignments to routes, and route or bus reports with an Excel
 * export. Every method takes the school scope id as its first argument. The request records carry
 * the input for saving routes, stops and assignments and for moving an assignment. The aliases
 * above rename row types from this same namespace.
 */
using TransportationRouteRow = TeldaLio.Web.Services.School.RouteRow;
using TransportationStopRow = TeldaLio.Web.Services.School.StopRow;
using StudentAssignmentRow = TeldaLio.Web.Services.School.AssignmentRow;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// مدیریت حمل‌ونقل مدرسه
/// منطق مسیرها، ایست‌ها، اتوبوس‌ها، تخصیص دانش‌آموزان و گزارش‌ها
/// </summary>
public interface ITransportationService
{
    // ── داشبورد ──
    Task<Services.TransportationDashboardKpis> GetDashboardKpisAsync(int schoolScopeId);
    /// <summary>
    /// Status comes back as a string here, while ListBusesAsync returns it typed as object.
    /// </summary>
    Task<List<(int Id, string Name, string Plate, string Status)>> GetBusStatusListAsync(int schoolScopeId);
    Task<List<(int Id, string StudentName, string RouteName, string Direction)>> GetPendingStudentsAsync(int schoolScopeId);

    // ── مسیرها ──
    Task<List<TransportationRouteRow>> ListRoutesAsync(int schoolScopeId, string? search, int? busId, string? direction, int? isActive);
    Task<TransportationRouteRow> GetRouteAsync(int schoolScopeId, int routeId);
    /// <summary>
    /// Create and update share SaveRouteRequest; update also takes the route id as a separate
    /// argument.
    /// </summary>
    Task<TransportationRouteRow> CreateRouteAsync(int schoolScopeId, SaveRouteRequest request);
    Task<TransportationRouteRow> UpdateRouteAsync(int schoolScopeId, int routeId, SaveRouteRequest request);
    /// <summary>
    /// No target state is passed, so the caller cannot choose the resulting active value.
    /// </summary>
    Task ToggleRouteAsync(int schoolScopeId, int routeId);
    Task ArchiveRouteAsync(int schoolScopeId, int routeId);

    // ── ایست‌ها ──
    Task<List<TransportationStopRow>> ListStopsAsync(int schoolScopeId, int routeId);
    /// <summary>
    /// There is no route argument here; the route comes from the request's RouteID.
    /// </summary>
    Task<TransportationStopRow> CreateStopAsync(int schoolScopeId, SaveStopRequest request);
    Task<TransportationStopRow> UpdateStopAsync(int schoolScopeId, int stopId, SaveStopRequest request);
    Task ArchiveStopAsync(int schoolScopeId, int stopId);

    // ── اتوبوس‌ها ──
    Task<List<(int BusID, string PlateNumber, int? Capacity, string? DriverName, object Status)>> ListBusesAsync(int schoolScopeId, string? search, int? statusId);

    // ── تخصیص دانش‌آموزان ──
    Task<List<StudentAssignmentRow>> ListAssignmentsAsync(int schoolScopeId, string? search, int? routeId, int? busId, string? direction, int? isActive);
    Task<List<StudentAssignmentEventRow>> GetAssignmentHistoryAsync(int schoolScopeId, int studentId);
    /// <summary>
    /// One call both creates and updates an assignment, and returns the saved row.
    /// </summary>
    Task<StudentAssignmentRow> CreateOrUpdateAssignmentAsync(int schoolScopeId, SaveAssignmentRequest request);
    Task<bool> EndAssignmentAsync(int schoolScopeId, int assignmentId, string? reason);
    /// <summary>
    /// Unlike ending an assignment, moving one needs a non-null reason in MoveAssignmentRequest.
    /// </summary>
    Task<StudentAssignmentRow> MoveAssignmentAsync(int schoolScopeId, int assignmentId, MoveAssignmentRequest request);

    // ── گزارش‌ها ──
    Task<List<(string RouteName, string BusPlate, string DriverName, int StudentCount, decimal FeeSum)>> GetReportByRouteAsync(int schoolScopeId);
    /// <summary>
    /// Holds the same fields as the by-route report, with the plate listed first.
    /// </summary>
    Task<List<(string BusPlate, string RouteName, string DriverName, int StudentCount, decimal FeeSum)>> GetReportByBusAsync(int schoolScopeId);
    Task<Stream> ExportReportExcelAsync(int schoolScopeId, string reportType);
}

/// <summary>
/// Departure and arrival times are plain strings, not time types.
/// </summary>
public sealed record SaveRouteRequest(
    int? RouteID,
    int BusID,
    string RouteName,
    string? Direction,
    string? DepartureTime,
    string? ArrivalTime,
    decimal MonthlyFee,
    bool IsActive,
    string? Notes);

/// <summary>
/// StopOrder sets the stop's position within its route.
/// </summary>
public sealed record SaveStopRequest(
    int? StopID,
    int RouteID,
    string StopName,
    int StopOrder,
    string? Neighborhood,
    string? EstimatedTime);

/// <summary>
/// MonthlyFee is nullable here, while a route always carries a fee.
/// </summary>
public sealed record SaveAssignmentRequest(
    int? AssignmentID,
    int StudentID,
    int RouteID,
    int? StopID,
    int? AcademicYearID,
    string Direction,
    decimal? MonthlyFee,
    bool IsActive,
    string? Notes);

public sealed record EndAssignmentRequest(string? Reason);

public sealed record MoveAssignmentRequest(
    int RouteID,
    int? StopID,
    string Direction,
    decimal? MonthlyFee,
    string Reason);
