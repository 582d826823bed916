/*
 * Declares immutable value-equal records for printer data: a save request, a scope-to-printer
 * assignment, a resolve step, and a resolved printer.
 */
namespace TeldaLio.Web.Services;

public sealed record SavePrinterRequest(
    int PrinterID,
    int ClientKey,
    string DisplayName,
    string SystemName,
    string PrinterType,
    string ColorMode,
    string PaperSizes,
    bool IsActive,
    string Notes);

public sealed record PrinterAssignment(
    string ScopeType,
    int ScopeID,
    string TargetKey,
    int PrinterID,
    string PrinterName,
    string SystemName);

public sealed record ResolveStep(string Step, string Label, string Printer, string Outcome);

/// <summary>
/// Source and Trace are the only non-nullable members, so every printer detail here may be absent.
/// </summary>
public sealed record ResolvedPrinter(
    int? PrinterID,
    string? DisplayName,
    string? SystemName,
    string? PrinterType,
    string Source,
    string? SourceLabel,
    bool? Available,
    IReadOnlyList<string>? AvailablePrinters,
    int? ClientID,
    IReadOnlyList<ResolveStep> Trace);
