namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Shift SQL of <see cref="AttendancePolicyService"/> over `Shifts` (the table that
/// <see cref="AttendanceCalendar"/> reads), with its column and parameter names.
/// </summary>
internal static class Q
{
    public const string Id = "ShiftID";
    public const string Name = "ShiftName";
    public const string Start = "StartTime";
    public const string End = "EndTime";
    public const string Days = "WorkDays";
    public const string Fx = "IsFlexible";
    public const string Def = "IsDefault";
    public const string Act = "IsActive";
    public const string Notes = "Notes";
    public const string Rep = "Recurring";

    public static class P
    {
        public const string Id = "@id";
        public const string Name = "@name";
        public const string Start = "@start";
        public const string End = "@end";
        public const string Days = "@days";
        public const string Fx = "@fx";
        public const string Def = "@def";
        public const string Act = "@act";
        public const string Notes = "@notes";
        public const string UBy = "@uby";
        public const string Who = "@who";
        public const string From = "@from";
        public const string To = "@to";
        public const string Type = "@type";
        public const string Reason = "@reason";
        public const string PYear = "@year";
    }

    public const string ShiftList = """
        SELECT s.ShiftID, s.ShiftName, s.StartTime, s.EndTime, s.WorkDays, s.IsFlexible, s.GraceMinutes,
               s.EarlyGraceMinutes, s.IsDefault, s.IsActive, s.Notes,
               (SELECT COUNT(*) FROM StaffShifts ss WHERE ss.ShiftID = s.ShiftID
                  AND (ss.EndDate IS NULL OR ss.EndDate >= CURDATE())) AS CurrentAssigned
        FROM Shifts s WHERE s.Holiday = 0
        ORDER BY s.IsActive DESC, s.IsDefault DESC, s.ShiftName
        """;

    public const string ShiftClearDefault = "UPDATE Shifts SET IsDefault = 0 WHERE IsDefault = 1";

    public const string ShiftInsert = """
        INSERT INTO Shifts (ShiftName, StartTime, EndTime, WorkDays, IsFlexible, GraceMinutes, EarlyGraceMinutes,
                            IsDefault, IsActive, Notes, UpdatedBy, UpdatedAt)
        VALUES (@name, @start, @end, @days, @fx, @grace, @early, @def, @act, @notes, @uby, NOW());
        SELECT LAST_INSERT_ID();
        """;

    public const string ShiftUpdate = """
        UPDATE Shifts SET ShiftName=@name, StartTime=@start, EndTime=@end, WorkDays=@days, IsFlexible=@fx,
               GraceMinutes=@grace, EarlyGraceMinutes=@early, IsDefault=@def, IsActive=@act, Notes=@notes,
               UpdatedBy=@uby, UpdatedAt=NOW()
        WHERE ShiftID=@id;
        SELECT @id;
        """;

    public const string ShiftHasDefault = "SELECT COUNT(*) FROM Shifts WHERE IsDefault = 1 AND IsActive = 1";

    /// <summary>Makes the lowest-numbered active shift the default.</summary>
    public const string ShiftPromoteDefault =
        "UPDATE Shifts SET IsDefault = 1 WHERE IsActive = 1 AND Holiday = 0 ORDER BY ShiftID LIMIT 1";

    public const string ShiftDelete = "DELETE FROM Shifts WHERE ShiftID=@id";
}

/// <summary>
/// Assignment, holiday, time-permission, absence-review, closure and settings SQL of
/// <see cref="AttendancePolicyService"/>, with the column names, parameter names and texts it uses.
/// </summary>
internal static class GQ
{
    // ── column names ──
    public const string Id = "AssignmentID";
    public const string StaffID = "StaffID";
    /// <summary>The two staff columns of a row, in the order the rows take them (code, then name).</summary>
    public const string StaffCode = "StaffCode";
    public const string FullName = "FullName";
    public const string FromDate = "FromDate";
    public const string ToDate = "ToDate";
    public const string GraceMinutes = "GraceMinutes";
    public const string EarlyGraceMinutes = "EarlyGraceMinutes";
    public const string CurrentAssigned = "CurrentAssigned";
    public const string HolidayID = "HolidayID";
    public const string HolidayName = "HolidayName";
    public const string HolidayType = "HolidayType";
    public const string PermissionID = "PermissionID";
    public const string PermDate = "PermDate";
    public const string FromTime = "FromTime";
    public const string ToTime = "ToTime";
    public const string Reason = "Reason";
    public const string CreatedAt = "CreatedAt";
    public const string UpdatedAt = "UpdatedAt";
    public const string ReviewID = "ReviewID";
    public const string Comment = "Comment";
    public const string AbsenceDate = "AbsenceDate";
    public const string DecisionNote = "DecisionNote";
    public const string ClosureDay = "close_date";
    public const string ClosedOn = "closed_at";
    public const string ClosureMode = "mode";
    public const string ClosureAbsentCount = "absent_count";
    public const string ClosurePendingCount = "pending_count";
    public const string ClosedByName = "ClosedByName";

    // ── parameter names ──
    public const string ShiftGrace = "@grace";
    public const string ShiftEarly = "@early";
    public const string Date = "@date";
    public const string K = "@k";

    // ── shifts ──
    /// <summary>Null when the shift does not exist, 0 when it is inactive.</summary>
    public const string ShiftProbe = "SELECT IsActive FROM Shifts WHERE ShiftID=@id";
    public const string ShiftNotFoundError = "Shift not found.";
    /// <summary>Null when the shift does not exist, else its number of assignments.</summary>
    public const string ShiftAssignmentCount =
        "SELECT (SELECT COUNT(*) FROM StaffShifts ss WHERE ss.ShiftID = s.ShiftID) FROM Shifts s WHERE s.ShiftID=@id";
    /// <summary>Derived days that still name the shift.</summary>
    public const string SharedShiftAssignmentCount = "SELECT COUNT(*) FROM staff_attendance_day WHERE shift_id=@id";
    public const string ShiftDeactivate = "UPDATE Shifts SET IsActive = 0, IsDefault = 0 WHERE ShiftID=@id";
    public const string ShiftDeactivated = "The shift is referenced by recorded days, so it was deactivated instead of deleted.";
    public const string ShiftDeleted = "Shift deleted.";

    // ── assignments ──
    public const string AssignStaffValidSelect = "SELECT COUNT(*) FROM staff WHERE StaffID IN (";
    public const string AssignInsert = """
        INSERT INTO StaffShifts (StaffID, ShiftID, EffectiveDateTimeStamp, EndDate, Notes, CreatedBy, CreatedAt)
        VALUES (@who, @shift, @from, @to, @name, @uby, NOW())
        """;
    public const string AssignmentListSelect = """
        SELECT ss.AssignmentID, ss.StaffID, st.StaffCode, st.FullName, ss.ShiftID, s.ShiftName,
               ss.EffectiveDateTimeStamp AS FromDate, ss.EndDate AS ToDate, ss.Notes
        FROM StaffShifts ss
        JOIN staff st ON st.StaffID = ss.StaffID
        JOIN Shifts s ON s.ShiftID = ss.ShiftID
        """;
    public const string AssignmentCurrentWhere = " WHERE (ss.EndDate IS NULL OR ss.EndDate >= CURDATE())";
    public const string AssignmentListOrder = " ORDER BY st.FullName, ss.EffectiveDateTimeStamp DESC";
    public const string AssignmentRangeSelect =
        "SELECT StaffID, EffectiveDateTimeStamp, EndDate FROM StaffShifts WHERE AssignmentID=@id";
    public const string AssignmentDelete = "DELETE FROM StaffShifts WHERE AssignmentID=@id";

    // ── holidays ──
    public static class HolidayTypes
    {
        public const string Official = "Official";
        public const string Company = "Company";
    }
    public const string HolidayListSelect = """
        SELECT HolidayID, Title AS HolidayName, FromDate, ToDate, HolidayType, Recurring, Notes
        FROM Holidays
        WHERE @year IS NULL OR YEAR(FromDate) = @year OR YEAR(ToDate) = @year OR Recurring = 1
        ORDER BY FromDate
        """;
    public const string HolidayInsert = """
        INSERT INTO Holidays (Title, FromDate, ToDate, HolidayType, Recurring, Notes, UpdatedBy)
        VALUES (@name, @from, @to, @type, @reason, @notes, @uby);
        SELECT LAST_INSERT_ID();
        """;
    public const string HolidayUpdate = """
        UPDATE Holidays SET Title=@name, FromDate=@from, ToDate=@to, HolidayType=@type, Recurring=@reason,
               Notes=@notes, UpdatedBy=@uby
        WHERE HolidayID=@id;
        SELECT @id;
        """;
    public const string HolidayDelete = "DELETE FROM Holidays WHERE HolidayID=@id";

    /// <summary>Absences the day close wrote on @date.</summary>
    public const string AbsenceLogClearDay =
        "DELETE FROM staff_attendance WHERE att_date=@date AND att_status='absent' AND close_source='day-close'";
    public const string AbsenceReviewClearDay = "DELETE FROM attendance_absence_review WHERE AbsenceDate=@date AND Status='pending'";

    // ── closures ──
    public const string ClosureRangeSelect =
        "SELECT close_date FROM attendance_day_close WHERE close_date BETWEEN @from AND @to ORDER BY close_date";
    public const string ClosureListSelect = """
        SELECT c.close_date, c.closed_at, c.mode, c.absent_count, c.pending_count, u.UserName AS ClosedByName, c.notes AS Notes
        FROM attendance_day_close c LEFT JOIN Users u ON u.UserID = c.closed_by
        WHERE c.close_date >= @from
        ORDER BY c.close_date DESC
        """;

    // ── time permissions ──
    public const string PermissionRangeSelect = """
        SELECT p.PermissionID, p.StaffID, st.StaffCode, st.FullName, p.slip_date AS PermDate,
               p.slip_from AS FromTime, p.slip_to AS ToTime, p.Reason, 'approved' AS CreatedAt,
               p.CreatedAt AS UpdatedAt
        FROM permission_slips p JOIN staff st ON st.StaffID = p.StaffID
        WHERE p.slip_date BETWEEN @from AND @to AND (@who IS NULL OR p.StaffID = @who)
        ORDER BY p.slip_date, p.slip_from
        """;
    /// <summary>Inserts only for an active staff member; the scalar is the number of rows written.</summary>
    public const string PermissionInsert = """
        INSERT INTO permission_slips (StaffID, slip_date, slip_from, slip_to, Reason, CreatedBy, CreatedAt)
        SELECT @who, @date, @from, @to, @reason, @uby, NOW() FROM staff WHERE StaffID=@who AND Status='ACTIVE';
        SELECT ROW_COUNT();
        """;
    public const string PermissionRowSelect = "SELECT StaffID, slip_date FROM permission_slips WHERE PermissionID=@id";
    public const string PermissionDelete = "DELETE FROM permission_slips WHERE PermissionID=@id";

    // ── absence review ──
    public const string StatusApproved = "approved";
    public const string StatusRejected = "rejected";
    public const string ReviewListSelect = """
        SELECT r.ReviewID, r.StaffID, st.StaffCode, st.FullName, st.JobTitle AS Comment, r.AbsenceDate,
               r.Status AS CreatedAt, r.DecisionNote
        FROM attendance_absence_review r JOIN staff st ON st.StaffID = r.StaffID
        WHERE r.Status IN ('pending', 'conflict')
        ORDER BY r.AbsenceDate, st.FullName
        """;
    public const string ReviewRowSelect = """
        SELECT r.StaffID, r.AbsenceDate, st.FullName
        FROM attendance_absence_review r JOIN staff st ON st.StaffID = r.StaffID
        WHERE r.ReviewID=@id AND r.Status IN ('pending', 'conflict')
        """;
    /// <summary>Records the approved absence unless the day already holds an entry (then no row is written).</summary>
    public const string RecordUpsert = """
        INSERT INTO staff_attendance (StaffID, AcademicYearID, att_date, att_status, notes, close_source, updated_by)
        SELECT @who, @year, @date, 'absent', @name, 'review', @uby FROM DUAL
        WHERE NOT EXISTS (SELECT 1 FROM staff_attendance WHERE StaffID=@who AND att_date=@date AND att_status IS NOT NULL)
          AND NOT EXISTS (SELECT 1 FROM staff_attendance_day WHERE staff_id=@who AND att_date=@date)
        ON DUPLICATE KEY UPDATE att_status='absent', notes=@name, close_source='review', updated_by=@uby
        """;
    public const string ReviewConflictUpdate =
        "UPDATE attendance_absence_review SET Status='conflict', DecidedBy=@uby, DecidedAt=NOW() WHERE ReviewID=@id";
    public const string ResolveReview =
        "UPDATE attendance_absence_review SET Status=@start, DecidedBy=@uby, DecidedAt=NOW(), DecisionNote=@name WHERE ReviewID=@id";
    public const string AbsenceProposalMark = "absence (day close)";
    public const string ReviewSep = " — ";
    public const string ReviewAbsLocked = ": year closed or payroll posted";
    public const string ReviewAbsConflict = ": the day already has an entry";
    public const string IsoDate = "yyyy-MM-dd";

    // ── settings (tblSetting) ──
    public const string AttSettingPrefix = "Attendance.";
    public const string TimeKey = "DayCloseTime";
    public const string AutoCloseStartDateKey = "AutoCloseStartDate";
    public const string PerMinuteAmountKey = "PerMinuteAmount";
    public const string PercentKey = "HalfDayBelowPercent";
    public const string SettingUpsert = """
        INSERT INTO tblSetting (SettingKey, SettingValue, ValueType, CreatedBy, ModifiedBy)
        VALUES (@k, @v, 'String', @uby, @uby)
        ON DUPLICATE KEY UPDATE SettingValue=@v, ModifiedBy=@uby
        """;
    public const string UnknownSetting = "Unknown attendance setting: ";
    public const string InvalidAll = "Invalid value for ";
    public const string FromFieldSep = ": ";
    public const string InvalidClock = "The day-close time must be a time of day (HH:mm).";
    public const string InvalidBoundary = "The auto-close start must be a date.";
    public const string InvalidMoney = "The per-minute amount must be between 0 and 1,000,000.";
    public const string InvalidNumber = "Invalid number for ";
    public const string ValueBetween = ": must be between ";
    public const string AndSmall = " and ";
    public const string FromClose = ".";
    public const string NoPermissionSettingsErr = "Changing the money settings of attendance needs edit rights on the accounts form.";
}
