/*
 * Immutable records for a school year's driver sheet: the sheet holds groups carrying route, bus
 * and driver details, and each group holds rows pairing a stop with one student.
 */
namespace TeldaLio.Web.Services.School;

/// <summary>
/// Each row holds a single student, so a stop serving several students needs several rows.
/// </summary>
public sealed record DriverSheetRow(
    int StopOrder,
    string StopName,
    string Neighborhood,
    string EstimatedTime,
    string StudentCode,
    string StudentName,
    string ClassName,
    string SectionName,
    string Direction,
    string GuardianName,
    string GuardianPhone);

public sealed record DriverSheetGroup(
    int RouteID,
    string RouteName,
    string Direction,
    string DepartureTime,
    string ArrivalTime,
    int BusID,
    string BusCode,
    string PlateNumber,
    string DriverName,
    string DriverPhone,
    int Capacity,
    IReadOnlyList<DriverSheetRow> Rows);

/// <summary>
/// The guardian-phone flag applies to the whole sheet.
/// </summary>
public sealed record DriverSheet(
    string YearName,
    bool IncludesGuardianPhones,
    IReadOnlyList<DriverSheetGroup> Groups);
