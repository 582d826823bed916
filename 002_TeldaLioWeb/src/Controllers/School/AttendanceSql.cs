using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Controllers.School;

/// <summary>SQL of the student QR attendance scan, over the sessions and lines attendance management keeps.</summary>
internal static class AttendanceSql
{
    public const string QrLookupStudent = """
        SELECT st.full_name AS name, COALESCE(c.class_name, '') AS class_name
        FROM students st LEFT JOIN classes c ON c.class_id = st.class_id
        WHERE st.student_id = @student_id
        """;

    public const string QrActiveEnrollmentForAttendance = """
        SELECT e.academic_year_id, e.class_id, e.section_id
        FROM enrollments e
        WHERE e.student_id = @student_id AND e.status = 'Active'
        ORDER BY e.academic_year_id DESC LIMIT 1
        """;

    /// <summary>The whole-day session (no subject) of the class or section.</summary>
    public const string FindSession = """
        SELECT attendance_session_id FROM attendance_sessions
        WHERE academic_year_id = @academic_year_id AND attendance_date = @session_date
          AND section_id <=> @section_id AND class_id <=> @school_class_id AND subject_id IS NULL
        LIMIT 1
        """;

    public const string InsertSession = """
        INSERT INTO attendance_sessions (academic_year_id, class_id, section_id, subject_id, attendance_date, class_teacher_id)
        VALUES (@academic_year_id, @school_class_id, @section_id, NULL, @session_date, @marked_by);
        SELECT LAST_INSERT_ID();
        """;

    public const string GetRecordIdForScan =
        "SELECT attendance_line_id FROM attendance_lines WHERE attendance_session_id = @session_id AND student_id = @student_id LIMIT 1";

    public const string InsertScanRecord = """
        INSERT INTO attendance_lines (attendance_session_id, student_id, attendance_status, notes)
        VALUES (@session_id, @student_id, @status, 'QR')
        """;

    public const string GetQrData = """
        SELECT st.student_id, st.full_name AS name, COALESCE(c.class_name, '') AS class_name
        FROM students st LEFT JOIN classes c ON c.class_id = st.class_id
        WHERE st.student_id = @student_id
        """;
}

/// <summary>Errors the QR scan answers with.</summary>
internal static class AttendanceErrors
{
    public const string InvalidStudentQr = "The QR code names no known student.";
    public const string InvalidStatus = "Unknown attendance status.";
    public const string StudentNotEnrolledActive = "The student has no active enrollment.";
    public const string SectionForbidden = "You may not take attendance for this student's section.";
    public const string StudentNotInSection = "The student is not in the selected section.";
    public const string NoFutureDate = "Attendance cannot be taken for a future date.";
}

/// <summary>Student attendance statuses as attendance_lines stores them.</summary>
internal static class AttendanceStatus
{
    public const string Present = "Present";
    public const string Absent = "Absent";
    public const string Late = "Late";
    public const string Excused = "Excused";
}

/// <summary>Form and permission names of the student attendance endpoints.</summary>
internal static class P
{
    public const string Attendance = "School.Attendance";
    public const string View = AppPermissions.View;
    public const string Create = AppPermissions.Create;
}
