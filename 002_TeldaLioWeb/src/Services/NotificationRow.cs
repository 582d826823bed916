namespace TeldaLio.Web.Services;

/// <summary>
/// یک ردیف از گزارش اعلان‌ها.
/// </summary>
public sealed record NotificationRow(
    int      NotificationID,
    string   NotificationType,
    int?     StudentID,
    string?  StudentName,
    string?  GuardianPhone,
    string?  MessagePreview,
    string   Status,
    DateTime? SentAt,
    string?  ErrorMessage,
    DateTime CreatedAt);
