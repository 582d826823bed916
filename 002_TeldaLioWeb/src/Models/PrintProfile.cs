/*
 * Holds one document type's print settings as an immutable record: printer, paper, margins,
 * template look, totals, footer and signatures, plus optional parent, modes, options and source
 * data.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeldaLio.Web.Models;

/// <summary>
/// Generated equality compares the list and dictionary members by reference, so profiles with equal
/// but separate collections are not equal.
/// </summary>
public sealed record PrintProfile(
    string DocumentType,
    string Label,
    string Module,
    string Source,
    string PrinterName,
    string PaperSize,
    string Orientation,
    int Copies,
    decimal MarginTop,
    decimal MarginBottom,
    decimal MarginLeft,
    decimal MarginRight,
    string TemplateVariant,
    string AccentColor,
    bool ShowLogo,
    bool ShowSignatures,
    bool ShowStamp,
    bool ShowAmountInWords,
    bool ShowPaymentType,
    string TotalsMode,
    IReadOnlyList<string> TotalsFields,
    string FooterNote,
    bool HasTotals,
    bool HasPaymentType,
    string SignatureLeft,
    string SignatureRight,
    string? Parent = null,
    string Category = "",
    string PrinterType = "office",
    string ColorMode = "color",
    string PrintMode = "dialog",
    IReadOnlyDictionary<string, object?>? Options = null,
    PrintTemplateInfo? Template = null,
    string? SourceDocument = null,
    IReadOnlyDictionary<string, string>? Sources = null);
