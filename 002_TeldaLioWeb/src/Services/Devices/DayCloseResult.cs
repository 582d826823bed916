using System;
using System.Text.Json;

namespace TeldaLio.Web.Services.Devices;

// ── پیگیری: بستن خودکار هر روز → «غایب» ─────────────────────────
/// <summary>نتیجه بستن یک روز.</summary>
public sealed record DayCloseResult(
    DateTime Date, bool Closed, string Note,
    int Derived, int Absent, int Pending, string Mode)
{
    public const string ModeAbsent = AttendanceSettings.AbsenceModeAbsent;
    public const string ModePending = AttendanceSettings.AbsenceModePending;
}
