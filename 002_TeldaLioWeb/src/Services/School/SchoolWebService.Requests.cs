/*
 * Three immutable records hold the fields for saving a course enrollment, a single session and a
 * payment, with dates and times as strings and money as decimal.
 */
namespace TeldaLio.Web.Services.School;

public sealed record SaveEnrollRequest(
    int EnrollID,
    int StudentID,
    int CourseID,
    int? AcademicYearID,
    int? TeacherID,
    string EnrollDate,
    string? StartDate,
    string? EndDate,
    string PricingType,
    int? TotalSessions,
    decimal AgreedPrice,
    string? Notes);

/// <summary>
/// A session names both its enrollment and its course by ID.
/// </summary>
public sealed record SaveSessionRequest(
    int SessionID,
    int EnrollID,
    int CourseID,
    int SessionNo,
    string SessionDate,
    string? StartTime,
    string? EndTime,
    string? TopicCovered,
    string Attendance,
    decimal SessionFee,
    string? PerformanceNote);

/// <summary>
/// A payment names both its enrollment and its student by ID.
/// </summary>
public sealed record SavePaymentRequest(
    int EnrollID,
    int StudentID,
    string PaymentDate,
    decimal Amount,
    string PaymentType,
    string? Reference,
    string? Notes);
