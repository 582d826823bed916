namespace TeldaLio.Web.Services.Licensing;

/// <summary>Snapshot of seat usage.</summary>
/// <param name="SeatLimit">Maximum number of seats.</param>
/// <param name="ApprovedCount">Approved users.</param>
/// <param name="PendingCount">Users awaiting approval.</param>
/// <param name="BlockedCount">Blocked users.</param>
/// <param name="SeatsLeft">Seats still available.</param>
/// <param name="IsUnlimited">True when there is no seat limit.</param>
public sealed record SeatStatus(
    int SeatLimit,
    int ApprovedCount,
    int PendingCount,
    int BlockedCount,
    int SeatsLeft,
    bool IsUnlimited);
