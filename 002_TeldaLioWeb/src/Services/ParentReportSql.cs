namespace TeldaLio.Web.Services;

/// <summary>
/// SQL, parameter names and result columns of the parent report: the student's class of the year
/// (student_enrollments), profile, attendance lines of that class, exam results, and the fee
/// installments and receipts.
/// </summary>
internal static class ParentReportSql
{
    public const string AcademicYearIdParameter = "@AcademicYearId";
    public const string StudentIdParameter = "@StudentId";
    public const string ClassIdParameter = "@ClassId";

    public const string GetStudentClass = """
        SELECT e.ClassID AS SchoolClassId, COALESCE(c.name, CAST(e.ClassID AS CHAR)) AS SchoolClassCode
        FROM student_enrollments e JOIN classes c ON c.id = e.ClassID
        WHERE e.StudentID = @StudentId AND e.AcademicYearID = @AcademicYearId
        ORDER BY e.IsCurrent DESC, e.ID DESC LIMIT 1
        """;
    public const string SchoolClassId = "SchoolClassId";
    public const string SchoolClassCode = "SchoolClassCode";

    public const string GetStudentInformation = """
        SELECT s.id AS StudentId, s.student_code AS StudentCode, s.full_name_ar AS FullName, s.phone AS phone_number,
               s.status AS Status, g.name_ar AS GradeName, sec.name_ar AS SectionName, y.year_name AS YearName,
               s.guardian_name AS GuardianName, s.guardian_phone AS GuardianPhone,
               (SELECT Relation FROM tbl_GuardianToStudent WHERE StudentID = s.id ORDER BY IsPrimary DESC, ID LIMIT 1) AS RelationType,
               e.EnteredAt AS EnrollmentDate
        FROM students s
        JOIN student_enrollments e ON e.StudentID = s.id AND e.ClassID = @ClassId
        LEFT JOIN grades g ON g.id = e.GradeID
        LEFT JOIN sections sec ON sec.id = e.SectionID
        LEFT JOIN sch_academic_year y ON y.id = e.AcademicYearID
        WHERE s.id = @StudentId
        ORDER BY e.ID DESC LIMIT 1
        """;
    public const string StudentId = "StudentId";
    public const string StudentCode = "StudentCode";
    public const string FullNameCamel = "FullName";
    public const string PhoneSnake = "phone_number";
    public const string Status = "Status";
    public const string GradeName = "GradeName";
    public const string SectionName = "SectionName";
    public const string YearName = "YearName";
    public const string GuardianName = "GuardianName";
    public const string GuardianPhone = "GuardianPhone";
    public const string RelationType = "RelationType";
    public const string EnrollmentDate = "EnrollmentDate";

    public const string GetAttendanceSummary = """
        SELECT COUNT(*) AS Total,
               SUM(CASE WHEN l.attendance_status = 'Present' THEN 1 ELSE 0 END) AS Present,
               SUM(CASE WHEN l.attendance_status = 'Absent' THEN 1 ELSE 0 END) AS Absent,
               SUM(CASE WHEN l.attendance_status = 'Late' THEN 1 ELSE 0 END) AS Late,
               SUM(CASE WHEN l.attendance_status = 'Excused' THEN 1 ELSE 0 END) AS ExcusedLate
        FROM attendance_lines l JOIN attendance_sessions a ON a.attendance_session_id = l.attendance_session_id
        WHERE l.student_id = @StudentId AND a.class_id = @ClassId
        """;
    public const string TotalCamel = "Total";
    public const string PresentCamel = "Present";
    public const string AbsentCamel = "Absent";
    public const string LateCamel = "Late";
    public const string ExcusedLateCamel = "ExcusedLate";

    public const string GetExamResults = """
        SELECT ei.TermName, sub.SubjectName AS CourseName, ei.ExamName AS ExamTypeName, er.Score,
               er.ManualMaxGrade AS MaxScore, er.MinPassGrade, er.IsAbsent
        FROM exam_results er
        JOIN exam_instances ei ON ei.ExamID = er.ExamID
        JOIN student_enrollments e ON e.StudentID = er.StudentID AND e.AcademicYearID = ei.AcademicYearID AND e.ClassID = @ClassId
        LEFT JOIN subjects sub ON sub.SubjectID = ei.SubjectID
        WHERE er.StudentID = @StudentId
        ORDER BY ei.TermName, sub.SubjectName, ei.ExamName
        """;
    public const string TermName = "TermName";
    public const string CourseName = "CourseName";
    public const string ExamTypeName = "ExamTypeName";
    public const string Score = "Score";
    public const string MaxScore = "MaxScore";
    public const string MinPassGrade = "MinPassGrade";
    public const string IsAbsent = "IsAbsent";

    public const string GetFinancialStatus = """
        SELECT COUNT(*) AS ActiveInvoices,
               SUM(i.PayableAmount) AS TotalBilled, SUM(i.PaidAmount) AS TotalPaidAmount,
               SUM(i.PayableAmount - i.PaidAmount) AS TotalOutstanding,
               SUM(CASE WHEN i.PayableAmount > i.PaidAmount AND i.DueDate < CURDATE() THEN 1 ELSE 0 END) AS OverdueCount,
               MIN(CASE WHEN i.PayableAmount > i.PaidAmount THEN i.DueDate END) AS NextDueDate
        FROM FeeInstallments i
        WHERE i.StudentID = @StudentId AND i.IsDeleted = 0
        HAVING COUNT(*) > 0
        """;
    public const string ActiveInvoices = "ActiveInvoices";
    public const string TotalBilled = "TotalBilled";
    public const string TotalPaidAmount = "TotalPaidAmount";
    public const string TotalOutstanding = "TotalOutstanding";
    public const string OverdueCount = "OverdueCount";
    public const string NextDueDate = "NextDueDate";

    public const string GetStudentPaymentReceipts = """
        SELECT r.ReceiptID AS Id, r.ReceiptDate AS PaymentDate, r.ReceiptAmount AS Amount, r.PaymentMethod
        FROM StudentReceipts r
        WHERE r.StudentID = @StudentId AND r.Annulled = 0
        ORDER BY r.ReceiptDate DESC, r.ReceiptID DESC LIMIT 10
        """;
    public const string Id = "Id";
    public const string PaymentDate = "PaymentDate";
    public const string Amount = "Amount";
    public const string PaymentMethod = "PaymentMethod";
}
