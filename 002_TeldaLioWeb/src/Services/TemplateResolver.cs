namespace TeldaLio.Web.Services;

/// <summary>
/// یک قالب نامه.
/// </summary>
public sealed record LetterTemplateDto(
    int      TemplateID,
    string   TemplateCode,
    string   Category,
    string   TemplateName,
    string   Subject,
    string   BodyTemplate,
    string   TargetKind,
    bool     AllowMultiple,
    string?  DefaultRecipient,
    string?  DesignKey,
    int      SortOrder,
    bool     IsActive,
    string?  ShortCode = null);

/// <summary>
/// یک گیرنده نامه.
/// </summary>
public sealed record LetterRecipientDto(
    string  EntityType,
    int?    EntityID,
    int     SeqNo,
    string? Name,
    string? Detail1,
    string? Detail2);
