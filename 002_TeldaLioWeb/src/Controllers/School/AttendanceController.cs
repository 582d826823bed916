/*
 * Serves attendance endpoints under api/Attendance, and only when the Attendance feature is
 * enabled; each action checks the caller's permission before touching data. The today endpoint
 * hands off to AttendanceService. A QR scan looks up the student and their active enrollment, then
 * applies section-scope and date rules. Under a named session lock and a transaction, it finds or
 * creates the day's attendance session and inserts a record unless one already exists. The QR-data
 * endpoint returns the text a student's QR code carries. Each request opens its own connection
 * from the factory.
 */
using System.Data.Common;
using Microsoft.AspNetCore.Mvc;
using TeldaLio.Web.Data;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Institutions;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/[controller]")]
[RequireFeature("Attendance")]
public sealed class AttendanceController : ControllerBase
{
    private readonly AttendanceService _attendanceService;
    private readonly MelroliaConnectionFactory _db;
    private readonly PermissionService _permissions;
    private readonly UserScopeService _userScope;

    public AttendanceController(AttendanceService attendanceService, MelroliaConnectionFactory db,
        PermissionService permissions, UserScopeService userScope)
    {
        _attendanceService = attendanceService;
        _db = db;
        _permissions = permissions;
        _userScope = userScope;
    }

    /// <summary>
    /// Reads the caller's id from the current HttpContext on every call; QrScan calls it several
    /// times per request rather than caching it.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);

    [HttpGet("today")]
    public async Task<IActionResult> GetTodayAttendance()
    {
        await _permissions.EnsureAsync(Uid(), P.Attendance, P.View);
        return Ok(await _attendanceService.GetTodayAttendanceAsync());
    }

    [HttpPost("qr-scan")]
    public async Task<IActionResult> QrScan([FromBody] QrScanRequest req)
    {
        // Scanning needs Create on attendance, checked before a connection is opened.
        await _permissions.EnsureAsync(Uid(), P.Attendance, P.Create);

        // One connection serves the lookups, the lock and the transaction, so the lock taken on it
        // is released on the same connection.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        string name;
        string className;
        await using (var findCmd = conn.CreateCommand(AttendanceSql.QrLookupStudent))
        {
            findCmd.Parameters.AddWithValue("@student_id", req.StudentID);
            await using var r = await findCmd.ExecuteReaderAsync();
            // An unknown student id yields 400 before anything is written.
            if (!await r.ReadAsync()) return BadRequest(new { error = AttendanceErrors.InvalidStudentQr });
            name = DbRows.Text(r, "name");
            className = DbRows.Text(r, "class_name");
            // The reader is closed before the next command runs on the same connection.
            await r.CloseAsync();
        }

        // A missing date means today, and .Date drops any time part, so every scan on one day uses
        // the same session date.
        var date = (req.Date ?? DateTime.Today).Date;
        // A missing status means present; any value outside the four accepted statuses is rejected
        // just below.
        var status = req.Status ?? AttendanceStatus.Present;

        if (status is not (AttendanceStatus.Present or AttendanceStatus.Absent or AttendanceStatus.Late or AttendanceStatus.Excused))
            return BadRequest(new { error = AttendanceErrors.InvalidStatus });

        int? academicYearId = null;
        int? schoolClassId = null;
        int? sectionId = null;

        // Only the first row is read; with no row, all three ids stay null.
        await using (var enrollCmd = conn.CreateCommand(AttendanceSql.QrActiveEnrollmentForAttendance))
        {
            enrollCmd.Parameters.AddWithValue("@student_id", req.StudentID);
            await using var r = await enrollCmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                academicYearId = r.IsDBNull(0) ? null : r.GetInt32(0);
                schoolClassId = r.IsDBNull(1) ? null : r.GetInt32(1);
                sectionId = r.IsDBNull(2) ? null : r.GetInt32(2);
            }
        }

        // A null academic year, whether from no row or a NULL column, counts as not actively
        // enrolled.
        if (academicYearId is null)
            return BadRequest(new { error = AttendanceErrors.StudentNotEnrolledActive });

        // A null scope leaves the caller unrestricted. Otherwise the student must have a section
        // the caller can access, so a student with no section is forbidden to a scoped caller.
        var scope = await _userScope.GetAllowedSectionsOrNullAsync(Uid());
        if (scope is not null && (!sectionId.HasValue || !await _userScope.CanAccessSectionAsync(Uid(), sectionId.Value)))
            return StatusCode(403, new { error = AttendanceErrors.SectionForbidden });

        // An optional section sent by the client must match the enrolled one; for example,
        // requesting 5 while enrolled in 7, or in no section, returns 400.
        if (req.SectionID.HasValue && req.SectionID.Value != sectionId)
            return BadRequest(new { error = AttendanceErrors.StudentNotInSection });

        if (date > DateTime.Today)
            return BadRequest(new { error = AttendanceErrors.NoFutureDate });

        // The lock name combines year, section, class, a null argument and date, so scans that
        // build the same name contend for one lock.
        var sessionLockName = AttendanceManagementService.SessionLockName(academicYearId.Value, sectionId, schoolClassId, null, date);
        await AttendanceManagementService.AcquireSessionLockAsync(conn, sessionLockName);

        // The finally releases the lock whether the transaction commits, returns early or throws.
        try
        {
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Both the year-open check and the date-in-year check run inside the transaction,
                // before any session or record is written.
                await AcademicYearGuard.EnsureOpenAsync(conn, tx, academicYearId.Value, FeatureKeys.Attendance);
                await AttendanceManagementService.EnsureDateInYearAsync(conn, tx, academicYearId.Value, date);

                int sessionId;
                await using (var sessionCmd = conn.CreateCommand(AttendanceSql.FindSession, tx))
                {
                    sessionCmd.Parameters.AddWithValue("@academic_year_id", academicYearId.Value);
                    sessionCmd.Parameters.AddWithValue("@session_date", date);
                    // Null ids are sent as DBNull so the parameter carries SQL NULL.
                    sessionCmd.Parameters.AddWithValue("@section_id", (object?)sectionId ?? DBNull.Value);
                    sessionCmd.Parameters.AddWithValue("@school_class_id", (object?)schoolClassId ?? DBNull.Value);
                    var idObj = await sessionCmd.ExecuteScalarAsync();
                    // When no session is found, one is inserted with the caller as marked_by, and
                    // its new id comes back as the scalar result.
                    if (idObj is not null && idObj != DBNull.Value)
                    {
                        sessionId = Convert.ToInt32(idObj);
                    }
                    else
                    {
                        await using var createCmd = conn.CreateCommand(AttendanceSql.InsertSession, tx);
                        createCmd.Parameters.AddWithValue("@academic_year_id", academicYearId.Value);
                        createCmd.Parameters.AddWithValue("@school_class_id", (object?)schoolClassId ?? DBNull.Value);
                        createCmd.Parameters.AddWithValue("@section_id", (object?)sectionId ?? DBNull.Value);
                        createCmd.Parameters.AddWithValue("@session_date", date);
                        createCmd.Parameters.AddWithValue("@marked_by", Uid());
                        sessionId = Convert.ToInt32(await createCmd.ExecuteScalarAsync());
                    }
                }

                object? existing;
                await using (var lookupCmd = conn.CreateCommand(AttendanceSql.GetRecordIdForScan, tx))
                {
                    lookupCmd.Parameters.AddWithValue("@session_id", sessionId);
                    lookupCmd.Parameters.AddWithValue("@student_id", req.StudentID);
                    existing = await lookupCmd.ExecuteScalarAsync();
                }

                // For an existing record, the transaction still commits, because the session may
                // have just been created. The stored status is left unchanged even if this request
                // carries a different one.
                if (existing is not null && existing != DBNull.Value)
                {
                    await tx.CommitAsync();
                    return Ok(new { success = true, name, class_name = className, message = $"\u2713 \u062d\u0636\u0648\u0631 \u062b\u0628\u062a \u0634\u062f: {name} (\u0642\u0628\u0644\u0627\u064b \u062b\u0628\u062a \u0634\u062f\u0647)" });
                }

                await using var ins = conn.CreateCommand(AttendanceSql.InsertScanRecord, tx);
                ins.Parameters.AddWithValue("@session_id", sessionId);
                ins.Parameters.AddWithValue("@student_id", req.StudentID);
                ins.Parameters.AddWithValue("@status", status);
                ins.Parameters.AddWithValue("@marked_by", Uid());

                await ins.ExecuteNonQueryAsync();
                await tx.CommitAsync();
            }
            catch
            {
                // Rollback, then rethrow; the outer finally still releases the lock.
                await tx.RollbackAsync();
                throw;
            }
        }
        finally
        {
            await AttendanceManagementService.ReleaseSessionLockAsync(conn, sessionLockName);
        }

        // Only the default arm can be reached by Absent, since the status check above allows only
        // the four values.
        var statusLabel = status switch
        {
            AttendanceStatus.Present => "\u062d\u0627\u0636\u0631",
            AttendanceStatus.Late => "\u062a\u0623\u062e\u06cc\u0631",
            AttendanceStatus.Excused => "\u063a\u06cc\u0628\u062a \u0645\u0648\u062c\u0647",
            _ => "\u063a\u0627\u06cc\u0628",
        };

        // Unlike the repeat-scan response, this one includes the status value.
        return Ok(new
        {
            success = true,
            name,
            class_name = className,
            status = status,
            message = $"\u2713 \u062d\u0636\u0648\u0631 \u062b\u0628\u062a \u0634\u062f: {name} ({statusLabel})",
        });
    }

    [HttpGet("qr-data/{studentId:int}")]
    public async Task<IActionResult> GetQrData(int studentId)
    {
        // Reading QR data needs View permission on attendance.
        await _permissions.EnsureAsync(Uid(), P.Attendance, P.View);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand(AttendanceSql.GetQrData);
        cmd.Parameters.AddWithValue("@student_id", studentId);
        await using var r = await cmd.ExecuteReaderAsync();
        // No matching student gives 404.
        if (!await r.ReadAsync()) return NotFound();

        var id = DbRows.Int(r, "student_id");
        // qr_content embeds the id read back from the row after a fixed prefix, alongside the
        // class name and name.
        return Ok(new
        {
            qr_content = $"MELROLIA-STUDENT-{id}",
            student_id = id,
            class_name = DbRows.Text(r, "class_name"),
            name = DbRows.Text(r, "name"),
        });
    }
}
