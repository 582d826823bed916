namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// A single, fully-derived attendance row.
/// <see cref="Applied"/> is false when the day was skipped; <see cref="SkipReason"/> then says why.
/// </summary>
public sealed record DerivedDay(
    int StaffID,
    DateTime Date,
    bool Applied,
    string? SkipReason,
    DateTime? CheckInAt,
    DateTime? CheckOutAt,
    int PunchCount,
    string Status,
    int LateMinutes = 0,
    int EarlyLeaveMinutes = 0,
    bool MissingCheckout = false);
