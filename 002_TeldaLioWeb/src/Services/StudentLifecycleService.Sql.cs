namespace TeldaLio.Web.Services;

/// <summary>Lifecycle action names that ApplyLifecycleActionAsync accepts; each value is its own name.</summary>
public static class LifecycleAction
{
    public const string Reinstate = "Reinstate";
    public const string Withdraw = "Withdraw";
    public const string Alumni = "Alumni";
}

/// <summary>An expulsion is applied as a withdrawal, with the remaining fees optionally waived.</summary>
public static class StudentLifecycleActionTypes
{
    public const string Expelled = LifecycleAction.Withdraw;
}

public sealed partial class StudentLifecycleService
{
    /// <summary>Parameter names of the lifecycle SQL.</summary>
    private static class DbParamNames
    {
        public const string StudentID = "@StudentID";
        public const string AcademicYearID = "@AcademicYearID";
        public const string NextAcademicYearID = "@NextAcademicYearID";
        public const string ClassID = "@ClassID";
        public const string FromClassID = "@FromClassID";
        public const string PreviousClassID = "@PreviousClassID";
        public const string SectionID = "@SectionID";
        public const string EnrollmentID = "@EnrollmentID";
        public const string UserID = "@UserID";
        public const string NewStatus = "@NewStatus";
        public const string FromStatus = "@FromStatus";
        public const string ToStatus = "@ToStatus";
        public const string ActionType = "@ActionType";
        public const string Remarks = "@Remarks";
        public const string EndReason = "@EndReason";
    }

    /// <summary>
    /// SQL, result columns and messages of the lifecycle changes. Enrolments live in
    /// student_enrollments (one current row per student), the history in student_lifecycle_history.
    /// </summary>
    private static class SQ
    {
        public const string EmptyString = "";

        // Enrolment synchronisation
        public static string ActiveEnrollmentFlag() => "1";
        public static string InactiveEnrollmentFlag() => "0";
        public static string SyncEnrollmentsSqlStart() =>
            "UPDATE student_enrollments SET Status = @NewStatus, UpdatedBy = @UserID, UpdatedAt = NOW(), IsActive = ";
        public static string SyncEnrollmentsSqlEnd() => " WHERE StudentID = @StudentID AND IsCurrent = 1";
        public static string CurrentEnrollmentSql() =>
            "SELECT ID FROM student_enrollments WHERE StudentID = @StudentID AND IsCurrent = 1 ORDER BY ID DESC LIMIT 1";
        public static string CloseEnrollmentSql() =>
            "UPDATE student_enrollments SET IsCurrent = 0, ClosedAt = NOW(), UpdatedBy = @UserID WHERE ID = @EnrollmentID";
        public static string EndBusAssignmentsSql() =>
            "UPDATE tbl_PassengerAssignment SET IsActive = 0, EndedAt = NOW(), EndedByUserID = @UserID, EndedReason = @EndReason WHERE StudentID = @StudentID AND IsActive = 1";
        public static string BusEndReasonWithdrawn() => "انسحاب الطالب";
        public static string BusEndReasonGraduated() => "تخرج الطالب";

        // Transfer
        public static string TransferTargetSql() => """
            SELECT c.name AS ClassName, sec.name_ar AS SectionName, y.name AS YearName, y.IsClosed, c.academic_year_id AS AcademicYearID
            FROM classes c
            JOIN sections sec ON sec.id = @SectionID AND sec.class_id = c.id
            JOIN academic_years y ON y.id = c.academic_year_id
            WHERE c.id = @ClassID
            """;
        public static string StudentCurrentEnrollmentSql() => """
            SELECT e.ID AS EnrollmentID, c.name AS ClassName, sec.name_ar AS SectionName, e.AcademicYearID
            FROM student_enrollments e
            LEFT JOIN classes c ON c.id = e.ClassID
            LEFT JOIN sections sec ON sec.id = e.SectionID
            WHERE e.StudentID = @StudentID AND e.IsCurrent = 1
            ORDER BY e.ID DESC LIMIT 1
            """;
        public static string MoveEnrollmentSql() => """
            UPDATE student_enrollments e JOIN classes c ON c.id = @ClassID
            SET e.ClassID = c.id, e.GradeID = c.grade_id, e.SectionID = @SectionID, e.UpdatedBy = @UserID, e.UpdatedAt = NOW()
            WHERE e.ID = @EnrollmentID
            """;
        public static string TransferHistorySql() => HistoryInsert("'Transfer'");
        public static string ClassNameColumn() => "ClassName";
        public static string SectionNameColumn() => "SectionName";
        public static string YearNameColumn() => "YearName";
        public static string IsClosedColumn() => "IsClosed";
        public static string AcademicYearIdColumn() => "AcademicYearID";
        public static string EnrollmentIdColumn() => "EnrollmentID";
        public static string Unassigned() => "غير محدد";
        public static string ClassLabel() => "الصف: ";
        public static string SectionSeparator() => " / الشعبة: ";
        public static string TransferDefaultRemark() => "نقل بين الشعب";
        public static string TransferTargetNotFound() => "الصف أو الشعبة المطلوبة غير موجودة.";
        public static string AcademicYearPrefix() => "العام الدراسي ";
        public static string TransferYearClosedSuffix() => " مغلق، ولا يمكن النقل إليه.";
        public static string YearMismatchPrefix() => "أحد الطلاب ليس مسجلاً في العام الدراسي ";
        public static string YearMismatchSuffix() => "؛ استخدم الترفيع للانتقال بين الأعوام.";
        public static string NoStudentsTransferred() => "لم يُنقل أي طالب: لا يوجد تسجيل حالي للطلاب المحددين.";

        // Promotion
        public static string NextYearSql() => "SELECT IsClosed, name AS YearName FROM academic_years WHERE id = @NextAcademicYearID";
        public static string PromoteTargetSql() => """
            SELECT c.name AS ClassName, c.academic_year_id AS AcademicYearID, NULL AS PreviousClassID,
                   (SELECT sec.class_id FROM sections sec WHERE sec.id = @SectionID) AS SectionClassID
            FROM classes c WHERE c.id = @ClassID
            """;
        public static string PreviousClassIdColumn() => "PreviousClassID";
        public static string SectionClassIdColumn() => "SectionClassID";
        public static string ClassOrderSql() => """
            SELECT g.sort_order AS GradeLevel, c.sort_order AS SortOrder
            FROM classes c LEFT JOIN grades g ON g.id = c.grade_id
            WHERE c.id = @PreviousClassID
            """;
        public static string GradeLevelColumn() => "GradeLevel";
        public static string SortOrderColumn() => "SortOrder";
        public static string StudentBalanceSql() => "SELECT Balance, StudentName FROM vStudentBalance WHERE StudentID = @StudentID";
        public static string NextYearEnrollmentCountSql() =>
            "SELECT COUNT(*) FROM student_enrollments WHERE StudentID = @StudentID AND AcademicYearID = @NextAcademicYearID";
        public static string StudentPlacementSql() => """
            SELECT e.AcademicYearID, g.sort_order AS GradeLevel, c.sort_order AS SortOrder
            FROM student_enrollments e
            LEFT JOIN classes c ON c.id = e.ClassID
            LEFT JOIN grades g ON g.id = e.GradeID
            WHERE e.StudentID = @StudentID AND e.IsCurrent = 1 AND e.AcademicYearID <> @NextAcademicYearID
            ORDER BY e.ID DESC LIMIT 1
            """;
        public static string CloseCurrentEnrollmentSql() =>
            "UPDATE student_enrollments SET IsCurrent = 0, ClosedAt = NOW() WHERE StudentID = @StudentID AND IsCurrent = 1";
        public static string InsertEnrollmentSql() => """
            INSERT INTO student_enrollments (StudentID, AcademicYearID, FromClassID, ClassID, GradeID, SectionID, IsCurrent, IsActive, Status, EnteredAt, EnteredBy)
            SELECT @StudentID, @AcademicYearID, @FromClassID, c.id, c.grade_id, @SectionID, 1, 1, 'Active', NOW(), @UserID
            FROM classes c WHERE c.id = @ClassID
            """;
        public static string PromoteStudentRowSql() => """
            UPDATE students s JOIN student_enrollments e ON e.StudentID = s.id AND e.IsCurrent = 1
            SET s.enrolled_year_id = e.AcademicYearID, s.enrolled_grade_id = e.GradeID, s.enrolled_class_id = e.ClassID,
                s.enrolled_section_id = e.SectionID, s.status = 'Active'
            WHERE s.id = @StudentID
            """;
        public static string CarryBalanceSql() =>
            "UPDATE students SET carried_balance = (SELECT b.Balance FROM vStudentBalance b WHERE b.StudentID = @StudentID) WHERE id = @StudentID";
        public static string PromoteHistorySql() => HistoryInsert("'Promote'");
        public static string BalancePolicyBlock() => "block";
        public static string BalancePolicyCarry() => "carry";
        public static string PromoteActionLabel() => "الترفيع";
        public static string PromoteYearClosedSuffix() => " مغلق، ولا يمكن الترفيع إليه.";
        public static string PromoteTargetNotFound() => "الصف أو الشعبة الهدف غير موجودة.";
        public static string PromoteTargetYearMismatch() => "الصف الهدف لا ينتمي إلى العام الدراسي المحدد.";
        public static string SectionClassMismatch() => "الشعبة الهدف لا تنتمي إلى الصف الهدف.";
        public static string PromoteBalanceBlockedPrefix() => "لا يمكن ترفيع ";
        public static string PromoteBalanceBlockedSuffix() => " قبل تسديد الرصيد المستحق.";
        public static string BalanceAmountSeparator() => " — الرصيد: ";
        public static string SavepointPrefix() => "promote_";
        public static string ResultBlockedPrefix() => " (النتيجة: ";
        public static string ResultBlockedSuffix() => ")";
        public static string PromoteFromStatus() => "مسجل";
        public static string PromoteToStatusPrefix() => "مرفّع إلى ";
        public static string PromoteToStatusSeparator() => " — ";
        public static string BalancePolicyRemarkPrefix() => "سياسة الرصيد: ";
        public static string ColonSeparator() => ": ";
        public static string ListSeparator() => "، ";
        public static string AllBlockedPrefix() => "لم يُرفّع أي طالب: ";
        public static string PromotedCountPrefix() => "رُفّع ";
        public static string PromotedCountSuffix() => " طالب";
        public static string BlockedCountPrefix() => " طالب، وتعذر ترفيع ";
        public static string SkippedCountPrefix() => "، وتُخطي ";
        public static string SkippedCountSuffix() => " مسجل مسبقاً في العام الجديد.";
        public static string NoSkippedNote() => ".";

        // Graduation
        public static string GraduateStudentSql() => "UPDATE students SET status = 'Graduated' WHERE id = @StudentID";
        public static string GraduateHistorySql() => HistoryInsert("'Graduate'");
        public static string GraduateActionLabel() => "التخرج";
        public static string GraduateBalanceBlockedPrefix() => "لا يمكن تخريج ";
        public static string GraduateBalanceBlockedSuffix() => " قبل تسديد الرصيد المستحق.";
        public static string GraduateFromStatus() => "نشط";
        public static string GraduateToStatus() => "متخرج";
        public static string GraduateDefaultRemark() => "تخرج";

        // Other actions and history
        public static string UpdateStudentStatusSql() => "UPDATE students SET status = @NewStatus WHERE id = @StudentID";
        public static string LifecycleHistorySql() => HistoryInsert("@ActionType");
        public static string InvalidLifecycleAction() => "الإجراء المطلوب غير معروف.";
        public static string ReinstateLabel() => "إعادة القيد";
        public static string WithdrawLabel() => "الانسحاب";
        public static string AlumniLabel() => "نقل إلى الخريجين";
        public static string NotSpecified() => "غير محدد";
        public static string ArchivedGuardPrefix() => "(";
        public static string ArchivedGuardSuffix() => ")";
        public static string LifecycleHistoryQuery() => """
            SELECT h.HistoryID, h.StudentID, s.full_name_ar AS StudentName, h.ActionType, h.FromDetails, h.ToDetails,
                   h.Remarks, h.CreatedAt, u.FullName AS CreatedByName
            FROM student_lifecycle_history h JOIN students s ON s.id = h.StudentID LEFT JOIN users u ON u.UserID = h.CreatedBy
            WHERE @StudentID IS NULL OR h.StudentID = @StudentID
            ORDER BY h.CreatedAt DESC, h.HistoryID DESC
            """;
        public static string HistoryIdColumn() => "HistoryID";
        public static string StudentIdColumn() => "StudentID";
        public static string StudentNameColumn() => "StudentName";
        public static string ActionTypeColumn() => "ActionType";
        public static string FromStatusColumn() => "FromDetails";
        public static string ToStatusColumn() => "ToDetails";
        public static string RemarksColumn() => "Remarks";
        public static string CreatedAtColumn() => "CreatedAt";
        public static string CreatedByColumn() => "CreatedByName";

        private static string HistoryInsert(string actionType) => $"""
            INSERT INTO student_lifecycle_history (StudentID, ActionType, FromDetails, ToDetails, Remarks, CreatedAt, CreatedBy)
            VALUES (@StudentID, {actionType}, @FromStatus, @ToStatus, @Remarks, NOW(), @UserID)
            """;
    }
}
