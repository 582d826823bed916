namespace TeldaLio.Web.Services.Devices;

/// <summary>SQL of the attendance day close (attendance_day_close, staff_attendance, attendance_absence_review).</summary>
public static class SchemaVersion
{
    /// <summary>The newest closed day.</summary>
    public const string SqlAttendanceLastClosedDay = "SELECT MAX(close_date) FROM attendance_day_close";

    /// <summary>Closed days in [@d1, @d2] that were closed before their own close time (@DayCloseTime).</summary>
    public const string SqlAttendanceProvisionalDays = """
        SELECT close_date FROM attendance_day_close
        WHERE close_date BETWEEN @d1 AND @d2 AND closed_at < TIMESTAMP(close_date, @DayCloseTime)
        ORDER BY close_date
        """;

    /// <summary>Non-null when @d is closed.</summary>
    public const string SqlAttendanceCloseGuard = "SELECT close_date FROM attendance_day_close WHERE close_date=@d";

    /// <summary>Absences the earlier close of @d wrote (with the shift it saw).</summary>
    public const string SqlAttendanceClearShiftSnapshots =
        "DELETE FROM staff_attendance WHERE att_date=@d AND close_source='day-close'";

    /// <summary>Review proposals the earlier close of @d queued and nobody decided yet.</summary>
    public const string SqlAttendanceClearDerived =
        "DELETE FROM attendance_absence_review WHERE AbsenceDate=@d AND Status='pending'";

    /// <summary>Staff with punches on [@d, @n) or a derived day on @d.</summary>
    public const string SqlAttendanceCloseStaff = """
        SELECT StaffID FROM attendance
        WHERE manufacturer_id=55 AND MessageType IN(0,1) AND StaffID IS NOT NULL AND punch_at >= @d AND punch_at < @n
        UNION
        SELECT staff_id FROM staff_attendance_day WHERE att_date=@d
        """;

    /// <summary>
    /// Active staff with nothing for @d: no derived day, no entered status, no leave. With scope
    /// 'device' only staff enrolled on a device count.
    /// </summary>
    public const string SqlAttendancePendingOperations = """
        SELECT s.StaffID FROM staff s
        WHERE s.Status='ACTIVE' AND (s.HireDate IS NULL OR s.HireDate <= @d)
          AND NOT EXISTS (SELECT 1 FROM staff_attendance_day d WHERE d.staff_id=s.StaffID AND d.att_date=@d)
          AND NOT EXISTS (SELECT 1 FROM staff_attendance a WHERE a.StaffID=s.StaffID AND a.att_date=@d AND a.att_status IS NOT NULL)
          AND NOT EXISTS (SELECT 1 FROM staff_leaves l WHERE l.StaffID=s.StaffID AND @d BETWEEN l.DateFrom AND l.DateTo)
          AND (@scope <> 'device' OR EXISTS (SELECT 1 FROM device_staff ds WHERE ds.SD_Staff=s.StaffID))
        ORDER BY s.StaffID
        """;

    /// <summary>Marks @op absent on @d unless the day already has an entry.</summary>
    public const string SqlAttendanceAutoAbsent = """
        INSERT INTO staff_attendance (StaffID, AcademicYearID, att_date, att_status, shift_id, close_source, updated_by)
        SELECT @op, @year, @d, 'absent', @shift, 'day-close', @u FROM DUAL
        WHERE NOT EXISTS (SELECT 1 FROM staff_attendance WHERE StaffID=@op AND att_date=@d)
        """;

    /// <summary>Queues @op's missing day @d for an absence decision.</summary>
    public const string SqlAttendancePendingFlag = """
        INSERT INTO attendance_absence_review (StaffID, AbsenceDate, Status, CreatedAt)
        SELECT @op, @d, 'pending', NOW() FROM DUAL
        WHERE NOT EXISTS (SELECT 1 FROM attendance_absence_review WHERE StaffID=@op AND AbsenceDate=@d)
        """;

    /// <summary>Records (or re-records) the close of @d.</summary>
    public const string SqlAttendanceCloseUpsert = """
        INSERT INTO attendance_day_close (close_date, closed_at, mode, absent_count, pending_count, closed_by, notes)
        VALUES (@d, NOW(), @mode, @absent, @pending, @u, @n)
        ON DUPLICATE KEY UPDATE closed_at=NOW(), mode=@mode, absent_count=@absent, pending_count=@pending,
            closed_by=@u, notes=@n
        """;
}
