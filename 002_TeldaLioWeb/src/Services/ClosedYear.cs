namespace TeldaLio.Web.Services;

/// <summary>A fiscal year that has been closed.</summary>
public sealed record ClosedYear(int FiscalYearID, string Name, DateTime StartDate, DateTime EndDate);
