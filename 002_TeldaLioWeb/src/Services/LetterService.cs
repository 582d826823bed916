/*
 * Declares immutable records that carry letter data: a summary row per letter for lists, and a
 * fuller detail record with numbering, body, attachment fields and its recipients.
 */
using MySqlConnector;

namespace TeldaLio.Web.Services;

// ---------- DTOs ----------

public sealed record LetterListItem(
    int LetterID,
    string? LetterNo,
    DateTime LetterDate,
    string? Category,
    string? TemplateName,
    string? Subject,
    string? Recipient,
    string? Status,
    bool HasPaperAttachment,
    int RecipientCount);

/// <summary>
/// BodyHtml and ListMode are optional trailing parameters, so callers may leave them out; they then
/// hold null and "auto".
/// </summary>
public sealed record LetterDetail(
    int LetterID,
    string? LetterNo,
    int? LetterSeq,
    int? LetterYear,
    DateTime LetterDate,
    int? TemplateID,
    string? Category,
    string? Subject,
    string? Recipient,
    string? BodyText,
    string? DesignKey,
    string? TargetKind,
    string? Status,
    bool HasPaperAttachment,
    string? PaperAttachmentNote,
    string? CopyTo,
    string? Notes,
    IReadOnlyList<LetterRecipientDto> Recipients,
    string? BodyHtml = null,
    string ListMode = "auto");
