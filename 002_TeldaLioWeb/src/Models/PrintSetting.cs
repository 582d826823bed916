/*
 * Holds one saved set of print options for a document type as an immutable positional record, with
 * a nullable user id. Parameters from TemplateVariant on have defaults, so callers may omit them.
 */
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Models;

/// <summary>
/// Being a record, two settings with equal values compare equal, and changed copies come from
/// with-expressions. By default TotalsFields lists seven comma-separated names, and stamp, amount
/// in words and payment type are shown.
/// </summary>
public sealed record PrintSetting(
    int PrintSettingID,
    int? UserID,
    string DocumentType,
    string? PrinterName,
    string? PaperSize,
    int Copies,
    string Language,
    string TemplateName,
    bool ShowLogo,
    bool ShowSignatures,
    decimal MarginTop,
    decimal MarginBottom,
    decimal MarginLeft,
    decimal MarginRight,
    string Orientation,
    string? HeaderTemplate,
    string? FooterTemplate,
    string? TemplateVariant = null,
    string? AccentColor = null,
    bool ShowStamp = true,
    bool ShowAmountInWords = true,
    bool ShowPaymentType = true,
    string TotalsMode = "auto",
    string TotalsFields = "subtotal,discount,expenses,tax,net,paid,remaining",
    string? FooterNote = null,
    int ClientKey = 0,
    string? ColorMode = null,
    string? PrintMode = null,
    string? OptionsJson = null);
