/*
 * Declares immutable records for recipient suggestions and for a letter save request, which
 * carries its recipients as a read-only list.
 */
namespace TeldaLio.Web.Services;

/// <summary>رکورد پیشنهاد گیرنده — Detail1/Detail2 برای نمایش کنار نام</summary>
public sealed record LetterRecipientSuggestion(int Id, string Name, string Detail1, string Detail2);

/// <summary>
/// BodyHtml and ListMode default to null, so callers may leave them out.
/// </summary>
public sealed record SaveLetterRequest(
    int? LetterID,
    int? TemplateID,
    string Category,
    DateTime LetterDate,
    string Subject,
    string? Recipient,
    string? BodyText,
    string? DesignKey,
    string? TargetKind,
    bool HasPaperAttachment,
    string? PaperAttachmentNote,
    string? CopyTo,
    string? Notes,
    string Status,
    IReadOnlyList<LetterRecipientDto> Recipients,
    string? BodyHtml = null,
    string? ListMode = null);
