namespace TeldaLio.Web.Services;

/// <summary>One failed row from a quick import.</summary>
public sealed record QuickImportError(int Row, string Name, string Message);

/// <summary>
/// Outcome of a quick import.
/// </summary>
public sealed record QuickImportResult(
    int Imported,
    int TotalRows,
    IReadOnlyList<QuickImportError> Errors,
    string Message);
