/*
 * Declares immutable records for salary components and staff salaries, plus a request shape for
 * saving a component.
 */
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed record SalaryComponentItem(
    int ComponentID,
    string ComponentCode,
    string ComponentName,
    string ComponentType,
    int? AccountID,
    string? AccountCode,
    string? AccountName,
    bool IsActive,
    int SortOrder,
    string? Notes);

/// <summary>
/// ComponentID and ComponentCode are nullable here, and only AccountID is carried, without the
/// account code or name.
/// </summary>
public sealed record SaveSalaryComponentRequest(
    int? ComponentID,
    string? ComponentCode,
    string ComponentName,
    string ComponentType,
    int? AccountID,
    bool IsActive,
    int SortOrder,
    string? Notes);

/// <summary>
/// Components is a read-only list carried beside the single BaseSalary figure.
/// </summary>
public sealed record StaffSalaryItem(
    int StaffID,
    string StaffCode,
    string FullName,
    string StaffType,
    decimal BaseSalary,
    int? AccountID,
    string? AccountCode,
    string? AccountName,
    int? CostCenterID,
    string? CostCenterName,
    string Status,
    IReadOnlyList<StaffSalaryComponentItem> Components);
