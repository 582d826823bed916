/*
 * Declares two immutable positional records: one row per punch event, and one row holding a
 * device, an employee number, a count and first and last times.
 */
namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Only the event ID, both timestamps and the attendance flag are non-nullable, so readers must
/// allow null in every other field.
/// </summary>
public sealed record PunchRow(
    long EventID,
    string? Source,
    int? DeviceID,
    string? DeviceName,
    string? EmployeeNo,
    int? StaffID,
    string? StaffName,
    string? StaffCode,
    string? PhotoPath,
    string? NameOnDevice,
    DateTime EventTime,
    string? VerifyMethod,
    string? MatchStatus,
    bool IsAttendance,
    int? Major,
    int? Minor,
    string? Description,
    string? DeviceAttendanceStatus,
    string? ApplyNote,
    DateTime ReceivedAt);

public sealed record UnmatchedGroup(
    int? DeviceID,
    string? DeviceName,
    string? EmployeeNo,
    string? NameOnDevice,
    int Count,
    DateTime FirstAt,
    DateTime LastAt);
