/*
 * Immutable positional records carry course sessions, payments and course edits between
 * school-module code.
 */
namespace TeldaLio.Web.Services.School;

/// <summary>
/// Links to its enrollment through EnrollID, and keeps start and end times as strings rather than
/// time values.
/// </summary>
public sealed record CourseSessionRow(
    int SessionID,
    int EnrollID,
    int SessionNo,
    DateOnly SessionDate,
    string StartTime,
    string EndTime,
    string TopicCovered,
    string Attendance,
    decimal SessionFee,
    bool Paid,
    string PerformanceNote);

/// <summary>
/// Is tied to an enrollment by EnrollID, like session rows.
/// </summary>
public sealed record CoursePaymentRow(
    int PaymentID,
    int EnrollID,
    DateOnly PaymentDate,
    decimal Amount,
    string PaymentType,
    string Reference,
    string Notes);

/// <summary>
/// Its duration, count and price fields are nullable, so a request can leave them unset.
/// </summary>
public sealed record SaveCourseRequest(
    int CourseID,
    string CourseName,
    string CourseCode,
    string Description,
    decimal? DurationHours,
    int? SessionCount,
    decimal? PricePerSession,
    decimal? PricePackage,
    string Level);
