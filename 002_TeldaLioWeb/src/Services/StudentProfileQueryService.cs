/*
 * Reads a student's profile data for display: one header record plus paged lists of installments,
 * receipts, attendance and activities. Each public method opens its own connection from the
 * injected factory, runs parameterized SQL filtered by student ID, and maps rows through the
 * DbRows helpers. The paged methods share one pattern: a count query for TotalCount, then an items
 * query whose LIMIT/OFFSET comes from a 1-based page number, wrapped in PaginatedResult. The
 * header method runs two commands in sequence on one connection, closing the first reader before
 * the balance query.
 */
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Carries one page of rows with the paging inputs echoed back. TotalCount is the row count across
/// all pages, taken from a separate count query, so a caller can get the page count as
/// ceiling(TotalCount / PageSize); for example, 45 rows at 20 per page gives 3 pages.
/// </summary>
public sealed record PaginatedResult<T>(
    IReadOnlyList<T> Items,
    int Page,
    int PageSize,
    int TotalCount);

public sealed class StudentProfileQueryService
{
    /// <summary>
    /// No connection is held here: each method creates, opens and disposes its own with await
    /// using, so calls share no connection state.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public StudentProfileQueryService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns null when no students row has the ID. Archived students are still returned, with
    /// IsArchived and the archive fields filled. Account, guardian, enrollment and completion
    /// fields are null when absent, because every join is LEFT.
    /// </summary>
    public async Task<StudentProfileHeader?> GetProfileHeaderAsync(int studentId)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // Each LEFT JOIN subquery is filtered to this student and capped with LIMIT 1, so the
        // outer query yields at most one row even when several accounts, guardians or enrollments
        // exist. Ties go to the most recent CreatedAt or EnrollDate, then to the highest ID. The
        // guardian phone is the lowest-ID non-deleted phone of type Guardian.
        await using var cmd = connection.CreateCommand("""
            SELECT
              s.StudentID,
              s.StudentCode,
              s.FullNameAr,
              s.PhoneNumber,
              s.Status,
              s.Address,
              s.Gender,
              s.BirthDate,
              s.IsArchived,
              s.ArchivedAt,
              s.ArchiveReason,
              fa.AccountID,
              fa.AccountCode,
              (select ifnull(sum(p.BillAmount-p.PaidAmount-p.DiscountAmount),0) from studentinstallmentplan as p where p.StudentID = s.StudentID) balance,
              g.FullNameAr AS GuardianName,
              gp.PhoneNumber AS GuardianPhone,
              sg.RelationType,
              ay.Name_Ar AS AcademicYearName,
              gr.Name_Ar AS GradeName,
              c.Name_Ar AS ClassName,
              sec.Name_Ar AS SectionName,
              comp.ExamNumber,
              comp.RegistryNumber,
              comp.BirthPlace,
              comp.PhotoPath,
              comp.MotherName,
              comp.NationalIdDocPath,
              comp.ResidenceDocPath,
              comp.PassportDocPath,
              comp.EducationApprovalDocPath
            FROM students s
            LEFT JOIN (
                SELECT sa.StudentID, fa.AccountID, fa.AccountCode
                FROM student_accounts sa
                JOIN financial_accounts fa ON fa.AccountID = sa.AccountID AND fa.IsDeleted = 0
                WHERE sa.IsActive = 1 AND sa.StudentID = @StudentID
                ORDER BY sa.CreatedAt DESC, sa.StudentAccountID DESC
                LIMIT 1
            ) fa ON fa.StudentID = s.StudentID
            LEFT JOIN (
                SELECT sg.StudentID, sg.GuardianID, sg.RelationType
                FROM student_guardians sg
                WHERE sg.IsPrimary = 1 AND sg.IsActive = 1 AND sg.StudentID = @StudentID
                LIMIT 1
            ) sg ON sg.StudentID = s.StudentID
            LEFT JOIN guardians g ON g.GuardianID = sg.GuardianID AND g.IsDeleted = 0
            LEFT JOIN guardian_phone_numbers gp ON gp.GuardianID = g.GuardianID
                AND gp.PhoneType = 'Guardian' AND gp.IsDeleted = 0
                AND gp.GuardianPhoneNumberID = (
                    SELECT MIN(GuardianPhoneNumberID) FROM guardian_phone_numbers
                    WHERE GuardianID = g.GuardianID AND PhoneType = 'Guardian' AND IsDeleted = 0
                )
            LEFT JOIN (
                SELECT es.*
                FROM student_enrollments es
                INNER JOIN academic_years ay2 ON ay2.AcademicYearID = es.AcademicYearID
                WHERE es.IsActive = 1 AND es.IsDeleted = 0 AND ay2.IsDeleted = 0 AND ay2.IsActive = 1 AND es.StudentID = @StudentID
                ORDER BY es.EnrollDate DESC, es.StudentEnrollmentID DESC
                LIMIT 1
            ) se ON se.StudentID = s.StudentID
            LEFT JOIN academic_years ay ON ay.AcademicYearID = se.AcademicYearID
            LEFT JOIN class_sections sec ON sec.SectionID = se.SectionID
            LEFT JOIN classes c ON c.ClassID = sec.ClassID
            LEFT JOIN grades gr ON gr.GradeID = c.GradeID
            LEFT JOIN students_completion_data comp ON comp.StudentID = s.StudentID
            WHERE s.StudentID = @StudentID
            LIMIT 1;
            """);

        // This single parameter feeds the outer WHERE and every filtered subquery.
        cmd.Parameters.AddWithValue("@StudentID", studentId);

        await using var reader = await cmd.ExecuteReaderAsync();
        // No row means the ID matched no student.
        if (!await reader.ReadAsync())
            return null;

        var studentIdVal = DbRows.Int(reader, "StudentID");
        var studentCode = DbRows.Text(reader, "StudentCode");
        var fullNameAr = DbRows.Text(reader, "FullNameAr");
        var phone = DbRows.Text(reader, "PhoneNumber");
        var status = DbRows.Text(reader, "Status");
        var address = DbRows.Text(reader, "Address");
        var gender = DbRows.Text(reader, "Gender");
        // BirthDate, ArchivedAt and AccountID are checked for DBNull first and mapped to null.
        // AccountID is null whenever the student has no active, non-deleted account.
        var birthDate = !reader.IsDBNull(reader.GetOrdinal("BirthDate")) ? new DateTime?(DbRows.DateVal(reader, "BirthDate")) : null;
        // Stored as an integer flag; only the value 1 becomes true in the record.
        var isArchived = DbRows.Int(reader, "IsArchived");
        var archivedAt = !reader.IsDBNull(reader.GetOrdinal("ArchivedAt")) ? new DateTime?(DbRows.DateVal(reader, "ArchivedAt")) : null;
        var archiveReason = DbRows.Text(reader, "ArchiveReason");
        var accountId = !reader.IsDBNull(reader.GetOrdinal("AccountID")) ? new int?(DbRows.Int(reader, "AccountID")) : null;
        var accountCode = DbRows.Text(reader, "AccountCode");
        var guardianName = DbRows.Text(reader, "GuardianName");
        var guardianPhone = DbRows.Text(reader, "GuardianPhone");
        var relationType = DbRows.Text(reader, "RelationType");
        var academicYearName = DbRows.Text(reader, "AcademicYearName");
        var gradeName = DbRows.Text(reader, "GradeName");
        var className = DbRows.Text(reader, "ClassName");
        var sectionName = DbRows.Text(reader, "SectionName");
        var examNumber = DbRows.Text(reader, "ExamNumber");
        var registryNumber = DbRows.Text(reader, "RegistryNumber");
        var birthPlace = DbRows.Text(reader, "BirthPlace");
        var photoPath = DbRows.Text(reader, "PhotoPath");
        var motherName = DbRows.Text(reader, "MotherName");
        var nationalIdDocPath = DbRows.Text(reader, "NationalIdDocPath");
        var residenceDocPath = DbRows.Text(reader, "ResidenceDocPath");
        var passportDocPath = DbRows.Text(reader, "PassportDocPath");
        var educationApprovalDocPath = DbRows.Text(reader, "EducationApprovalDocPath");
        // The reader must be closed before balanceCmd runs, because the same connection is reused
        // and it serves one open reader at a time.
        await reader.CloseAsync();

        // The header's balance comes from this query, which sums bill minus paid minus discount
        // over non-deleted installment rows. For example, a 500 bill with 300 paid and 50 discount
        // adds 150. ifnull turns the no-rows case into 0.
        await using var balanceCmd = connection.CreateCommand("SELECT balance from (select  ifnull(sum(p.BillAmount-p.PaidAmount-p.DiscountAmount),0) balance,studentid from studentinstallmentplan p where p.StudentID=@StudentID and p.IsDeleted = 0)s;");
        balanceCmd.Parameters.AddWithValue("@StudentID", studentId);
        // The ?? 0 covers a null scalar, and Convert.ToDecimal normalizes whatever numeric type
        // the provider returns.
        var balance = Convert.ToDecimal(await balanceCmd.ExecuteScalarAsync() ?? 0);

        return new StudentProfileHeader(
            studentIdVal,
            studentCode,
            fullNameAr,
            phone,
            status,
            address,
            gender,
            birthDate,
            isArchived == 1,
            archivedAt,
            archiveReason,
            accountId,
            accountCode,
            balance,
            guardianName,
            guardianPhone,
            relationType,
            academicYearName,
            gradeName,
            className,
            sectionName,
            examNumber,
            registryNumber,
            birthPlace,
            photoPath,
            motherName,
            nationalIdDocPath,
            residenceDocPath,
            passportDocPath,
            educationApprovalDocPath);
    }

    /// <summary>
    /// Lists the student's installment plan rows, newest first by CreatedAt, which is also returned
    /// as DueDate. Rows are excluded when the installment is deleted or when the student is deleted
    /// or inactive.
    /// </summary>
    public async Task<PaginatedResult<object>> GetInstallmentsAsync(int studentId, int page, int pageSize)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        await using var countCmd = connection.CreateCommand(
            "select count(1) from (select p.StudentInstallmentID,p.CurrentBalance amount,p.Status from studentinstallmentplan p join students s on s.StudentID=p.StudentID where p.StudentID=@StudentID and p.IsDeleted = 0 and s.IsDeleted = 0 and s.IsActive = 1)s;");
        countCmd.Parameters.AddWithValue("@StudentID", studentId);
        // The count query wraps the same student and flag filters in a derived table; its result
        // covers all pages, not just the one returned.
        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

        // page is 1-based: page 3 with pageSize 20 gives offset 40, so rows 41 to 60 are returned.
        // Callers must pass page ≥ 1 to keep the offset non-negative.
        var offset = (page - 1) * pageSize;
        // The inner join to billinggroups supplies GroupName and keeps only rows whose GroupID
        // matches a billing group. The alias amount carries BillAmount into the Amount property.
        await using var itemsCmd = connection.CreateCommand(
            "select p.StudentInstallmentID,p.StudentID,p.GroupID,t.GroupName,p.BillAmount amount,p.PaidAmount,p.DiscountAmount,p.CreatedAt DueDate,p.Status from studentinstallmentplan p join students s on s.StudentID=p.StudentID join billinggroups t on t.GroupID=p.GroupID where p.StudentID=@StudentID and p.IsDeleted = 0 and s.IsDeleted = 0 and s.IsActive = 1 order by p.CreatedAt desc limit @PageSize offset @Offset;");
        itemsCmd.Parameters.AddWithValue("@StudentID", studentId);
        itemsCmd.Parameters.AddWithValue("@PageSize", pageSize);
        itemsCmd.Parameters.AddWithValue("@Offset", offset);

        var items = new List<object>();
        await using var reader = await itemsCmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Items are anonymous objects in a list typed as object, so nothing outside this
            // method is bound to these property names at compile time. Renaming one changes the
            // output shape silently.
            items.Add(new
            {
                StudentInstallmentID = DbRows.Int(reader, "StudentInstallmentID"),
                StudentID = DbRows.Int(reader, "StudentID"),
                GroupID = DbRows.Int(reader, "GroupID"),
                GroupName = DbRows.Text(reader, "GroupName"),
                Amount = DbRows.Decimal(reader, "amount"),
                PaidAmount = DbRows.Decimal(reader, "PaidAmount"),
                DiscountAmount = DbRows.Decimal(reader, "DiscountAmount"),
                DueDate = DbRows.DateVal(reader, "DueDate"),
                Status = DbRows.Text(reader, "Status"),
            });
        }

        return new PaginatedResult<object>(items, page, pageSize, totalCount);
    }

    /// <summary>
    /// Lists the student's non-deleted financial transactions, newest first, with the installment
    /// row joined when the transaction references one. The student must exist, be active and not be
    /// deleted.
    /// </summary>
    public async Task<PaginatedResult<object>> GetReceiptsAsync(int studentId, int page, int pageSize)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // The join to studentinstallmentplan is on the transaction's own installment row, so each
        // transaction appears once.
        await using var countCmd = connection.CreateCommand(
            "select count(1) from FinancialTransactions f left join studentinstallmentplan st ON st.StudentInstallmentID=f.StudentInstallmentID join students s on s.StudentID=f.StudentID where f.StudentID=@StudentID and f.IsDeleted = 0 and s.IsDeleted = 0 and s.IsActive = 1");
        countCmd.Parameters.AddWithValue("@StudentID", studentId);
        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

        var offset = (page - 1) * pageSize;
        await using var itemsCmd = connection.CreateCommand(
            "select * from FinancialTransactions f left join studentinstallmentplan st ON st.StudentInstallmentID=f.StudentInstallmentID join students s on s.StudentID=f.StudentID where f.StudentID=@StudentID and f.IsDeleted = 0 and s.IsDeleted = 0 and s.IsActive = 1 order by f.CreatedAt desc limit @PageSize offset @Offset;");
        itemsCmd.Parameters.AddWithValue("@StudentID", studentId);
        itemsCmd.Parameters.AddWithValue("@PageSize", pageSize);
        itemsCmd.Parameters.AddWithValue("@Offset", offset);

        var items = new List<object>();
        await using var reader = await itemsCmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // select * returns columns from all three tables, so values are read by name.
            // StudentInstallmentID and StudentID become null when the column reads DBNull.
            items.Add(new
            {
                TransactionID = DbRows.Int(reader, "TransactionID"),
                StudentInstallmentID = !reader.IsDBNull(reader.GetOrdinal("StudentInstallmentID")) ? new int?(DbRows.Int(reader, "StudentInstallmentID")) : null,
                StudentID = !reader.IsDBNull(reader.GetOrdinal("StudentID")) ? new int?(DbRows.Int(reader, "StudentID")) : null,
                AmountPaid = DbRows.Decimal(reader, "AmountPaid"),
                CreatedAt = DbRows.DateVal(reader, "CreatedAt"),
                PaymentMethod = DbRows.Text(reader, "PaymentMethod"),
                GroupName = DbRows.Text(reader, "GroupName"),
            });
        }

        return new PaginatedResult<object>(items, page, pageSize, totalCount);
    }

    /// <summary>
    /// Lists the student's non-deleted attendance records, newest first by CreatedAt. The joins to
    /// section, class and user are LEFT, so records with missing references are still counted and
    /// listed.
    /// </summary>
    public async Task<PaginatedResult<object>> GetAttendanceAsync(int studentId, int page, int pageSize)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        await using var countCmd = connection.CreateCommand(
            "select count(1) from (SELECT 1 from students_attendance st LEFT JOIN class_sections c ON c.SectionID=st.SectionID LEFT JOIN classes cs on cs.ClassID=c.ClassID LEFT JOIN users u ON u.UserID=st.CreatedBy WHERE st.StudentID=@StudentID AND st.IsDeleted = 0)a;");
        countCmd.Parameters.AddWithValue("@StudentID", studentId);
        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

        var offset = (page - 1) * pageSize;
        await using var itemsCmd = connection.CreateCommand(
            "SELECT * from students_attendance st LEFT JOIN class_sections c ON c.SectionID=st.SectionID LEFT JOIN classes cs on cs.ClassID=c.ClassID LEFT JOIN users u ON u.UserID=st.CreatedBy WHERE st.StudentID=@StudentID AND st.IsDeleted = 0 ORDER BY st.CreatedAt desc LIMIT @PageSize OFFSET @Offset;");
        itemsCmd.Parameters.AddWithValue("@StudentID", studentId);
        itemsCmd.Parameters.AddWithValue("@PageSize", pageSize);
        itemsCmd.Parameters.AddWithValue("@Offset", offset);

        var items = new List<object>();
        await using var reader = await itemsCmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Status is filled from the StatusText column, not from a column named Status.
            items.Add(new
            {
                AttendanceDate = DbRows.DateVal(reader, "AttendanceDate"),
                Status = DbRows.Text(reader, "StatusText"),
                Note = DbRows.Text(reader, "Note"),
                ClassName = DbRows.Text(reader, "ClassName"),
                SectionName = DbRows.Text(reader, "SectionName"),
            });
        }

        return new PaginatedResult<object>(items, page, pageSize, totalCount);
    }

    /// <summary>
    /// Lists activities the student takes part in. Although student_activity_items is LEFT-joined,
    /// the WHERE on si.StudentID and si.IsActive keeps only activities with an active item row for
    /// this student, and the activity itself must be active. Unlike the other lists, results are
    /// ordered oldest first by CreatedAt.
    /// </summary>
    public async Task<PaginatedResult<object>> GetActivityAsync(int studentId, int page, int pageSize)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // The count and the item query both require si.IsActive = 1, so TotalCount matches the
        // rows that paging returns.
        await using var countCmd = connection.CreateCommand(
            "SELECT COUNT(*) FROM student_activity sa LEFT JOIN users u ON u.UserID = sa.CreatedBy LEFT JOIN classes c ON c.ClassID = sa.ClassID LEFT JOIN class_sections cs ON cs.SectionID = sa.SectionID LEFT JOIN student_activity_items si ON si.ActivityID = sa.ActivityID WHERE si.StudentID = @StudentID AND sa.IsActive = 1 AND si.IsActive = 1");
        countCmd.Parameters.AddWithValue("@StudentID", studentId.ToString());
        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

        var offset = (page - 1) * pageSize;
        // When the activity has no ClassID, both ClassName and SectionName become a fixed
        // placeholder label. The SectionName choice also depends on ClassID, so an activity with a
        // ClassID but no matching section gets a null SectionName.
        await using var itemsCmd = connection.CreateCommand(
            "SELECT sa.ActivityID, u.UserID, CASE WHEN sa.ClassID IS NULL THEN 'غير محدد' ELSE c.Name_Ar END AS ClassName, sa.Title, sa.ActivityDate, CASE WHEN sa.ClassID IS NULL THEN 'غير محدد' ELSE cs.Name_Ar END AS SectionName, u.FullNameAr FROM student_activity sa LEFT JOIN users u ON u.UserID = sa.CreatedBy LEFT JOIN classes c ON c.ClassID = sa.ClassID LEFT JOIN class_sections cs ON cs.SectionID = sa.SectionID LEFT JOIN student_activity_items si ON si.ActivityID = sa.ActivityID WHERE si.StudentID = @StudentID AND sa.IsActive = 1 AND si.IsActive = 1 ORDER BY sa.CreatedAt LIMIT @PageSize OFFSET @Offset;");
        itemsCmd.Parameters.AddWithValue("@StudentID", studentId.ToString());
        itemsCmd.Parameters.AddWithValue("@PageSize", pageSize);
        itemsCmd.Parameters.AddWithValue("@Offset", offset);

        var items = new List<object>();
        await using var reader = await itemsCmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // A null ClassName or SectionName, from a missing class or section row, maps to an
            // empty string. UserID is null when the creator has no matching user row.
            items.Add(new
            {
                ActivityID = DbRows.Int(reader, "ActivityID"),
                UserID = !reader.IsDBNull(reader.GetOrdinal("UserID")) ? new int?(DbRows.Int(reader, "UserID")) : null,
                ClassName = reader.IsDBNull(reader.GetOrdinal("ClassName")) ? string.Empty : DbRows.Text(reader, "ClassName"),
                Title = DbRows.Text(reader, "Title"),
                ActivityDate = DbRows.DateVal(reader, "ActivityDate"),
                SectionName = reader.IsDBNull(reader.GetOrdinal("SectionName")) ? string.Empty : DbRows.Text(reader, "SectionName"),
                Fullname = DbRows.Text(reader, "FullNameAr"),
            });
        }

        return new PaginatedResult<object>(items, page, pageSize, totalCount);
    }
}
