/*
 * Builds Iraqi payroll figures and handles grade promotions and step increments. GetSettingsAsync
 * turns key/value setting rows into a PayrollSettings record, falling back to fixed defaults.
 * BuildPayslipsAsync needs those settings: it reads one row per staff member from the payroll
 * staff query, skips or flags staff, pro-rates days around hire and resignation, applies the
 * late/early policy and runs IraqiPayrollEngine.Compute on each. PreviewAsync totals those
 * payslips. GetServiceDueAsync lists staff due a promotion or increment, and
 * ApplyServiceActionAsync writes one of those actions for a single staff member.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Devices;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// Iraqi (Kurdistan) payroll settings, month computation, preview and service actions
/// (promotions / increments).
/// </summary>
public sealed class IraqiPayrollService
{
    /// <summary>
    /// Connection factory. PreviewAsync, GetServiceDueAsync and ApplyServiceActionAsync each open
    /// their own connection from it, while GetSettingsAsync and BuildPayslipsAsync work on a
    /// connection the caller has already opened.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    public IraqiPayrollService(MelroliaConnectionFactory db) { _db = db; }

    // ---- settings ---------------------------------------------------------
    public async Task<PayrollSettings> GetSettingsAsync(DbConnection conn, DbTransaction? tx = null)
    {
        // Keys match case-insensitively, and a later row with the same key overwrites an earlier
        // one. A NULL value is stored as an empty string, which fails parsing in D and I, so their
        // default applies.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = conn.CreateCommand(@"SELECT setting_key, setting_value FROM hr_payroll_settings", tx);
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                map[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);

        decimal D(string k, decimal dflt) => map.TryGetValue(PayrollLimits.SettingsKeyPrefix + k, out var s) && decimal.TryParse(s, out var v) ? v : dflt;
        int    I(string k, int dflt)     => map.TryGetValue(PayrollLimits.SettingsKeyPrefix + k, out var s) && int.TryParse(s, out var v) ? v : dflt;
        // Only "1", "true" or "True" read as true. Any other stored value, including an empty one,
        // "TRUE" or "yes", reads as false. The default applies only when the key is absent.
        bool   B(string k, bool dflt)    => map.TryGetValue(PayrollLimits.SettingsKeyPrefix + k, out var s) ? (s == "1" || s == "true" || s == "True") : dflt;

        // Each setting falls back to the literal shown here when its row is missing or unreadable.
        var marriageAllowance = D(PayrollLimits.KeyMarriageAllowance, 30000m);
        var childAllowance = D(PayrollLimits.KeyChildAllowance, 10000m);
        var maxChildren = I(PayrollLimits.KeyMaxChildrenForAllowance, 4);
        var retirementPercent = D(PayrollLimits.KeyRetirementPercent, 10m);
        var socialSecurityPercent = D(PayrollLimits.KeySocialSecurityPercent, 0m);
        var incomeTaxEnabled = B(PayrollLimits.KeyIncomeTaxEnabled, true);
        var taxExemptionAnnual = D(PayrollLimits.KeyTaxExemptionAnnual, 2500000m);
        var taxExemptionMarried = D(PayrollLimits.KeyTaxExemptionMarried, 4500000m);
        var taxExemptionPerChild = D(PayrollLimits.KeyTaxExemptionPerChild, 200000m);
        var workingDaysPerMonth = I(PayrollLimits.KeyWorkingDaysPerMonth, 30);
        var annualIncrementMonths = I(PayrollLimits.KeyAnnualIncrementMonths, 12);
        var promotionYears = I(PayrollLimits.KeyPromotionYears, 4);
        var maxSteps = I(PayrollLimits.KeyMaxSteps, 11);
        var absenceDeductionEnabled = B(PayrollLimits.KeyAbsenceDeductionEnabled, true);

        // Rounding decimals come from the base currency on the same connection and transaction, so
        // they are read consistently with the settings.
        var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
        return new PayrollSettings(marriageAllowance, childAllowance, maxChildren, retirementPercent, socialSecurityPercent, incomeTaxEnabled, taxExemptionAnnual, taxExemptionMarried, taxExemptionPerChild,
            workingDaysPerMonth, annualIncrementMonths, promotionYears, maxSteps, absenceDeductionEnabled, decimals);
    }

    // ---- preview ----------------------------------------------------------
    public async Task<PayrollPreview> PreviewAsync(int year, int month, int? academicYearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var cfg = await GetSettingsAsync(conn);

        var warnings = new List<string>();
        // No transaction is used here. BuildPayslipsAsync fills the warnings list as a side
        // effect, and only the computed slip of each result is kept.
        var slips = (await BuildPayslipsAsync(conn, null, year, month, cfg, warnings))
            .Select(c => c.Slip).ToList();

        // Totals are plain sums over the kept slips. With no slips, every total and StaffCount are
        // zero.
        return new PayrollPreview(
            Year: year, Month: month, WorkingDays: cfg.WorkingDaysPerMonth,
            StaffCount: slips.Count,
            TotalEarnings: slips.Sum(p => p.TotalEarnings),
            TotalDeductions: slips.Sum(p => p.TotalDeductions),
            TotalNet: slips.Sum(p => p.NetSalary),
            Payslips: slips, Warnings: warnings);
    }

    /// <summary>
    /// Build the per-staff payroll inputs + computed payslips for a month.
    /// Takes an open connection + optional transaction.
    /// </summary>
    public async Task<List<ComputedPayslip>> BuildPayslipsAsync(DbConnection conn, DbTransaction? tx,
        int year, int month, PayrollSettings cfg, List<string> warnings)
    {
        var list = new List<ComputedPayslip>();
        // month must be 1–12, or the DateTime constructor throws ArgumentOutOfRangeException.
        var monthStart = new DateTime(year, month, 1);
        var attendance = await AttendanceSettings.LoadAsync(conn, tx);
        // When no default shift exists, the late/early policy works with 360 shift minutes.
        var shiftMinutes = (await AttendanceCalendar.DefaultShiftAsync(conn, tx))?.Minutes ?? 360;
        // monthEnd is the last calendar day at midnight. For example, February 2024 gives
        // 2024-02-29.
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);

        // The period token in the staff query is replaced with the filter text, which is bound to
        // @from and @to below.
        var sql = PayrollSql.PayrollStaffSql.Replace(PayrollSql.PeriodToken, PayrollSql.PeriodFilter);
        await using var cmd = conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue("@from", monthStart);
        cmd.Parameters.AddWithValue("@to", monthEnd);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var staffId  = DbRows.Int(r, "StaffId");
            var staffNo  = DbRows.Text(r, "StaffNo");
            var fullName = DbRows.Text(r, "FullName");

            // Hire after the month's end → nothing to pay this month.
            DateTime? hire = r.IsDBNull(r.GetOrdinal("HireDate")) ? null : DbRows.DateVal(r, "HireDate").Date;
            // Staff hired after monthEnd get only a warning and no payslip.
            if (hire.HasValue && hire.Value > monthEnd)
            {
                warnings.Add($"{fullName} {staffNo}: hire date {hire:yyyy-MM-dd} is after the pay month;"
                    + " staff isn't employed during this period");
            }
            else
            {
                // Hired mid-month → the days before the hire date are pro-rated.
                decimal preHire = 0m;
                // Pre-hire days scale calendar days to the configured working days. Example: a
                // hire on 15 Feb 2023 gives 14 days × 30 / 28 = 15.00. A hire on the 1st, or a
                // setting of zero working days, leaves preHire at 0.
                if (hire.HasValue && hire.Value > monthStart && cfg.WorkingDaysPerMonth > 0)
                {
                    int dim = DateTime.DaysInMonth(year, month);
                    var span = hire.Value - monthStart;
                    preHire = Math.Round((decimal)span.Days * cfg.WorkingDaysPerMonth / dim, 2);
                    warnings.Add($"{fullName} {staffNo}: hired {hire:yyyy-MM-dd} — pay day(s) pro-rated"
                        + " for the days before the hire date");
                }

                // Resigned during the month → the days after the last working day are pro-rated.
                DateTime? res = r.IsDBNull(r.GetOrdinal("Resignation")) ? null : DbRows.DateVal(r, "Resignation").Date;
                decimal postLeave = 0m;
                // Leaving on the last day of the month gives no reduction because the comparison
                // is strict. Example: resigning on 20 June gives (30 − 20) × 30 / 30 = 10.00 days.
                if (res.HasValue && res.Value < monthEnd && cfg.WorkingDaysPerMonth > 0)
                {
                    int dim = DateTime.DaysInMonth(year, month);
                    var span = monthEnd - res.Value;
                    postLeave = Math.Round((decimal)span.Days * cfg.WorkingDaysPerMonth / dim, 2);
                    warnings.Add($"{fullName} {staffNo}: resigned {res:yyyy-MM-dd} — pay day(s) pro-rated"
                        + " for the days after the last working day");
                }

                var hoursWorked = DbRows.Decimal(r, "HoursWorkedRaw");
                var absenceDays = DbRows.Decimal(r, "AbsenceDaysRaw");
                // Staff with neither worked hours nor absence days above zero are left out
                // entirely, with a warning.
                if (hoursWorked <= 0 && absenceDays <= 0)
                {
                    warnings.Add(fullName + " " + staffNo + ": no attendance imported for this period — not included");
                }
                else
                {
                    // Staff with only absence recorded are still paid and computed; they just get
                    // a warning.
                    if (hoursWorked <= 0)
                        warnings.Add(fullName + " " + staffNo + ": no worked hours recorded for this period");
                    // A missing cost center does not exclude the staff member. It is passed as
                    // null and flagged.
                    if (r.IsDBNull(r.GetOrdinal("CostCenterId")))
                        warnings.Add(fullName + " " + staffNo + ": no cost center — payslip header has none until one is set");

                    // Late/early → policy deduction (their own formula; excluded from absence).
                    var late = LateDeductionPolicy.Compute(attendance,
                        DbRows.Int(r, "LateMinutes"), DbRows.Int(r, "EarlyLeaveMinutes"), shiftMinutes);
                    // The warning mentions deducted days only when the policy produced a positive
                    // day count.
                    if (late.ChargeableMinutes > 0)
                        warnings.Add($"{fullName} {staffNo}: late/early {late.ChargeableMinutes} min"
                            + (late.Days > 0 ? $" — {late.Days:0.##} day(s) deducted." : "."));

                    // Arguments are positional, so their order must follow the PayrollStaffInput
                    // constructor exactly. Nullable columns are checked for DBNull before reading
                    // so they arrive as null.
                    var input = new PayrollStaffInput(
                        staffId,
                        staffNo,
                        fullName,
                        r.IsDBNull(r.GetOrdinal("CostCenterId")) ? null : DbRows.Int(r, "CostCenterId"),
                        r.IsDBNull(r.GetOrdinal("AccountId")) ? null : DbRows.Int(r, "AccountId"),
                        r.IsDBNull(r.GetOrdinal("ProgramId")) ? null : DbRows.Int(r, "ProgramId"),
                        r.IsDBNull(r.GetOrdinal("StepNo")) ? null : DbRows.Int(r, "StepNo"),
                        r.IsDBNull(r.GetOrdinal("ContractType")) ? null : DbRows.Text(r, "ContractType"),
                        DbRows.Decimal(r, "BasicSalaryOverride"),
                        r.IsDBNull(r.GetOrdinal("Grade")) ? null : DbRows.Text(r, "Grade"),
                        DbRows.Int(r, "MaxSteps"),
                        DbRows.Decimal(r, "Transport"),
                        DbRows.Decimal(r, "Housing"),
                        hoursWorked,
                        absenceDays,
                        DbRows.Decimal(r, "OtherAllowances"),
                        DbRows.Decimal(r, "OvertimeAmount"),
                        DbRows.Decimal(r, "ManualDeduction"),
                        cfg.WorkingDaysPerMonth,
                        DbRows.Int(r, "InShare"),
                        DbRows.Int(r, "ExemptSs"),
                        DbRows.Int(r, "ExemptTax"),
                        0m, 0m,
                        preHire,
                        late.Days,
                        late.FixedAmount,
                        late.ChargeableMinutes,
                        postLeave);

                    // The query's WorkedDays is used when it is positive; otherwise worked days
                    // are derived and floored at 0. Example: 30 − 2 absent − 0 unpaid −
                    // Round(10.00) − 0 = 18. Math.Round defaults to banker's rounding, so 2.5
                    // becomes 2.
                    var workedDays = DbRows.Int(r, "WorkedDays");
                    list.Add(new ComputedPayslip(IraqiPayrollEngine.Compute(input, cfg), input.AccountId, input.CostCenterId,
                        cfg.WorkingDaysPerMonth,
                        workedDays > 0 ? workedDays : Math.Max(0, cfg.WorkingDaysPerMonth - input.AbsentDays - input.UnpaidLeaveDays
                            - (int)Math.Round(preHire) - (int)Math.Round(postLeave)),
                        input.AbsentDays, input.HalfDays, input.UnpaidLeaveDays, late.ChargeableMinutes));
                }
            }
        }
        // Payslips come back in the order the query returns rows.
        return list;
    }

    /// <summary>
    /// Promotions / increments due as of the given date, judged from each staff member's
    /// last promotion / last increment date (falling back to the join date).
    /// </summary>
    public async Task<IReadOnlyList<ServiceDueItem>> GetServiceDueAsync(DateTime asOf)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var cfg = await GetSettingsAsync(conn);
        var list = new List<ServiceDueItem>();
        await using var cmd = conn.CreateCommand(ServiceDueSql.DueListSql);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Grade is read from the ProgramId column, and a NULL grade or step counts as 0.
            var grade = r.IsDBNull(r.GetOrdinal(ServiceDueSql.Col_ProgramId)) ? 0 : DbRows.Int(r, ServiceDueSql.Col_ProgramId);
            var step = r.IsDBNull(r.GetOrdinal(ServiceDueSql.Col_StepNo)) ? 0 : DbRows.Int(r, ServiceDueSql.Col_StepNo);
            // Opt reads a nullable date from the current row, so it must be called before the next
            // ReadAsync.
            DateTime? Opt(string c) => r.IsDBNull(r.GetOrdinal(c)) ? null : DbRows.DateVal(r, c);
            var joinDate = Opt(ServiceDueSql.Col_JoinDate);

            // Promotion is checked first, and an increment is tested only when no promotion is
            // due, so each staff member appears at most once. The reference date shown is the last
            // action date, or the join date when that is null. A lower grade number is the higher
            // grade, which is why the message shows grade − 1.
            if (IraqiPayrollEngine.IsPromotionDue(Opt(ServiceDueSql.Col_Promoted), joinDate, grade, cfg, asOf))
                list.Add(new ServiceDueItem(DbRows.Int(r, "StaffId"), DbRows.Text(r, "StaffNo"), DbRows.Text(r, "FullName"),
                    grade, step, "promotion", $"eligible for promotion: grade {grade} → {grade - 1}", Opt(ServiceDueSql.Col_Promoted) ?? joinDate));
            else if (IraqiPayrollEngine.IsIncrementDue(Opt(ServiceDueSql.Col_Incremented), joinDate, step, cfg, asOf))
                list.Add(new ServiceDueItem(DbRows.Int(r, "StaffId"), DbRows.Text(r, "StaffNo"), DbRows.Text(r, "FullName"),
                    grade, step, "increment", $"due salary increment: step {step} → {step + 1}", Opt(ServiceDueSql.Col_Incremented) ?? joinDate));
        }
        // An empty list means nobody is due as of asOf.
        return list;
    }

    /// <summary>
    /// kind is compared case-insensitively with "promotion", and any other value takes the
    /// increment path. The header read and the update run as separate commands without a
    /// transaction. Failures throw InvalidOperationException; success returns a message for
    /// display.
    /// </summary>
    public async Task<string> ApplyServiceActionAsync(int staffId, string kind, DateTime effectiveDate, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var cfg = await GetSettingsAsync(conn);

        await using var cmd = conn.CreateCommand(ServiceDueSql.ServiceHeaderSql);
        cmd.Parameters.AddWithValue(ServiceDueSql.Param_StaffId, staffId);
        int grade, step;
        string name;
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            // An unknown staffId throws before any update runs.
            if (!await r.ReadAsync())
                throw new InvalidOperationException("Staff member not found.");
            // Columns are read by position: 0 is grade, 1 is step, 2 is name. Convert.ToInt32
            // accepts whatever numeric type the column returns.
            grade = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0));
            step  = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1));
            name  = r.GetString(2);
        }

        if (kind.Equals("promotion", StringComparison.OrdinalIgnoreCase))
        {
            // Grade 1 and a NULL grade (read as 0) are both rejected as having no higher grade.
            if (grade <= 1)
                throw new InvalidOperationException(name + " is already at the top grade — there is no higher grade to promote to.");
            await using var promote = conn.CreateCommand(ServiceDueSql.PromotionSql);
            // Only the date part of effectiveDate is stored.
            promote.Parameters.AddWithValue(ServiceDueSql.Param_EffectiveDate, effectiveDate.Date);
            promote.Parameters.AddWithValue(ServiceDueSql.Param_UserId, userId);
            promote.Parameters.AddWithValue(ServiceDueSql.Param_StaffId, staffId);
            promote.Parameters.AddWithValue(ServiceDueSql.Param_Grade, grade);
            // Zero affected rows counts as failure and throws instead of returning a success
            // message.
            if (await promote.ExecuteNonQueryAsync() == 0)
                throw new InvalidOperationException("Promotion of " + name + " was not saved.");
            return $"Promoted {name} to grade {grade - 1}.";
        }

        // increment
        if (step >= cfg.MaxSteps)
            throw new InvalidOperationException(name + " is at the maximum step for this grade — regular increments stop here. Promote instead.");
        // The guard above uses the global MaxSteps setting, not the per-staff MaxSteps column used
        // for payslips. With MaxSteps 11, step 11 is refused and step 10 moves to 11.
        await using var increment = conn.CreateCommand(ServiceDueSql.IncrementSql);
        increment.Parameters.AddWithValue(ServiceDueSql.Param_EffectiveDate, effectiveDate.Date);
        increment.Parameters.AddWithValue(ServiceDueSql.Param_UserId, userId);
        increment.Parameters.AddWithValue(ServiceDueSql.Param_StaffId, staffId);
        increment.Parameters.AddWithValue(ServiceDueSql.Param_Step, step);
        // As with promotion, an update that touches no row throws.
        if (await increment.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException("Increment of " + name + " was not saved.");
        // The new step in the message is computed locally as step + 1, not read back from the
        // database.
        return $"Incremented {name} to step {step + 1}.";
    }
}
