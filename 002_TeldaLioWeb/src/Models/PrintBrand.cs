using System.Collections.Generic;

namespace TeldaLio.Web.Models;

/// <summary>هوية طباعة التقارير — الاسم والشعار وبيانات التواصل والبيانات المالية الاختيارية.</summary>
public sealed record PrintBrand(
    string Name, string LogoUrl, string Address, string Phone, string Email,
    string HeaderLine, string FooterLine, string DirectorName,
    string BaseCurrencyName = "دينار عراقي", string BaseMinorUnitName = null, int BaseDecimals = 0,
    IReadOnlyDictionary<string, string> Assets = null,
    string Website = null, IReadOnlyDictionary<string, string> Social = null,
    string QrValue = null, string Activity = null,
    string AccountantName = null,
    string AssistantName = null)
{
    /// <summary>The branding asset key of the director's signature image.</summary>
    public const string AssetDirectorSignature = "director_signature";
}
