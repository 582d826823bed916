/*
 * Immutable positional records carry staff and payroll data as plain values with no behavior of
 * their own. The read-side shapes are a compact listing row, a payroll row with gross, deduction
 * and net amounts, and a full profile. The write-side shapes describe creating or editing a staff
 * member and recording an advance. Being records, each compares by value across all of its fields
 * and can be copied with a with-expression.
 */
namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// Short staff listing shape that keeps both BaseSalary and DailyRate, while Post and Role are
/// nullable, so callers must handle missing values.
/// </summary>
public sealed record StaffSummary(
    int StaffID,
    string StaffCode,
    string FullName,
    string? NationalCode,
    string? Post,
    string? Role,
    decimal BaseSalary,
    decimal DailyRate,
    int IsNull);

/// <summary>
/// Per-staff payroll figures in one row, where decimal keeps money amounts exact and AbsenceDays is
/// a whole-day integer count. The many decimal parameters sit side by side, so swapping two of them
/// in a positional constructor call would still compile.
/// </summary>
public sealed record StaffPayrollRow(
    int StaffID,
    string StaffCode,
    string FullName,
    string? NationalCode,
    string? Role,
    decimal BaseSalary,
    decimal GrossSalary,
    decimal TotalDeductions,
    decimal NetSalary,
    decimal Overtime,
    decimal MonthBonus,
    decimal Advance,
    decimal OutstandingAdvance,
    int AbsenceDays,
    int IsNull);

/// <summary>
/// Full staff profile whose positional construction depends on parameter order. Its long runs of
/// same-typed decimal and bool parameters mean a reordering here would not be caught by the
/// compiler at call sites that pass by position. The trailing vacation fields report accrued, used
/// and remaining amounts, whereas the input records only take an initial remaining-days figure.
/// </summary>
public sealed record StaffProfile(
    int StaffID,
    string StaffCode,
    string FullName,
    string? FatherName,
    string? NationalCode,
    DateOnly? BirthDate,
    string? City,
    string? Address,
    string? Tel,
    string? Whatsapp,
    string? Email,
    string? EmergencyContactPhone,
    string? StaffCategory,
    DateOnly? ContractDate,
    DateOnly? EmploymentStartDate,
    string? ContractStatus,
    DateOnly? InsuranceStartDate,
    string? InsuranceEmployerCode,
    bool InsuranceChildBenefit,
    bool InsuranceSpouseBenefit,
    decimal BaseSalary,
    decimal DailyRate,
    decimal WorkDaysMonth,
    decimal WorkHoursDay,
    decimal GrossMonthlySalary,
    decimal Housing,
    decimal Food,
    decimal HousingAllowance,
    decimal Child,
    decimal LunchAmount,
    decimal OvertimeRatePercent,
    decimal BonusRatePercent,
    decimal HourlyBonus,
    decimal ShiftPayment,
    decimal AttendanceIncentive,
    decimal OtherIncentive,
    decimal TaxReductionAmount,
    decimal SanavatReductionAmount,
    decimal NightWorkHours,
    decimal FridayWorkHours,
    decimal HolidayWorkHours,
    decimal EnableRemaining,
    string? PaymentMethod,
    string? Job,
    string? Department,
    string? Post,
    string? Role,
    string? Education,
    string? BankName,
    string? CardNumber,
    string? AccountNumber,
    string? ShabaNumber,
    string? EquityOwner,
    bool INoInsu,
    bool INoTax,
    bool ITaxOwner,
    bool ILunch,
    bool IHousing,
    bool IFood,
    bool IDisability,
    bool IMartyr,
    bool IHousingAid,
    string? Description,
    bool IFaceNeedsUpdate,
    DateTime DateSubmit,
    string? Username,
    string? StaffPhotoPath,
    decimal MonthlyVacationAccrual,
    decimal AnnualVacationBalance,
    decimal VacationAccruedAmount,
    decimal VacationUsedAmount,
    decimal VacationRemainingDays);

/// <summary>
/// Input for creating a staff member: it carries no StaffID and, unlike the update input, includes
/// optional login username and password.
/// </summary>
public sealed record CreateStaffInput(
    string FullName,
    string? FatherName,
    string? NationalCode,
    DateOnly? BirthDate,
    string? City,
    string? Address,
    string? Tel,
    decimal BaseSalary,
    decimal DailyRate,
    decimal WorkDaysMonth,
    decimal WorkHoursDay,
    int IsNull,
    string? PaymentMethod,
    string? Post,
    string? Role,
    string? Education,
    string? BankName,
    string? CardNumber,
    string? AccountNumber,
    string? ShabaNumber,
    string? StaffCategory,
    DateOnly? ContractDate,
    DateOnly? EmploymentStartDate,
    string? ContractStatus,
    DateOnly? InsuranceStartDate,
    string? InsuranceEmployerCode,
    bool InsuranceChildBenefit,
    bool InsuranceSpouseBenefit,
    string? JobDescription,
    string? WorkInfo,
    string? Whatsapp,
    string? Email,
    string? EmergencyContactPhone,
    decimal MonthlyVacationAccrual,
    decimal AnnualVacationBalance,
    decimal InitialVacationRemainingDays,
    string? Description,
    string? LoginUsername,
    string? LoginPassword);

/// <summary>
/// Input for editing an existing staff member identified by StaffID, mirroring the create input
/// field for field except that login credentials are absent.
/// </summary>
public sealed record UpdateStaffInput(
    int StaffID,
    string FullName,
    string? FatherName,
    string? NationalCode,
    DateOnly? BirthDate,
    string? City,
    string? Address,
    string? Tel,
    decimal BaseSalary,
    decimal DailyRate,
    decimal WorkDaysMonth,
    decimal WorkHoursDay,
    int IsNull,
    string? PaymentMethod,
    string? Post,
    string? Role,
    string? Education,
    string? BankName,
    string? CardNumber,
    string? AccountNumber,
    string? ShabaNumber,
    string? StaffCategory,
    DateOnly? ContractDate,
    DateOnly? EmploymentStartDate,
    string? ContractStatus,
    DateOnly? InsuranceStartDate,
    string? InsuranceEmployerCode,
    bool InsuranceChildBenefit,
    bool InsuranceSpouseBenefit,
    string? JobDescription,
    string? WorkInfo,
    string? Whatsapp,
    string? Email,
    string? EmergencyContactPhone,
    decimal MonthlyVacationAccrual,
    decimal AnnualVacationBalance,
    decimal InitialVacationRemainingDays,
    string? Description);

/// <summary>
/// Request to record an advance for one staff member. AdvanceDate is plain text rather than a
/// DateOnly, so its format is not checked by the type, and PaymentAccountID may be null.
/// </summary>
public sealed record CreateAdvanceRequest(
    int StaffID,
    string AdvanceDate,
    decimal Amount,
    decimal InstallmentAmount,
    string? Reason,
    int? PaymentAccountID);
