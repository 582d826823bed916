namespace TeldaLio.Web.Services.Payroll;

/// <summary>Salary for one grade and step.</summary>
public sealed record SalaryScaleRow(int GradeNo, int StepNo, decimal NominalSalary);

/// <summary>Certificate with its allowance percentage and optional minimum grade.</summary>
public sealed record CertificateRow(string CertCode, string CertName, decimal AllowancePercent, int? MinGradeNo);

/// <summary>Payroll reference tables together with the grade list and the highest step count.</summary>
public sealed record PayrollReference(
    IReadOnlyList<SalaryScaleRow> Scale,
    IReadOnlyList<CertificateRow> Certificates,
    IReadOnlyList<int> Grades,
    int MaxSteps);
