namespace TeldaLio.Web.Services;

/// <summary>
/// نتیجهٔ بایگانی یک فایل دانش‌آموز در پوشه‌های فیزیکی.
/// </summary>
public sealed record ArchiveFolderResult(string Status, string RelativePath, string Message);

/// <summary>
/// شرح پوشهٔ بایگانی/عدم بایگانی یک دانش‌آموز بر روی دیسک.
/// </summary>
public sealed record StudentArchiveFolderInfo(
    bool Enabled,
    string Root,
    string RelativePath,
    string FullPath,
    bool Exists,
    bool Writable,
    string Message,
    bool AutoArchiveEnabled = true,
    bool StudentArchiveDisabled = false);

/// <summary>
/// یک ردیف فایل در پوشهٔ آیتم بایگانی‌شدهٔ یک دانش‌آموز.
/// </summary>
public sealed record ArchiveFileItem(
    int FileID,
    int StudentID,
    string Category,
    string Kind,
    string FileName,
    string RelativePath,
    string? SourceDocType,
    long? SourceDocID,
    long SizeBytes,
    string? Notes,
    DateTime CreatedAt,
    string? CreatedByName);

/// <summary>Source document types under which generated documents are archived; each value is its own name.</summary>
public static class ArchivedDocumentTypes
{
    public const string Receipt = "Receipt";
}
