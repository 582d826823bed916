/*
 * Defines two immutable records for payroll service cards: a read shape with staff identity,
 * grade, step, certificate, family, allowance, date, salary and account data plus a readiness flag
 * with its reason, and a narrower save request.
 */
using System.Text.Json;
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// کارت خدمت هر پرسنل: پایه، مدرک، تاهل و فرزند.
/// </summary>
public sealed record StaffServiceCard(
    int StaffID,
    string StaffCode,
    string FullName,
    string JobTitle,
    string StaffType,
    int? GradeNo,
    int? StepNo,
    string CertCode,
    string CertName,
    decimal CertPercent,
    string MaritalStatus,
    int ChildrenCount,
    decimal PositionAllowance,
    decimal ProfessionalAllowancePercent,
    string ServiceStartDate,
    string LastIncrementDate,
    string LastPromotionDate,
    decimal SalaryAmount,
    decimal NominalFromScale,
    bool IsPayrollActive,
    int? AccountID,
    string AccountCode,
    bool IsReady,
    string MissingReason);

/// <summary>
/// Carries only the editable card fields; names, certificate details, salary figures, account data
/// and readiness appear solely on StaffServiceCard.
/// </summary>
public sealed record SaveServiceCardRequest(
    int StaffID,
    int? GradeNo,
    int? StepNo,
    string CertCode,
    string MaritalStatus,
    int ChildrenCount,
    decimal PositionAllowance,
    decimal ProfessionalAllowancePercent,
    string ServiceStartDate,
    string LastIncrementDate,
    string LastPromotionDate,
    bool IsPayrollActive);
