namespace TeldaLio.Web.Services;

/// <summary>Headline counts of the transport dashboard.</summary>
public sealed record TransportationDashboardKpis(
    int ActiveBuses, int ActiveRoutes, int AssignedStudents, int PendingStudents);
