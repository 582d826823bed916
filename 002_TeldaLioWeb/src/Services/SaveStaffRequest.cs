/*
 * Bundles the fields for saving one staff member into an immutable positional record, so values
 * are fixed at construction and requests with equal fields compare equal.
 */
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// The last ten parameters default to null, so callers may pass only the first fourteen values.
/// </summary>
public sealed record SaveStaffRequest(
    string StaffCode,
    string FullName,
    string StaffType,
    string? Phone,
    string? Email,
    string? DepartmentName,
    string? JobTitle,
    string? Qualification,
    DateTime? HireDate,
    decimal SalaryAmount,
    int? AccountID,
    int? CostCenterID,
    string Status,
    string? Notes,
    int? SpecialtySubjectID = null,
    DateTime? BirthDate = null,
    string? Gender = null,
    DateTime? SchoolStartDate = null,
    string? Address = null,
    DateTime? LeftDate = null,
    DateTime? ContractEndDate = null,
    string? BankName = null,
    string? IBAN = null,
    string? BankAccountNo = null);
