using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaLio.Web.Services.Devices;

/// <summary>تأخیر/تعجیل کسرشده از شیفت در یک روز.</summary>
public sealed record LateResult(int LateMinutes, int EarlyLeaveMinutes, int ExcusedMinutes);

public static class LateCalculator
{
    /// <summary>تأخیر ورود و تعجیل خروج نسبت به شیفت؛ شیفت شناور هیچ کسری ندارد و
    /// مرخصی‌های ساعتیِ مابین از هر بازه کم می‌شوند.</summary>
    public static LateResult Compute(ShiftInfo shift, DateTime date, DateTime checkIn, DateTime? checkOut,
        AttendanceSettings cfg, IReadOnlyList<(TimeSpan Start, TimeSpan End)> permissions)
    {
        var shiftStart = date.Date + shift.Start;
        var shiftEnd = date.Date + shift.End;
        int late = 0, early = 0, excused = 0;

        // Flexible shifts report no late, early or excused minutes whatever the times.
        if (shift.IsFlexible)
            return new LateResult(0, 0, 0);

        int grace = shift.GraceMinutes ?? cfg.GraceMinutes;
        int earlyGrace = shift.EarlyGraceMinutes ?? cfg.EarlyGraceMinutes;

        if (checkIn > shiftStart)
        {
            // Lateness is capped at shift end, so arriving after the shift ends counts the whole
            // shift as late.
            var (kas, exc) = Apply(shiftStart, checkIn < shiftEnd ? checkIn : shiftEnd, grace, cfg.LateCountMode, date, permissions);
            late = kas; excused += exc;
        }

        // Early leave counts only when the check-out is after the check-in; leaving before shift
        // start charges the full shift length.
        if (checkOut is { } co && co < shiftEnd && co > checkIn)
        {
            var (kas, exc) = Apply(co > shiftStart ? co : shiftStart, shiftEnd, earlyGrace, cfg.LateCountMode, date, permissions);
            early = kas; excused += exc;
        }

        return new LateResult(late, early, excused);
    }

    /// <summary>بازهٔ صفر یا منفی دست‌نخورده می‌ماند؛ سپس همپوشانی مرخصی‌ها با بازه
    /// از آن کم می‌شود و بعد سماحت اعمال می‌شود.</summary>
    private static (int Late, int ExcusedUsed) Apply(DateTime from, DateTime to, int grace, string mode,
        DateTime date, IReadOnlyList<(TimeSpan Start, TimeSpan End)> permissions)
    {
        int raw = (int)Math.Floor((to - from).TotalMinutes);
        if (raw <= 0) return (0, 0);

        int covered = 0; var cursor = from;
        // Sorting plus the cursor keeps overlapping permissions from being counted twice; e.g.
        // 09:00–10:00 and 09:30–10:30 against 08:00–11:00 cover 90 minutes.
        foreach (var (ws, we) in permissions.OrderBy(p => p.Start))
        {
            var s = Max(cursor, date.Date + ws); var e = Min(to, date.Date + we);
            if (e <= s) continue;
            covered += (int)Math.Floor((e - s).TotalMinutes);
            cursor = e;
        }
        // Coverage never exceeds the interval, so effective is never negative.
        covered = Math.Min(covered, raw);
        int effective = raw - covered;

        // A grace of 0 charges any minute; with 15 grace, 20 effective minutes charge 20, or 5 in
        // Subtract mode.
        if (effective <= grace) return (0, covered);           // مدت واقعی در سماحت
        int kas = mode == "Subtract" ? effective - grace : effective;
        return (kas, covered);
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
