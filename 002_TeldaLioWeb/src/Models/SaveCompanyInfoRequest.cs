namespace TeldaLio.Web.Models
{
    // ================================================================
    // طلبات تحديث البيانات
    // ================================================================
    public sealed record SaveCompanyInfoRequest(
        string? CompanyName, string? CompanyNameEn, string? Address, string? Phone, string? Email, string? Website, string? TaxNumber,
        string? DirectorName, string? FinancialOfficerName, int? DefaultAcademicYearID, int? DefaultFiscalYearID, int? BaseCurrencyID, string? DefaultLanguage,
        string? PrintHeaderAr, string? PrintHeaderEn, string? PrintFooterAr, string? PrintFooterEn, string? LogoUrl, string InstitutionType,
        string? Facebook = null, string? Instagram = null, string? Telegram = null, string? WhatsApp = null, string? TikTok = null, string? YouTube = null,
        string? FooterQrValue = null);
}
