namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// Status values of PayrollRun. A run is approved by posting it, so the approved state that locks
/// a month and releases its bank file is the posted one.
/// </summary>
public static class PayrollRunStatus
{
    public const string Draft = "Draft";
    public const string Posted = "Posted";
    public const string Approved = Posted;
}

/// <summary>How a net salary is paid out, as the bank file groups it.</summary>
public static class PaymentChannel
{
    public const string MBank = "MBank";
    public const string Shaba = "Shaba";
    public const string Sepah = "Sepah";
    public const string Wallet = "Wallet";
    public const string Card = "Card";
    public const string Iban = "IBAN";
    public const string Account = "Account";
    public const string Unknown = "Unknown";
}

/// <summary>
/// Keys of the payroll settings (hr_payroll_settings), stored under <see cref="SettingsKeyPrefix"/>
/// by the service-card settings page. Each key is named for the <see cref="PayrollSettings"/> value
/// it feeds.
/// </summary>
public static class PayrollLimits
{
    public const string SettingsKeyPrefix = "payroll.";
    public const string KeyMarriageAllowance = "MarriageAllowance";
    public const string KeyChildAllowance = "ChildAllowance";
    public const string KeyMaxChildrenForAllowance = "MaxChildrenForAllowance";
    public const string KeyRetirementPercent = "RetirementPercent";
    public const string KeySocialSecurityPercent = "SocialSecurityPercent";
    public const string KeyIncomeTaxEnabled = "IncomeTaxEnabled";
    public const string KeyTaxExemptionAnnual = "TaxExemptionAnnual";
    public const string KeyTaxExemptionMarried = "TaxExemptionMarried";
    public const string KeyTaxExemptionPerChild = "TaxExemptionPerChild";
    public const string KeyWorkingDaysPerMonth = "WorkingDaysPerMonth";
    public const string KeyAnnualIncrementMonths = "AnnualIncrementMonths";
    public const string KeyPromotionYears = "PromotionYears";
    public const string KeyMaxSteps = "MaxSteps";
    public const string KeyAbsenceDeductionEnabled = "AbsenceDeductionEnabled";
}

/// <summary>
/// The month's staff inputs of the payroll run (@from..@to): the service card (grade, step,
/// certificate, family, allowances), salary components, the advance instalment due, and the
/// month's attendance — entered absences, half days, unpaid leave, late and early minutes.
/// Each column is named for the input position it fills.
/// </summary>
public static class PayrollSql
{
    public const string PeriodToken = "/*PERIOD*/";

    /// <summary>Staff on payroll and employed at some point of the month.</summary>
    public const string PeriodFilter =
        " AND (s.HireDate IS NULL OR s.HireDate <= @to) AND (s.LeftDate IS NULL OR s.LeftDate >= @from)";

    public const string PayrollStaffSql = """
        SELECT s.StaffID AS StaffId, s.StaffCode AS StaffNo, s.FullName, s.HireDate, s.LeftDate AS Resignation,
               COALESCE(g.Nominal, 0) AS HoursWorkedRaw,
               s.SalaryAmount AS AbsenceDaysRaw,
               s.AccountID AS CostCenterId,
               s.CostCenterID AS AccountId,
               s.GradeNo AS ProgramId, s.StepNo,
               s.CertCode AS ContractType,
               COALESCE(c.Percent, 0) AS BasicSalaryOverride,
               s.MaritalStatus AS Grade,
               s.ChildrenCount AS MaxSteps,
               s.PositionAllowance AS Transport,
               s.ProfessionalAllowancePercent AS Housing,
               (SELECT COALESCE(SUM(x.Amount), 0) FROM staff_salary_components x JOIN salary_components sc ON sc.ComponentID = x.ComponentID
                 WHERE x.StaffID = s.StaffID AND sc.ComponentType = 'Earning' AND sc.IsActive = 1
                   AND (x.EffectiveFrom IS NULL OR x.EffectiveFrom <= @to)) AS OtherAllowances,
               (SELECT COALESCE(SUM(x.Amount), 0) FROM staff_salary_components x JOIN salary_components sc ON sc.ComponentID = x.ComponentID
                 WHERE x.StaffID = s.StaffID AND sc.ComponentType = 'Deduction' AND sc.IsActive = 1
                   AND (x.EffectiveFrom IS NULL OR x.EffectiveFrom <= @to)) AS OvertimeAmount,
               (SELECT COALESCE(SUM(LEAST(a.InstallmentAmount, a.RemainingAmount)), 0) FROM StaffAdvance a
                 WHERE a.StaffID = s.StaffID AND a.RemainingAmount > 0 AND a.Status <> 'Cancelled' AND a.GivenDate <= @to) AS ManualDeduction,
               (SELECT COUNT(*) FROM staff_attendance a
                 WHERE a.StaffID = s.StaffID AND a.att_date BETWEEN @from AND @to AND a.att_status = 'absent') AS InShare,
               (SELECT COUNT(*) FROM staff_attendance_day d
                 WHERE d.staff_id = s.StaffID AND d.att_date BETWEEN @from AND @to AND d.status = 'half') AS ExemptSs,
               (SELECT COALESCE(SUM(DATEDIFF(LEAST(l.DateTo, @to), GREATEST(l.DateFrom, @from)) + 1), 0)
                  FROM staff_leaves l JOIN staff_leave_types t ON t.LeaveTypeID = l.LeaveTypeID
                 WHERE l.StaffID = s.StaffID AND t.IsPaid = 0 AND l.DateFrom <= @to AND l.DateTo >= @from) AS ExemptTax,
               (SELECT COALESCE(SUM(d.late_minutes), 0) FROM staff_attendance_day d
                 WHERE d.staff_id = s.StaffID AND d.att_date BETWEEN @from AND @to) AS LateMinutes,
               (SELECT COALESCE(SUM(d.early_leave_minutes), 0) FROM staff_attendance_day d
                 WHERE d.staff_id = s.StaffID AND d.att_date BETWEEN @from AND @to) AS EarlyLeaveMinutes,
               (SELECT COUNT(*) FROM staff_attendance_day d
                 WHERE d.staff_id = s.StaffID AND d.att_date BETWEEN @from AND @to AND d.status IN ('present', 'half')) AS WorkedDays
        FROM staff s
        LEFT JOIN salary_scale g ON g.GradeNo = s.GradeNo AND g.StepNo = s.StepNo AND g.IsActive = 1
        LEFT JOIN certificate_types c ON c.Code = s.CertCode AND c.IsActive = 1
        WHERE s.IsPayrollActive = 1 /*PERIOD*/
        ORDER BY s.FullName
        """;
}

/// <summary>SQL of the promotion and increment due list and of applying them.</summary>
public static class ServiceDueSql
{
    public const string Col_ProgramId = "GradeNo";
    public const string Col_StepNo = "StepNo";
    public const string Col_JoinDate = "ServiceStartDate";
    public const string Col_Promoted = "LastPromotionDate";
    public const string Col_Incremented = "LastIncrementDate";

    public const string Param_StaffId = "@sid";
    public const string Param_EffectiveDate = "@eff";
    public const string Param_UserId = "@uid";
    public const string Param_Grade = "@grade";
    public const string Param_Step = "@step";

    public const string DueListSql = """
        SELECT s.StaffID AS StaffId, s.StaffCode AS StaffNo, s.FullName, s.GradeNo, s.StepNo,
               COALESCE(s.ServiceStartDate, s.HireDate) AS ServiceStartDate, s.LastPromotionDate, s.LastIncrementDate
        FROM staff s
        WHERE s.IsPayrollActive = 1 AND s.Status <> 'LEFT'
        ORDER BY s.FullName
        """;

    public const string ServiceHeaderSql = "SELECT GradeNo, StepNo, FullName FROM staff WHERE StaffID = @sid";

    /// <summary>One grade up (grades count down to 1), back to step 1.</summary>
    public const string PromotionSql = """
        UPDATE staff SET GradeNo = GradeNo - 1, StepNo = 1, LastPromotionDate = @eff, ChangedByUserId = @uid
        WHERE StaffID = @sid AND GradeNo = @grade
        """;

    public const string IncrementSql = """
        UPDATE staff SET StepNo = StepNo + 1, LastIncrementDate = @eff, ChangedByUserId = @uid
        WHERE StaffID = @sid AND StepNo = @step
        """;
}
