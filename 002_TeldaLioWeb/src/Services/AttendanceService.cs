/*
 * Positional records carrying attendance data: per-student tallies of present, absent, late and
 * excused marks, stored attendance lines, and a save request whose lines each pair a student with
 * a status and an optional note.
 */
using MySqlConnector;
using System.Data.Common;

namespace TeldaLio.Web.Services;

public sealed record StudentAbsenceSummary(int StudentID, string StudentCode, string StudentName, string ClassName, string SectionName, int PresentCount, int AbsentCount, int LateCount, int ExcusedCount, int TotalSessions);

public sealed record AttendanceLineItem(int AttendanceLineID, int StudentID, string StudentCode, string StudentName, string AttendanceStatus, string Notes);

/// <summary>
/// ClassID, SectionID and SubjectID are nullable, so a request can leave any of them unset, while
/// AcademicYearID and AttendanceDate are always given.
/// </summary>
public sealed record SaveAttendanceRequest(
    int AcademicYearID,
    int? ClassID,
    int? SectionID,
    int? SubjectID,
    DateTime AttendanceDate,
    IReadOnlyList<AttendanceLineInput> Lines);

public sealed record AttendanceLineInput(
    int StudentID,
    string AttendanceStatus,
    string? Notes);
