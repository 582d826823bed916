namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// Texts, codes and setting keys of the staff service card. The settings saved here are the
/// payroll settings <see cref="IraqiPayrollService"/> reads (see <see cref="PayrollLimits"/>).
/// </summary>
public static class ApplicationText
{
    // ── blocking reasons of a card ──
    public const string PayrollOff = "Payroll is switched off for this person.";
    public const string NoNominalSalaryOrCertificateAllowance = "No nominal salary and no certificate allowance.";
    public const string NoNominalSalaryForGradeStep = "No nominal salary for the grade and step.";
    public const string CertificateWithoutMinGrade = "The certificate has no minimum grade.";

    // ── validation ──
    public const string ChildrenOutOfRange = "The number of children must be between 0 and 30.";
    public const string NegativeAllowances = "Allowances must not be negative.";
    public const string ProfessionalPercentOutOfRange = "The professional allowance percent must be between 0 and 200.";
    public const string UnknownMaritalStatus = "Unknown marital status.";
    public const string GradePrefix = "Grade ";
    public const string StepSeparator = " / step ";
    public const string NotInActiveScale = " is not in the active salary scale.";
    public const string GradeAndStepTogether = "Grade and step are given together or not at all.";
    public const string UnknownCertificateCode = "Unknown certificate code.";
    public const string StaffNotFound = "Staff member not found.";
    public const string UnknownSetting = "Unknown payroll setting: ";
    public const string SettingPrefix = "The setting ";
    public const string MustBeWholeNumber1To1000 = " must be a whole number from 1 to 1000.";
    public const string MustBePercent0To100 = " must be a percent from 0 to 100.";
    public const string MustBeNonNegative = " must be a number not below zero.";
    public const string InvalidDate = "Invalid date: ";
    public const string GradeOutOfRange = "The grade must be between 1 and 20.";
    public const string StepOutOfRange = "The step must be between 1 and 30.";
    public const string NegativeNominalSalary = "The nominal salary must not be negative.";
    public const string CertificateCodeRequired = "The certificate code is required.";
    public const string CertificatePercentOutOfRange = "The certificate percent must be between 0 and 300.";
    public const string CertificateNotFound = "Certificate not found.";

    // ── marital status codes (the payroll engine reads "m" as married) ──
    public const string MaritalSingle = "s";
    public const string MaritalMarried = "m";
    public const string MaritalWidowed = "w";
    public const string MaritalDivorced = "d";

    // ── setting kinds and values ──
    public const string Yes = "yes";
    public const string Int = "int";
    public const string Rate = "rate";
    public const string Amount = "amount";
    public const string One = "1";
    public const string Zero = "0";
    public const string True = "true";
    public const string TrueCapitalized = "True";
    public const string TruthyYes = "yes";

    // ── setting keys (stored under the prefix) ──
    public const string SettingsKeyPrefix = PayrollLimits.SettingsKeyPrefix;
    public const string KeyMarriageAllowance = "MarriageAllowance";
    public const string KeyChildAllowance = "ChildAllowance";
    public const string KeyTaxExemptionAnnual = "TaxExemptionAnnual";
    public const string KeyTaxExemptionMarried = "TaxExemptionMarried";
    public const string KeyTaxExemptionPerChild = "TaxExemptionPerChild";
    public const string KeyRetirementPercent = "RetirementPercent";
    public const string KeySocialSecurityPercent = "SocialSecurityPercent";
    public const string KeyWorkingDaysPerMonth = "WorkingDaysPerMonth";
    public const string KeyAnnualIncrementMonths = "AnnualIncrementMonths";
    public const string KeyPromotionYears = "PromotionYears";
    public const string KeyMaxSteps = "MaxSteps";
    public const string KeyMaxChildrenForAllowance = "MaxChildrenForAllowance";
    public const string KeyIncomeTaxEnabled = "IncomeTaxEnabled";
    public const string KeyAbsenceDeductionEnabled = "AbsenceDeductionEnabled";
}
