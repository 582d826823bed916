/*
 * Declares immutable records for listed staff salary components and for requests to save one.
 */
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed record StaffSalaryComponentItem(int StaffSalCompID, int ComponentID, string ComponentCode, string ComponentName, string ComponentType, decimal Amount, string EffectiveFrom, string Notes);
/// <summary>
/// StaffSalCompID may be null here, unlike in the listed item.
/// </summary>
public sealed record SaveStaffComponentRequest(int? StaffSalCompID, int StaffID, int ComponentID, decimal Amount, string EffectiveFrom, string Notes);
