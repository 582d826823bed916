/*
 * Immutable records for device views: one pairs a staff profile with sync state and credential
 * counts, the other describes a user on the device.
 */
using System;

namespace TeldaLio.Web.Services.Devices;

public sealed record StaffDeviceStatus(
    int StaffID,
    string StaffCode,
    string FullName,
    string StaffType,
    string Status,
    string? JobTitle,
    string? PhotoPath,
    string? EmployeeNo,
    string? SyncStatus,
    string? SyncError,
    DateTime? SyncedAt,
    bool HasFace,
    int FingerCount,
    int CardCount,
    string? CardNo,
    bool IsEnabledOnDevice);

public sealed record DeviceOnlyUser(string EmployeeNo, string? NameOnDevice, bool HasFace, int FingerCount, int CardCount);
