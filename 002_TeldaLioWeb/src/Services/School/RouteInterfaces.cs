namespace TeldaLio.Web.Services.School;

/// <summary>
/// One row per stop on a route; StopOrder gives the stop's position on the route, and EstimatedTime
/// is kept as text, not a parsed time.
/// </summary>
public sealed record StopRow(int StopID, int RouteID, string StopName, int StopOrder, string Neighborhood, string EstimatedTime);

/// <summary>AR-CORE-010 (بند أ): frozen row shape for student ↔ bus/stop assignment.</summary>
public sealed record AssignmentRow(
    int AssignmentID, int StudentID, string StudentCode, string StudentName,
    string ClassName, string SectionName,
    int RouteID, string RouteName, string BusCode,
    int? StopID, string? StopName,
    string Direction, decimal MonthlyFee, bool IsActive, string Notes,
    int? AcademicYearID = null,
    int BusID = 0,
    DateTime? EndedAt = null, string? EndReason = null);

/// <summary>AR-CORE-010 (بند ب): create/update a physical bus row directly.</summary>
public sealed record SaveBusRequest(
    int? BusID, string BusCode, string? PlateNumber, string DriverName,
    string? DriverPhone, int Capacity, string? BusModel, int? BusYear,
    bool IsActive, string? Notes);
