/*
 * Input pairing a student and fee plan, with optional enrollment and start date.
 */
namespace TeldaLio.Web.Services;

public sealed record AssignFeePlanRequest(
    int StudentId,
    int FeePlanId,
    int? EnrollmentId,
    DateTime StartDate);
