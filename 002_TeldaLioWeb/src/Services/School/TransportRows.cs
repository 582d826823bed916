/*
 * Immutable records hold bus, route and assignment-history rows, each pairing base columns with
 * computed counts.
 */
namespace TeldaLio.Web.Services.School;

/// <summary>
/// Both load fields default to zero, so callers may leave them out.
/// </summary>
public sealed record BusRow(
    int BusID,
    string BusCode,
    string PlateNumber,
    string DriverName,
    string DriverPhone,
    int Capacity,
    string BusModel,
    int? BusYear,
    bool IsActive,
    string Notes,
    int RouteCount,
    int AssignedStudents,
    int MorningLoad = 0,
    int AfternoonLoad = 0);

/// <summary>
/// Repeats its bus's code, capacity, loads, active flag and plate; if omitted, capacity and loads
/// are zero, the bus counts as active, and the plate is null.
/// </summary>
public sealed record RouteRow(
    int RouteID,
    int BusID,
    string BusCode,
    string RouteName,
    string Direction,
    string DepartureTime,
    string ArrivalTime,
    decimal MonthlyFee,
    bool IsActive,
    string Notes,
    int StopCount,
    int AssignedStudents,
    int BusCapacity = 0,
    int BusMorningLoad = 0,
    int BusAfternoonLoad = 0,
    bool BusIsActive = true,
    string? PlateNumber = null);

/// <summary>One change in a student's bus assignment (assigned, moved, ended), newest first.</summary>
public sealed record StudentAssignmentEventRow(
    int AssignmentID, int StudentID, string RouteName, string Direction,
    string EventType, string? Reason, DateTime EventAt);
