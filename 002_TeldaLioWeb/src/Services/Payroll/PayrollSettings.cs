using System.Text.Json.Serialization;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>تنظیمات حقوق و دستمزد.</summary>
public sealed record PayrollSettings(
    decimal MarriageAllowance,
    decimal ChildAllowance,
    int    MaxChildrenForAllowance,
    decimal RetirementPercent,
    decimal SocialSecurityPercent,
    bool   IncomeTaxEnabled,
    decimal TaxExemptionAnnual,
    decimal TaxExemptionMarried,
    decimal TaxExemptionPerChild,
    int    WorkingDaysPerMonth,
    int    AnnualIncrementMonths,
    int    PromotionYears,
    int    MaxSteps,
    bool   AbsenceDeductionEnabled,
    int    MoneyDecimals = 2);             // دقت اعشار
