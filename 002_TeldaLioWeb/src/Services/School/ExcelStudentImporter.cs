/*
 * Records that carry a student import through its stages: validation returns totals, the parsed
 * rows and per-row results; an execute request sends the reviewed rows back with their options;
 * the import result reports imported, skipped and archive counts with errors.
 */
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

public sealed record ImportRowResult(
    int Row, string Name, string Status, string Placement, string Guardian,
    IReadOnlyList<string> Messages,
    int? ClassId = null, int? SectionId = null, string? StudentCode = null, int? StudentId = null)
{
    /// <summary>
    /// RowNum and FullName return Row and Name, so both pairs always hold the same values.
    /// </summary>
    public int RowNum => Row;
    public string FullName => Name;
}

public sealed record ImportValidation(
    int Total, int Ok, int Warnings, int Errors, int Duplicates,
    IReadOnlyList<ImportRow> Rows, IReadOnlyList<ImportRowResult> Results,
    IReadOnlyList<string> FileNotes);

/// <summary>طلب تنفيذ الاستيراد = الخيارات + الصفوف المُراجَعة (بدون نتائج).</summary>
public sealed record ImportExecuteRequest(ImportOptions Options, IReadOnlyList<ImportRow> Rows);

/// <summary>
/// When a caller leaves them out, the archive counts default to zero and Rows defaults to null.
/// </summary>
public sealed record ImportResult(int Imported, int Skipped, IReadOnlyList<ImportError> Errors,
    int ArchiveCreated = 0, int ArchiveExisting = 0, int ArchiveFailed = 0,
    IReadOnlyList<ImportRowResult>? Rows = null);

/// <summary>
/// With a blank or whitespace name, the message is kept as it is; otherwise name X and message "no
/// class" become "X: no class".
/// </summary>
public sealed record ImportError(int Row, string Message)
{
    /// <summary>A row's error with the student's name in front of the message.</summary>
    public ImportError(int row, string name, string message) : this(row, string.IsNullOrWhiteSpace(name) ? message : $"{name}: {message}") { }
}
