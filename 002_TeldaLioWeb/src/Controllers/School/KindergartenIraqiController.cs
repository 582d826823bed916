/*
 * Immutable records with value equality that carry the inputs for scale, certificate, monthly run
 * and staff service operations.
 */
namespace TeldaLio.Web.Controllers.School;

public sealed record SaveScaleRequest(int GradeNo, int StepNo, decimal NominalSalary);

public sealed record SaveCertificateRequest(string CertCode, decimal AllowancePercent);

/// <summary>
/// ReplaceExisting is false unless the caller passes it, and AcademicYearId may be null.
/// </summary>
public sealed record GenerateIraqiRunRequest(int Year, int Month, int? AcademicYearId, bool ReplaceExisting = false);

public sealed record ServiceActionRequest(int StaffId, string Kind, DateTime? EffectiveDate);
