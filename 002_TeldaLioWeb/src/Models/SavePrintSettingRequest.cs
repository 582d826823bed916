/*
 * Holds the values of a print-setting save request as one immutable record.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// The first fifteen parameters have no defaults. The trailing eleven default to null, except
/// ShowStamp, ShowAmountInWords and ShowPaymentType, which default to true. Options holds raw JSON
/// with no fixed shape.
/// </summary>
public sealed record SavePrintSettingRequest(
    string? DocumentType,
    string? PrinterName,
    string? PaperSize,
    int Copies,
    string? Language,
    string? TemplateName,
    bool ShowLogo,
    bool ShowSignatures,
    decimal MarginTop,
    decimal MarginBottom,
    decimal MarginLeft,
    decimal MarginRight,
    string? Orientation,
    string? HeaderTemplate,
    string? FooterTemplate,
    string? TemplateVariant = null,
    string? AccentColor = null,
    bool ShowStamp = true,
    bool ShowAmountInWords = true,
    bool ShowPaymentType = true,
    string? TotalsMode = null,
    string? TotalsFields = null,
    string? FooterNote = null,
    string? ColorMode = null,
    string? PrintMode = null,
    System.Text.Json.JsonElement? Options = null);
