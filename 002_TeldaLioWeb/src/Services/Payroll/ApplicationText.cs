namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// Texts, codes and setting keys of the staff service card. The settings saved here are the
/// payroll settings <see cref="IraqiPayrollService"/> reads (see <see cref="PayrollLimits"/>).
/// </summary>
public static class ApplicationText
{
    // ── blocking reasons of a card ──
    public const string GhairfaaalPardaakht = "Payroll is switched off for this person.";
    public const string MasterEstekhdaamNadaarad = "No nominal salary and no certificate allowance.";
    public const string PaayehEstekhdaamNadaarad = "No nominal salary for the grade and step.";
    public const string GerayehEstekhdaamNadaarad = "The certificate has no minimum grade.";

    // ── validation ──
    public const string ThedaadFarzandaanBayaadBayinSefrVaS = "The number of children must be between 0 and 30.";
    public const string MeqdarHayeeMonfiBayaadMonfiBashad = "Allowances must not be negative.";
    public const string DaraajehMehaarataaHerfehaaeiBayadBeinSerXb = "The professional allowance percent must be between 0 and 200.";
    public const string VaaziyateTaahelNaameshEghtebaariNadaarad = "Unknown marital status.";
    public const string RadDerjeh = "Grade ";
    public const string PayeUweG = " / step ";
    public const string DarJadvalNominalFaalNistadanNashodeAs = " is not in the active salary scale.";
    public const string DederjehUPayeTowanNewKubei = "Grade and step are given together or not at all.";
    public const string KadeMadrekNamoatbarYafteNashodAsDarJa = "Unknown certificate code.";
    public const string PersonelYafteNashod = "Staff member not found.";
    public const string KilideTanzimNaSazgarAst = "Unknown payroll setting: ";
    public const string PaarameteNaameknonBayadASaidB = "The setting ";
    public const string BazeMohaasebeHokmiBayadAdadeSehrgamBa = " must be a whole number from 1 to 1000.";
    public const string DarsadBayadADarbazehSedBaas = " must be a percent from 0 to 100.";
    public const string BayadAdadeMonfiBashad = " must be a number not below zero.";
    public const string TarikhNaameknonBaseMosaAs = "Invalid date: ";
    public const string DerjehBayadBeinYekDoTaBisst = "The grade must be between 1 and 20.";
    public const string PayeBayadBeinYekTaSiYek = "The step must be between 1 and 30.";
    public const string NominalNaameknonBayadASaidBashad = "The nominal salary must not be negative.";
    public const string KadeMadrekBayadMoeienShavad = "The certificate code is required.";
    public const string DarsadMadrekBayadBeinSefrTaSeiSdad = "The certificate percent must be between 0 and 300.";
    public const string MadrekYafteNashod = "Certificate not found.";

    // ── marital status codes (the payroll engine reads "m" as married) ──
    public const string Mojarrad = "s";
    public const string Mote = "m";
    public const string Moteel = "w";
    public const string Taalagh = "d";

    // ── setting kinds and values ──
    public const string Yes = "yes";
    public const string Int = "int";
    public const string Rate = "rate";
    public const string Amount = "amount";
    public const string Yek = "1";
    public const string Zero = "0";
    public const string True = "true";
    public const string True2 = "True";
    public const string Buli = "yes";

    // ── setting keys (stored under the prefix) ──
    public const string TasviyeBandH = PayrollLimits.SettingsKeyPrefix;
    public const string CalendarBasedTaateel = "MarriageAllowance";
    public const string YeksaansaazibShodeAstT = "ChildAllowance";
    public const string TayeedOlovaae = "TaxExemptionAnnual";
    public const string TayeedTaammoem = "TaxExemptionMarried";
    public const string ZaribAyandeNaqdiTaahosneh = "TaxExemptionPerChild";
    public const string Bardariaazaaayeonishnaaraay = "RetirementPercent";
    public const string pazRio = "SocialSecurityPercent";
    public const string ParOhdeTatbiee = "WorkingDaysPerMonth";
    public const string PeyvandeBoon = "AnnualIncrementMonths";
    public const string Kaarmonya = "PromotionYears";
    public const string PaayenehKaarmonya = "MaxSteps";
    public const string HadaakseemizKomakhizezine = "MaxChildrenForAllowance";
    public const string VaziatTatbiee = "IncomeTaxEnabled";
    public const string duOvom = "AbsenceDeductionEnabled";
}
