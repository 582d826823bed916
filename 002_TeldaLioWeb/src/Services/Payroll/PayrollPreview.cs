namespace TeldaLio.Web.Services.Payroll;

/// <summary>A per-staff computed pay slip with its GL account context.</summary>
public sealed record ComputedPayslip(
    Payslip Slip,
    int? AccountId,
    int? CostCenterId,
    int WorkingDays,
    int AttendedDays,
    int AbsentDays,
    int HalfDays,
    int UnpaidLeaveDays,
    int LateMinutes = 0);

/// <summary>The computed payroll run for a month, with its totals and warnings.</summary>
public sealed record PayrollPreview(
    int Year,
    int Month,
    int WorkingDays,
    int StaffCount,
    decimal TotalEarnings,
    decimal TotalDeductions,
    decimal TotalNet,
    IReadOnlyList<Payslip> Payslips,
    IReadOnlyList<string> Warnings);
