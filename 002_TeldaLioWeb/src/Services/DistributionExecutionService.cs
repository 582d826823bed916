/*
 * Immutable records for a distribution run: per-student, per-plan-item delivered quantity
 * overrides as input, and per-student alerts, successes and failures as output.
 */
namespace TeldaLio.Web.Services;

public sealed record StudentItemOverride(int StudentID, int PlanItemID, decimal DeliveredQty);

/// <summary>
/// The counts are separate fields, so nothing here keeps them equal to the lengths of the lists.
/// </summary>
public sealed record ExecuteDistributionResult(
    int SuccessCount,
    int FailedCount,
    int AlertCount,
    IReadOnlyList<DistributionAlert> Alerts,
    IReadOnlyList<DistributionSuccess> Successes,
    IReadOnlyList<DistributionFailure> Failures
);

public sealed record DistributionAlert(int StudentID, string StudentName, string Message);
public sealed record DistributionSuccess(int StudentID, string StudentName, int DistributionID, int? InvoiceID, string InvoiceCode, decimal Amount);
public sealed record DistributionFailure(int StudentID, string StudentName, string Error);
