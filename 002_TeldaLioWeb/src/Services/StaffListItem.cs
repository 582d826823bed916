/*
 * Holds one immutable row of staff data for listing: identity, type and status codes with their
 * display names, contact details, employment and pay, linked account and cost center, and banking
 * fields.
 */
namespace TeldaLio.Web.Services;

/// <summary>
/// As a positional record, two items are equal when every property matches. The first 21 parameters
/// must always be passed, while the 15 after SubjectsCount default to null, so a caller can leave
/// out any trailing ones.
/// </summary>
public sealed record StaffListItem(
    int StaffID,
    string StaffCode,
    string FullName,
    string StaffType,
    string StaffTypeName,
    string? Phone,
    string? Email,
    string? DepartmentName,
    string? JobTitle,
    string? Qualification,
    DateTime? HireDate,
    decimal SalaryAmount,
    int? AccountID,
    string? AccountCode,
    string? AccountName,
    int? CostCenterID,
    string? CostCenterName,
    string Status,
    string StatusName,
    string? Notes,
    int SubjectsCount,
    int? SpecialtySubjectID = null,
    DateTime? BirthDate = null,
    string? Gender = null,
    DateTime? SchoolStartDate = null,
    string? Address = null,
    string? PhotoPath = null,
    string? QrToken = null,
    DateTime? LeftDate = null,
    DateTime? ContractEndDate = null,
    string? BankName = null,
    string? IBAN = null,
    string? BankAccountNo = null,
    string? HikvisionEmployeeNo = null,
    string? HikvisionFaceStatus = null,
    string? HikvisionDeviceName = null);
