using System.Collections.Generic;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// One month's salary sheet for one staff member (كشف الراتب — استحقاقات،
/// استقطاعات، صافي). All money is monthly, computed from the salary scale
/// (degree/step) + the HR schedules, reproducing the Iraqi payroll format.
/// </summary>
public sealed record Payslip(
    int StaffId,
    string StaffCode,
    string FullName,
    /// <summary>Basic monthly salary (الراتب الأساسي) — pro-rated for
    /// partial-month service.</summary>
    decimal NominalSalary,
    decimal TotalEarnings,
    decimal TotalDeductions,
    decimal NetSalary,
    /// <summary>Every earning/deduction line in payslip order.</summary>
    IReadOnlyList<PayslipItem> Items);
