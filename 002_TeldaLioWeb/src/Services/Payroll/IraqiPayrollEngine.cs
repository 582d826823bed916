using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// Pure Iraqi public-sector payroll math — no DB, no I/O (testable in isolation).
/// Every amount is monthly. Percentages come from PayrollSettings; salary
/// steps/grades and schedules come from the UI.
///
/// Earnings (كشف الراتب — استحقاقات):
///   basic = step salary (pro-rated by days worked when entry/exit mid-month)
///   + certificate%  + marriage + children + position + professional% + overtime
///   + bonuses + other allowances
/// Deductions:
///   taxable income (Iraq brackets, annual÷12) + retirement + social security
///   + staff advances + absence/half-day + lateness + other deductions.
/// Net = Earnings − Deductions.
/// </summary>
public static class IraqiPayrollEngine
{
    public const string RuleBasic = "PR_BASIC_SALARY";
    public const string RuleCert = "PR_CERT_ALLOWANCE";
    public const string RulePosition = "PR_POSITION_ALLOWANCE";
    public const string RuleFamily = "PR_FAMILY_ALLOWANCE";
    public const string RuleProf = "PR_PROF_ALLOWANCE";
    public const string RuleOvertime = "PR_OVERTIME";
    public const string RuleBonus = "PR_BONUS";
    public const string RuleOther = "PR_OTHER_ALLOWANCE";

    public const string RulePayableParent = "PR_SALARIES_PAYABLE_PARENT";
    public const string RuleRetirement = "PR_RETIREMENT_PAYABLE";
    public const string RuleSocial = "PR_SOCIAL_SECURITY";
    public const string RuleIncomeTax = "PR_INCOME_TAX";
    public const string RuleAdvances = "PR_STAFF_ADVANCES";
    public const string RuleAbsence = "PR_ABSENCE_DEDUCTION";
    public const string RuleLate = "PR_LATE_DEDUCTION";
    public const string RuleOtherDed = "PR_OTHER_DEDUCTION";

    /// <summary>Order in which deductions are trimmed when they exceed the earnings.</summary>
    static readonly string[] ReductionOrder =
        [RuleOtherDed, RuleAdvances, RuleIncomeTax, RuleSocial, RuleRetirement, RuleLate, RuleAbsence];

    public static Payslip Compute(PayrollStaffInput s, PayrollSettings cfg)
    {
        decimal R(decimal v) => Round(v, cfg.MoneyDecimals);
        var items = new List<PayslipItem>();

        // ── Earnings ─────────────────────────────────────────────────────────
        // Committed monthly amount = the matched step's salary, or the
        // configured flat salary when no scale is set. Pro-rate for
        // partial-month service (joining or leaving mid-month):
        // basic = salary × (1 − unworked days / WorkingDaysPerMonth).
        // The same day counts also drive the partial-month label.
        decimal fullSalary = s.NominalFromScale > 0 ? s.NominalFromScale : s.FallbackSalary;
        decimal unworked = Math.Max(0, s.PreHireDays) + Math.Max(0, s.PostLeaveDays);
        // Only positive day counts reduce pay, because negatives were clamped to zero above. The
        // factor is clamped to [0, 1], so too many unworked days give zero rather than negative
        // pay. Example: 10 unworked of 30 gives 1 − 10/30 ≈ 0.6667.
        decimal prorate = unworked > 0 && cfg.WorkingDaysPerMonth > 0
            ? Math.Clamp(1m - unworked / cfg.WorkingDaysPerMonth, 0m, 1m)
            : 1m;
        decimal basic = R(fullSalary * prorate);
        // The label depends on which side of the month was unworked: before hire, after leaving,
        // or both.
        string basicName = prorate >= 1m ? "الراتب الاسمي"
            : s.PostLeaveDays > 0m && s.PreHireDays > 0m ? "الراتب الاسمي (المستحق)"
            : s.PostLeaveDays > 0m ? "الراتب الاسمي (المستحق حتى ترك العمل)"
            : "الراتب الاسمي (المستحق من تاريخ التعيين)";
        Add(items, "E", RuleBasic, basicName, basic, 10);

        // Certificate allowance % on the (pro-rated) basic.
        decimal certAmount = R(basic * s.CertPercent / 100m);
        Add(items, "E", RuleCert, "مخصصات الشهادة", certAmount, 20);

        // Social allowances: marriage + children capped at MaxChildrenForAllowance,
        // pro-rated.
        bool married = string.Equals(s.MaritalStatus, "m", StringComparison.OrdinalIgnoreCase);
        // Negative child counts and negative caps are both treated as zero.
        int kids = Math.Min(Math.Max(0, s.ChildrenCount), Math.Max(0, cfg.MaxChildrenForAllowance));
        decimal family = R(((married ? cfg.MarriageAllowance : 0m) + kids * cfg.ChildAllowance) * prorate);
        Add(items, "E", RuleFamily, "المخصصات العائلية", family, 30);

        // Position allowance — from the staff record, pro-rated.
        Add(items, "E", RulePosition, "مخصصات المنصب", R(s.PositionAllowance * prorate), 40);
        // Professional allowance: percent of the (pro-rated) basic.
        decimal profAmount = R(basic * s.ProfessionalAllowancePercent / 100m);
        Add(items, "E", RuleProf, "مخصصات المهنة", profAmount, 50);
        // Overtime & bonuses — fed into the staff inputs as final amounts.
        Add(items, "E", RuleOvertime, "العمل الإضافي", R(s.OvertimeAmount), 60);
        Add(items, "E", RuleBonus, "العلاوات", R(s.BonusAmount), 70);
        // Other allowances from the record, pro-rated too.
        Add(items, "E", RuleOther, "مخصصات أخرى", R(s.ExtraAllowances * prorate), 80);

        decimal gross = items
            .Where(i => i.Kind == "E")
            .Sum(i => i.Amount);

        // ── Deductions ───────────────────────────────────────────────────────
        // Retirement and social security are charged on basic + certificate
        // allowance.
        decimal taxBase = R(basic + certAmount);
        decimal retirement = R(taxBase * cfg.RetirementPercent / 100m);
        Add(items, "D", RuleRetirement, "استقطاع التقاعد", retirement, 110);
        decimal social = R(taxBase * cfg.SocialSecurityPercent / 100m);
        Add(items, "D", RuleSocial, "الضمان الاجتماعي", social, 120);
        // Tax is charged on gross minus retirement. It uses the capped child count, so children
        // beyond MaxChildrenForAllowance also earn no tax exemption.
        decimal tax = cfg.IncomeTaxEnabled
            ? ComputeMonthlyIncomeTax(gross - retirement, married, kids, cfg)
            : 0m;
        Add(items, "D", RuleIncomeTax, "ضريبة الدخل", tax, 130);

        // Absence and lateness are charged at the daily wage: the full-month
        // earnings (gross before proration) divided by WorkingDaysPerMonth.
        // A half day counts as half an absent day.
        int divisor = Math.Max(0, cfg.WorkingDaysPerMonth);
        // Dividing the pro-rated part of gross by prorate, then adding back overtime and bonuses,
        // restores a full-month figure, so a partial-month hire pays the
        // same daily rate for absence. Example: gross 500,000 at prorate 0.5 over 30 days gives a
        // daily wage of 1,000,000 / 30. When prorate is 0, gross is also 0 for pro-rated lines,
        // and the daily wage falls to 0 to avoid dividing by zero.
        decimal nonProrated = items
            .Where(i => i.RuleKey == RuleOvertime || i.RuleKey == RuleBonus)
            .Sum(i => i.Amount);
        decimal daily = divisor > 0
            ? (prorate > 0 ? (gross - nonProrated) / prorate + nonProrated : 0m) / divisor
            : 0m;
        decimal absence = 0m;
        if (cfg.AbsenceDeductionEnabled && divisor > 0)
        {
            decimal absentDays = s.AbsentDays + s.UnpaidLeaveDays
                + s.HalfDays * 0.5m;
            absence = R(daily * absentDays);
        }
        Add(items, "D", RuleAbsence, "خصم الغياب", absence, 140);

        // The late charge combines a day-based part at the daily wage with a flat amount. It
        // applies even when AbsenceDeductionEnabled is off.
        decimal lateAmount = R(daily * s.LateDeductionDays + s.LateDeductionAmount);
        Add(items, "D", RuleLate, $"خصم التأخير ({s.ChargeableLateMinutes} دقيقة محسوبة)",
            lateAmount, 145);

        Add(items, "D", RuleAdvances, "السلف", R(s.AdvanceInstallment), 150);
        Add(items, "D", RuleOtherDed, "خصومات أخرى", R(s.ExtraDeductions), 160);

        decimal deductions = items
            .Where(i => i.Kind == "D")
            .Sum(i => i.Amount);

        // ── Keep the net from going negative ────────────────────────────────
        // When deductions exceed the earnings, trim deductions in
        // ReductionOrder until they match the earnings.
        decimal needed = deductions - gross;
        if (needed > 0)
        {
            foreach (var ruleKey in ReductionOrder)
            {
                // Only deductions whose rule key matches the current ReductionOrder entry are
                // touched. Each cut is capped by both the line amount and the remaining shortfall,
                // so no line drops below zero. Example: deductions 1,200 against gross 1,000 give
                // needed 200; other deductions of 150 drop to 0, then advances of 80 drop to 30.
                for (int i = 0; i < items.Count && needed > 0; i++)
                {
                    if (items[i].Kind != "D" || items[i].RuleKey != ruleKey ||
                        items[i].Amount <= 0) continue;
                    decimal cut = Math.Min(items[i].Amount, needed);
                    // Trimmed amounts are rounded to 2 decimals, matching the rounding applied in
                    // Add.
                    items[i] = items[i] with { Amount = Round(items[i].Amount - cut, 2) };
                    needed = Round(needed - cut, 2);
                }
            }
        }
        // Totals are recomputed after trimming, so NetSalary is never negative whenever trimming
        // could cover the shortfall.
        deductions = items.Where(i => i.Kind == "D").Sum(i => i.Amount);

        return new Payslip(
            s.StaffId, s.StaffCode, s.FullName,
            basic,
            gross,
            deductions,
            gross - deductions,
            items.Where(i => i.Amount != 0m).OrderBy(i => i.SortOrder).ToList());
    }

    /// <summary>
    /// Iraqi monthly tax: resident salary annualises, deducts the annual
    /// exemption (+ per-child), applies the brackets, divides by twelve.
    /// </summary>
    public static decimal ComputeMonthlyIncomeTax(
        decimal monthlyTaxableIncome, bool isMarried, int children, PayrollSettings cfg)
    {
        if (monthlyTaxableIncome <= 0m) return 0m;

        decimal annual = monthlyTaxableIncome * 12m;
        // The married exemption replaces the single exemption rather than adding to it.
        decimal exemption = (isMarried ? cfg.TaxExemptionMarried : cfg.TaxExemptionAnnual)
            + children * cfg.TaxExemptionPerChild;
        decimal taxable = annual - exemption;
        if (taxable <= 0m) return 0m;

        decimal annualTax = 0m;
        decimal prev = 0m;
        foreach (var (upTo, rate) in TaxBrackets)
        {
            // The brackets are cumulative upper bounds. Each one taxes only the slice above the
            // previous bound. Example: taxable 600,000 gives 250,000×3% + 250,000×5% + 100,000×10%
            // = 30,000 a year, which is 2,500 a month.
            if (taxable <= prev) break;
            decimal slice = Math.Min(taxable, upTo) - prev;
            if (slice > 0m) annualTax += slice * rate;
            prev = upTo;
            // Once the unbounded bracket has been applied, no slices remain.
            if (upTo == decimal.MaxValue) break;
        }

        return Round(annualTax / 12m, cfg.MoneyDecimals);
    }

    /// <summary>Is an annual degree increment (الدرجة السنوية) due?
    /// AnnualIncrementMonths after the last increment (or from the service start).</summary>
    public static bool IsIncrementDue(
        DateTime? lastIncrement, DateTime? serviceStart, int currentStep,
        PayrollSettings cfg, DateTime asOf)
    {
        var anchor = lastIncrement ?? serviceStart;
        // No date to measure from, or a step already at MaxSteps, means no increment is due.
        if (anchor is null || currentStep >= cfg.MaxSteps) return false;
        // The period is at least one month, so a zero or negative setting cannot make an increment
        // due immediately every month.
        return anchor.Value.AddMonths(Math.Max(1, cfg.AnnualIncrementMonths)) <= asOf;
    }

    /// <summary>Is a career promotion (الترقية) due? PromotionYears after the
    /// last promotion (or from the service start).</summary>
    public static bool IsPromotionDue(
        DateTime? lastPromotion, DateTime? serviceStart, int currentGrade,
        PayrollSettings cfg, DateTime asOf)
    {
        var anchor = lastPromotion ?? serviceStart;
        // Grade 1 or lower means no promotion is due, which suggests grades count down toward 1.
        if (anchor is null || currentGrade <= 1) return false;
        return anchor.Value.AddYears(Math.Max(1, cfg.PromotionYears)) <= asOf;
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    static void Add(List<PayslipItem> items, string kind, string rule, string name,
        decimal amount, int sort)
    {
        // Zero and negative amounts are dropped here. A negative input, such as ExtraDeductions,
        // therefore can never raise net pay.
        if (amount <= 0m) return;
        items.Add(new PayslipItem(kind, rule, name, Round(amount, 2), sort));
    }

    /// <summary>
    /// The decimal count is clamped to 0–6. Midpoints round away from zero, for example 0.125
    /// becomes 0.13.
    /// </summary>
    static decimal Round(decimal v, int decimals = 2) =>
        Math.Round(v, Math.Clamp(decimals, 0, 6), MidpointRounding.AwayFromZero);

    /// <summary>Annual tax brackets (upper bound, rate as fraction); the last
    /// bracket is unbounded.</summary>
    static readonly (decimal upTo, decimal rate)[] TaxBrackets =
    [
        (250_000m, 0.03m),
        (500_000m, 0.05m),
        (1_000_000m, 0.10m),
        (decimal.MaxValue, 0.15m),
    ];
}
