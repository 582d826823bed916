namespace TeldaLio.Web.Services;

/// <summary>What the browser sends to open a print job, before any page is uploaded.</summary>
public sealed record CreatePrintJobRequest(
    string DocType,
    string? Title,
    string PrinterName,
    string PaperName,
    decimal WidthMm,
    decimal HeightMm,
    string Orientation,
    int Copies,
    string ColorMode,
    int PageCount,
    int Dpi,
    bool ShowDialog = false);
