/*
 * Defines immutable records that carry attendance report data: a monthly report pairing the
 * month's day numbers with one row per student, and a per-session summary with class, section and
 * subject left nullable plus counts for each status and in total.
 */
using System.Security.Claims;
using TeldaLio.Web.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace TeldaLio.Web.Services;

/// <summary>گزارش ماهانهٔ حضور: روزهای ماه و ردیف هر دانش‌آموز.</summary>
public sealed record MonthlyAttendanceReport(int Year, int Month, IReadOnlyList<int> Days, IReadOnlyList<MonthlyStudentRow> Students);

/// <summary>
/// DayStatus maps a day number to a status string, and Present, Absent, Late and Excused hold that
/// student's per-status counts.
/// </summary>
public sealed record MonthlyStudentRow(
    int StudentID, string StudentName, string GradeName, string SectionName,
    Dictionary<int, string> DayStatus,
    int Present, int Absent, int Late, int Excused);

/// <summary>یک جلسه حضور برای گزارش‌های مرکزی.</summary>
public sealed record AttendanceSessionItem(
    int AttendanceSessionID, int AcademicYearID, string YearName,
    int? ClassID, string? ClassName, int? SectionID, string? SectionName,
    int? SubjectID, string? SubjectName, DateTime AttendanceDate,
    string CreatedByName,
    int PresentCount, int AbsentCount, int LateCount, int ExcusedCount, int TotalCount);
