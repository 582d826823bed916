/*
 * Creates and later removes a self-contained set of sample school data, all marked with a DEMO-
 * code prefix, inside one database transaction per operation. Seeding first checks that no sample
 * students exist. It then builds academic years, classes, sections and subjects, creates sample
 * staff and students, each with its own ledger account, and posts fee contracts, installments,
 * optional revenue-accrual entries and receipt vouchers for them. Clearing removes the marked rows
 * in dependency order, from allocations down to accounts. Any document that mixes sample and real
 * parties is kept, and the clear is refused when such documents exist. A settings row records the
 * seeded student count, which the status query reads back.
 */
using MySqlConnector;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

/// <summary>
/// Seeding and clearing each open their own connection and transaction and pass them down to the
/// static helpers. Only contract seeding needs an instance, because it posts receipts through the
/// receipt voucher service on the same transaction.
/// </summary>
public sealed class DemoDataSeedService
{
    /// <summary>
    /// Factory used by the three public methods to open a fresh connection per call.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Creates the sample receipt vouchers, so demo payments are posted the same way as real ones.
    /// </summary>
    private readonly ReceiptVoucherService _receiptVoucherService;
    /// <summary>
    /// The SQL strings in this class spell out 'DEMO-%' literally, so this constant and those
    /// patterns must stay equal or clearing will miss seeded rows.
    /// </summary>
    private const string DemoPrefix = "DEMO-";
    /// <summary>
    /// Settings key whose value holds the number of students from the last successful seed;
    /// clearing deletes it.
    /// </summary>
    private const string DemoSettingKey = "DemoData.Seeded";
    /// <summary>
    /// SQL subquery yielding the ledger account ids of sample students and staff, meant to be
    /// spliced after IN.
    /// </summary>
    private const string DemoPartyAccounts = "(SELECT AccountID FROM sch_students WHERE AccountID IS NOT NULL AND StudentCode LIKE 'DEMO-%'\r\n UNION SELECT AccountID FROM sch_staff WHERE AccountID IS NOT NULL AND StaffCode LIKE 'DEMO-%')";
    /// <summary>
    /// Account ids of every non-sample student and staff member; COALESCE makes a NULL code count
    /// as real, since NULL NOT LIKE would otherwise evaluate to NULL and drop the row.
    /// </summary>
    private const string RealPartyAccounts = "(SELECT AccountID FROM sch_students WHERE AccountID IS NOT NULL AND COALESCE(StudentCode, '') NOT LIKE 'DEMO-%'\r\n UNION SELECT AccountID FROM sch_staff WHERE AccountID IS NOT NULL AND COALESCE(StaffCode, '') NOT LIKE 'DEMO-%')";

    public DemoDataSeedService(MelroliaConnectionFactory db, ReceiptVoucherService receiptVoucherService)
    {
        _db = db;
        _receiptVoucherService = receiptVoucherService;
    }

    /// <summary>
    /// Reads the seed marker from the settings table. A missing row, or a value that does not parse
    /// as an integer, reports not-seeded with a count of 0. Example: a stored value of "115" yields
    /// (true, 115, UpdatedAt).
    /// </summary>
    public async Task<DemoDataStatus> GetStatusAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT SettingValue, UpdatedAt FROM sch_system_settings WHERE SettingKey = @k", conn);
        cmd.Parameters.AddWithValue("@k", DemoSettingKey);
        await using var r = await cmd.ExecuteReaderAsync();
        // No settings row means seeding never ran or was cleared.
        if (!await r.ReadAsync()) return new DemoDataStatus(false, 0, null);
        var val = r.IsDBNull(0) ? null : r.GetString(0);
        var at = r.IsDBNull(1) ? (DateTime?)null : r.GetDateTime(1);
        var count = 0;
        // A count of 0 or a non-numeric value leaves the status as not seeded.
        if (int.TryParse(val, out var parsed)) count = parsed;
        return new DemoDataStatus(count > 0, count, at);
    }

    /// <summary>
    /// Seeds everything in one transaction and returns the student and staff counts. Any exception
    /// rolls the whole seed back, so a partial run leaves no rows behind.
    /// </summary>
    public async Task<DemoSeedResult> SeedAsync(int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // This check runs before the transaction and refuses to reseed while sample students
        // exist. Seeding twice would otherwise collide on the DEMO- student codes and duplicate
        // contracts.
        await using (var chk = new MySqlCommand("SELECT COUNT(*) FROM sch_students WHERE StudentCode LIKE 'DEMO-%'", conn))
        {
            var existing = Convert.ToInt32(await chk.ExecuteScalarAsync());
            if (existing > 0)
                throw new InvalidOperationException($"البيانات التجريبية موجودة بالفعل ({existing} طالب). امسحها أولاً قبل إعادة التوليد.");
        }

        // Every helper below takes this transaction, so lookups see rows inserted earlier in the
        // same seed.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Years and the class structure must exist before students, because enrolment needs
            // the class, section and year ids.
            var fiscalYearId = await EnsureFiscalYearAsync(conn, tx, userId);
            var academicYearId = await GetOrCreateAcademicYearAsync(conn, tx, userId);
            var structure = await EnsureAcademicStructureAsync(conn, tx, userId, academicYearId);
            await SeedSubjectsAsync(conn, tx, userId, structure);
            // Staff and students are created with their ledger accounts here; contract seeding
            // later reads the student account ids back from the database.
            var staffIds = await SeedStaffAsync(conn, tx, userId);
            var studentCount = await SeedStudentsAsync(conn, tx, userId, academicYearId, structure);

            // Fee item, base currency and cash account are resolved once and shared by every
            // contract, installment and receipt.
            var feeItemId = await EnsureFeeItemAsync(conn, tx, userId);
            var currencyId = await GetBaseCurrencyIdAsync(conn, tx);
            var cashAccId = await GetCashAccountIdAsync(conn, tx);

            // Runs last among the data steps because it selects the sample students enrolled in
            // this academic year.
            await SeedContractsAndInstallmentsAsync(
                conn, tx, userId, academicYearId, feeItemId, currencyId, cashAccId, fiscalYearId);
            // The marker stores the student count inside the same transaction, so it only persists
            // if the seed commits.
            await SetSeedStatusAsync(conn, tx, studentCount, userId);
            // Called after all ledger accounts are inserted and before commit, on the same
            // transaction.
            await AccountTreeFlags.RefreshAllAsync(conn, tx);
            await tx.CommitAsync();
            return new DemoSeedResult(
                true,
                studentCount,
                staffIds.Count,
                $"تم توليد {studentCount} طالب مع الموظفين وأقساطهم.");
        }
        catch
        {
            // Rolls back on any failure, including a missing grade or parent account, then
            // rethrows for the caller.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Deletes all sample data in one transaction, children before parents so foreign keys hold. It
    /// first refuses when any DEMO document also involves real parties and returns a failure result
    /// instead of throwing. Other errors roll back and rethrow.
    /// </summary>
    public async Task<DemoSeedResult> ClearAsync(int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Documents numbered DEMO- that carry both sample and real party lines; deleting them
            // would remove real bookkeeping.
            var mixed = await FindMixedDemoDocumentsAsync(conn, tx);
            // The message lists at most 15 receipt numbers and appends an ellipsis when more
            // exist.
            if (mixed.Count > 0)
            {
                await tx.RollbackAsync();
                return new DemoSeedResult(
                    false,
                    0,
                    0,
                    $"تعذر مسح الطلاب التجريبيين لأن {mixed.Count} قيداً/سنداً يحتوي على بيانات تجريبية وحقيقية معاً. احذف هذه المستندات المختلطة أولاً: "
                        + string.Join("، ", mixed.Take(15))
                        + (mixed.Count > 15 ? "…" : string.Empty));
            }

            // Allocations and contract schedules
            await ExecAsync(conn, tx, "DELETE A FROM sch_receipt_installment_allocations A JOIN sch_regs R ON A.ReceiptRegID = R.RegID WHERE R.ReceiptNumber LIKE 'DEMO-%'");
            // Allocations are removed first, by every route that ties them to sample data: by
            // receipt, by contract and by student. Installments and receipts can then be deleted
            // without dangling references.
            await ExecAsync(conn, tx, "DELETE A FROM sch_receipt_installment_allocations A JOIN sch_fee_installments I ON A.FeeInstallmentID = I.InstallmentID JOIN sch_contracts C ON I.ContractID = C.ContractID WHERE C.ContractCode LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE A FROM sch_receipt_installment_allocations A JOIN sch_fee_installments I ON A.FeeInstallmentID = I.InstallmentID JOIN sch_students S ON I.StudentID = S.StudentID WHERE S.StudentCode LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE A FROM sch_receipt_invoice_installments A JOIN sch_fee_installments I ON A.FeeInstallmentID = I.InstallmentID JOIN sch_contracts C ON I.ContractID = C.ContractID WHERE C.ContractCode LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE A FROM sch_receipt_voucher_invoice_allocations A JOIN sch_regs R ON A.ReceiptRegID = R.RegID WHERE R.ReceiptNumber LIKE 'DEMO-%'");
            // The schedule's links to accrual and reversal regs are set to NULL before the
            // schedule rows themselves are deleted.
            await ExecAsync(conn, tx, "UPDATE sch_fee_contract_schedule S JOIN sch_contracts C ON S.ContractID = C.ContractID SET S.RevenueAccrualRegID = NULL, S.RevenueReversalRegID = NULL WHERE C.ContractCode LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE S FROM sch_fee_contract_schedule S JOIN sch_contracts C ON S.ContractID = C.ContractID WHERE C.ContractCode LIKE 'DEMO-%'");

            // Voucher lines; vouchers that touch real parties are kept.
            await ExecAsync(conn, tx, "DELETE P FROM sch_reg_lines_parties P JOIN sch_reg_lines_fees F ON P.RegLineFeesID = F.RegLineFeesID JOIN sch_regs V ON F.RegID = V.RegID WHERE V.ReceiptNumber LIKE 'DEMO-%' AND NOT " + RealPartyVoucherLine("V.RegID"));
            await ExecAsync(conn, tx, "DELETE F FROM sch_reg_lines_fees F JOIN sch_regs R ON F.RegID = R.RegID WHERE R.ReceiptNumber LIKE 'DEMO-%' AND NOT " + RealPartyEntryLine("R.RegID"));
            // The subquery reads sch_entries while the delete targets another table, so it needs
            // no derived-table wrapper.
            await ExecAsync(conn, tx, "DELETE A FROM sch_receipt_voucher_allocations A JOIN sch_regs R ON A.ReceiptRegID = R.RegID WHERE R.ReceiptNumber LIKE 'DEMO-%' AND R.RegID NOT IN (SELECT RegID FROM sch_entries WHERE IHID IN " + RealPartyAccounts + ")");
            // Payment allocations are keyed by the payment head and are removed for every
            // DEMO-numbered head.
            await ExecAsync(conn, tx, "DELETE A FROM sch_payment_allocations A JOIN sch_regs R ON A.PaymentHeadID = R.RegID WHERE R.ReceiptNumber LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE A FROM sch_receipt_invoice_installments A JOIN sch_fee_installments I ON A.FeeInstallmentID = I.InstallmentID JOIN sch_students S ON I.StudentID = S.StudentID WHERE S.StudentCode LIKE 'DEMO-%'");

            // Fees
            await ExecAsync(conn, tx, "DELETE FROM sch_fee_installments WHERE ContractID IN (SELECT ContractID FROM sch_contracts WHERE ContractCode LIKE 'DEMO-%')");
            // A second pass by student catches installments whose contract code lacks the prefix
            // but whose student is a sample one.
            await ExecAsync(conn, tx, "DELETE FROM sch_fee_installments WHERE StudentID IN (SELECT StudentID FROM sch_students WHERE StudentCode LIKE 'DEMO-%')");
            await ExecAsync(conn, tx, "DELETE L FROM sch_invoice_lines L JOIN sch_invoices I ON L.InvoiceID = I.InvoiceID JOIN sch_contracts C ON I.ContractID = C.ContractID WHERE C.ContractCode LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE I FROM sch_invoices I JOIN sch_contracts C ON I.ContractID = C.ContractID WHERE C.ContractCode LIKE 'DEMO-%'");

            // Entries
            await ExecAsync(conn, tx, "DELETE E FROM sch_entries E JOIN sch_regs R ON E.RegID = R.RegID WHERE R.RegType = 'RevenueAccrual' AND R.ReceiptNumber LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE E FROM sch_entries E JOIN sch_regs R ON E.RegID = R.RegID WHERE R.RegType = 'AccrualReversal' AND R.ReceiptNumber LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE E FROM sch_entries E JOIN sch_regs R ON E.RegID = R.RegID JOIN sch_contracts C ON R.ContractID = C.ContractID WHERE R.RegType IN ('RevenueAccrual', 'AccrualReversal') AND C.ContractCode LIKE 'DEMO-%'");
            // The inner SELECT is wrapped in a derived table because MySQL rejects a subquery on
            // the table being deleted from; materialising it first lets the filter read
            // sch_entries. RV and PV regs with any real-party entry keep all their entries.
            await ExecAsync(conn, tx, "DELETE E FROM sch_entries E JOIN sch_regs R ON E.RegID = R.RegID WHERE R.RegType = 'RV' AND R.ReceiptNumber LIKE 'DEMO-%' AND R.RegID NOT IN (SELECT RegID FROM (SELECT DISTINCT RegID FROM sch_entries WHERE IHID IN " + RealPartyAccounts + ") AS real_regs)");
            await ExecAsync(conn, tx, "DELETE E FROM sch_entries E JOIN sch_regs R ON E.RegID = R.RegID WHERE R.RegType = 'PV' AND R.ReceiptNumber LIKE 'DEMO-%' AND R.RegID NOT IN (SELECT RegID FROM (SELECT DISTINCT RegID FROM sch_entries WHERE IHID IN " + RealPartyAccounts + ") AS real_regs)");
            // Also catches entries on sample student or staff accounts whose narration mentions
            // the prefix, regardless of the reg's number.
            await ExecAsync(conn, tx, "DELETE FROM sch_entries WHERE Narration LIKE '%DEMO-%' AND IHID IN (SELECT AccountID FROM sch_students WHERE AccountID IS NOT NULL AND StudentCode LIKE 'DEMO-%')");
            await ExecAsync(conn, tx, "DELETE FROM sch_entries WHERE Narration LIKE '%DEMO-%' AND IHID IN (SELECT AccountID FROM sch_staff WHERE AccountID IS NOT NULL AND StaffCode LIKE 'DEMO-%')");

            // Accrual REGs and contracts
            await ExecAsync(conn, tx, "DELETE FROM sch_regs WHERE RegType = 'RevenueAccrual' AND ReceiptNumber LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE FROM sch_regs WHERE RegType = 'AccrualReversal' AND ReceiptNumber LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE R FROM sch_regs R JOIN sch_contracts C ON R.ContractID = C.ContractID WHERE R.RegType IN ('RevenueAccrual', 'AccrualReversal') AND C.ContractCode LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE FROM sch_contracts WHERE ContractCode LIKE 'DEMO-%'");
            // Also removes contracts of sample students whose code lacks the DEMO- prefix.
            await ExecAsync(conn, tx, "DELETE FROM sch_contracts WHERE StudentID IN (SELECT StudentID FROM sch_students WHERE StudentCode LIKE 'DEMO-%')");

            // Enrolment, guardians, timetable
            await ExecAsync(conn, tx, "DELETE FROM sch_student_academic WHERE StudentID IN (SELECT StudentID FROM sch_students WHERE StudentCode LIKE 'DEMO-%')");
            // Guardians are first unlinked from their students, then deleted, so the student
            // delete below does not meet a guardian reference.
            await ExecAsync(conn, tx, "UPDATE sch_guardians SET StudentID = NULL WHERE GuardianCode LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE FROM sch_guardians WHERE GuardianCode LIKE 'DEMO-%'");
            // Timetable periods of sample staff are removed before the staff rows.
            await ExecAsync(conn, tx, "DELETE FROM sch_timetable_periods WHERE StaffID IN (SELECT StaffID FROM sch_staff WHERE StaffCode LIKE 'DEMO-%')");

            // Remaining demo REGs
            await ExecAsync(conn, tx, "DELETE E FROM sch_entries E JOIN sch_regs R ON E.RegID = R.RegID WHERE R.RegType NOT IN ('RV', 'PV') AND R.ReceiptNumber LIKE 'DEMO-%' AND R.RegID NOT IN (SELECT RegID FROM (SELECT DISTINCT RegID FROM sch_entries WHERE IHID IN " + RealPartyAccounts + ") AS real_regs)");
            // A non-RV/PV reg is deleted only when no entry of any kind is left on it, so a reg
            // still holding real-party lines survives.
            await ExecAsync(conn, tx, "DELETE R FROM sch_regs R WHERE R.RegType NOT IN ('RV', 'PV') AND R.ReceiptNumber LIKE 'DEMO-%' AND NOT EXISTS (SELECT 1 FROM sch_entries X WHERE X.RegID = R.RegID)");
            // RV and PV regs are deleted unless they carry an entry on a real party account.
            await ExecAsync(conn, tx, "DELETE R FROM sch_regs R WHERE R.RegType IN ('RV', 'PV') AND R.ReceiptNumber LIKE 'DEMO-%' AND NOT " + RealPartyEntryLine("R.RegID"));

            // Students / staff and their accounts
            await ExecAsync(conn, tx, "DELETE FROM sch_entries WHERE IHID IN " + DemoPartyAccounts);
            // Remaining voucher allocations to sample accounts are removed before those accounts
            // disappear.
            await ExecAsync(conn, tx, "DELETE FROM sch_receipt_voucher_allocations WHERE PartyAccountID IN " + DemoPartyAccounts);
            // The accounts are matched by the name formats that the two account helpers write.
            // Student accounts end in " - DEMO-" plus the number; staff codes such as DEMO-TCH-001
            // carry a second hyphen after the prefix.
            await ExecAsync(conn, tx, "DELETE FROM sch_students WHERE StudentCode LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE FROM sch_staff WHERE StaffCode LIKE 'DEMO-%'");
            await ExecAsync(conn, tx, "DELETE FROM sch_books WHERE IsParty = 1 AND IHName LIKE 'حساب الطالب: % - DEMO-%'");
            await ExecAsync(conn, tx, "DELETE FROM sch_books WHERE IsParty = 1 AND IHName LIKE '% - DEMO-%-%'");
            // Removing the marker makes the status query report not-seeded again.
            await ExecAsync(conn, tx, "DELETE FROM sch_system_settings WHERE SettingKey = '" + DemoSettingKey + "'");

            // Only the calling user's audit rows about sample data go; the rest of the trail stays.
            await ExecAsync(conn, tx, "DELETE FROM sch_audit_log WHERE UserID = @u AND Details LIKE '%DEMO-%'", ("@u", userId));

            // Refreshed after the account rows are deleted and before commit, as in seeding.
            await AccountTreeFlags.RefreshAllAsync(conn, tx);
            await tx.CommitAsync();
            return new DemoSeedResult(true, 0, 0, "تم مسح جميع بيانات الحساب التجريبي بنجاح.");
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    // ── Seed helpers ──────────────────────────────────────────────────────────

    private static async Task<int> EnsureFiscalYearAsync(MySqlConnection conn, MySqlTransaction tx, int userId)
    {
        // Returns the current fiscal year, or creates one spanning January 1 to December 31 of
        // today's year, marked open and current.
        await using var cmd = new MySqlCommand("SELECT FiscalYearID FROM sch_fiscal_years WHERE IsCurrent = 1 LIMIT 1", conn, tx);
        var r = await cmd.ExecuteScalarAsync();
        // A NULL column or an absent row both fall through to creating a year.
        if (r != null && r is not DBNull) return Convert.ToInt32(r);

        var year = DateTime.Today.Year;
        await using var create = new MySqlCommand(
            """
            INSERT INTO sch_fiscal_years
                (FiscalYearName, StartDate, EndDate, IsClosed, IsCurrent)
            VALUES (@name, @s, @e, 0, 1);
            SELECT LAST_INSERT_ID();
            """,
            conn,
            tx);
        create.Parameters.AddWithValue("@name", $"السنة المالية {year}");
        create.Parameters.AddWithValue("@s", new DateTime(year, 1, 1));
        create.Parameters.AddWithValue("@e", new DateTime(year, 12, 31));
        return Convert.ToInt32(await create.ExecuteScalarAsync());
    }

    /// <summary>
    /// Returns the current academic year, or creates one running September 1 to June 30 of the next
    /// calendar year, named like "Y-Y+1".
    /// </summary>
    private static async Task<int> GetOrCreateAcademicYearAsync(MySqlConnection conn, MySqlTransaction tx, int userId)
    {
        await using var cmd = new MySqlCommand("SELECT AcademicYearID FROM sch_academic_years WHERE IsCurrent = 1 LIMIT 1", conn, tx);
        var r = await cmd.ExecuteScalarAsync();
        if (r != null && r is not DBNull) return Convert.ToInt32(r);

        // August or later starts the year in the current calendar year; earlier months start it
        // the year before. For example, July of year Y gives start Y-1 and the name "Y-1-Y".
        var startYear = DateTime.Today.Month >= 8 ? DateTime.Today.Year : DateTime.Today.Year - 1;
        var name = $"{startYear}-{startYear + 1}";
        await using var create = new MySqlCommand(
            """
            INSERT INTO sch_academic_years (AcademicYearName, StartDate, EndDate, IsCurrent, CreatedBy)
            VALUES (@n, @s, @e, 1, @u);
            SELECT LAST_INSERT_ID();
            """,
            conn,
            tx);
        create.Parameters.AddWithValue("@n", name);
        create.Parameters.AddWithValue("@s", new DateTime(startYear, 9, 1));
        create.Parameters.AddWithValue("@e", new DateTime(startYear + 1, 6, 30));
        create.Parameters.AddWithValue("@u", userId);
        return Convert.ToInt32(await create.ExecuteScalarAsync());
    }

    /// <summary>
    /// Creates or updates one class and one section per entry for the given academic year and
    /// returns their ids. The grades themselves must already exist, or the method throws and the
    /// seed rolls back.
    /// </summary>
    private static async Task<AcademicStructure> EnsureAcademicStructureAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int userId,
        int yearId)
    {
        // Fourteen class entries over twelve grade codes; G01 and G02 get two sections, letter أ
        // and letter ب, every other grade one.
        var grades = new[]
        {
            ("G01", "الأول الابتدائي", "أ"),
            ("G01", "الأول الابتدائي", "ب"),
            ("G02", "الثاني الابتدائي", "أ"),
            ("G02", "الثاني الابتدائي", "ب"),
            ("G03", "الثالث الابتدائي", "أ"),
            ("G04", "الرابع الابتدائي", "أ"),
            ("G05", "الخامس الابتدائي", "أ"),
            ("G06", "السادس الابتدائي", "أ"),
            ("G07", "الأول المتوسط", "أ"),
            ("G08", "الثاني المتوسط", "أ"),
            ("G09", "الثالث المتوسط", "أ"),
            ("G10", "الرابع الإعدادي", "أ"),
            ("G11", "الخامس الإعدادي", "أ"),
            ("G12", "السادس الإعدادي", "أ"),
        };

        // Stage and grade maps are keyed by grade code such as "G03"; class and section maps by
        // class key such as "G03-A".
        var stageIds = new Dictionary<string, int>();
        var gradeIds = new Dictionary<string, int>();
        var classIds = new Dictionary<string, int>();
        var sectionIds = new Dictionary<string, int>();

        foreach (var (code, name, letter) in grades)
        {
            // The Arabic section letter is mapped to A or B to build an ASCII key. For example,
            // ("G01", …, "ب") gives "G01-B", so class code "C-G01-B" and section code "S-G01-B".
            var key = code + "-" + (letter == "أ" ? "A" : "B");
            // A grade shared by two sections is looked up only once.
            if (!gradeIds.ContainsKey(code))
            {
                await using var gradeCmd = new MySqlCommand(
                    "SELECT GradeID, StageID FROM sch_grades WHERE GradeCode = @c LIMIT 1",
                    conn,
                    tx);
                gradeCmd.Parameters.AddWithValue("@c", code);
                await using var gradeReader = await gradeCmd.ExecuteReaderAsync();
                // Missing grade rows abort with an error asking for the migrations to be run.
                if (!await gradeReader.ReadAsync())
                    throw new InvalidOperationException($"الصف الدراسي «{name}» بالرمز «{code}» غير موجود. تأكد من تشغيل هجرات القاعدة قبل التوليد.");
                gradeIds[code] = gradeReader.GetInt32(0);
                stageIds[code] = gradeReader.GetInt32(1);
            }

            // The upsert keeps an existing class's AcademicYearID and only refreshes name and
            // grade. The follow-up SELECT by code returns the id whether the row was inserted or
            // already present.
            await using var cls = new MySqlCommand(
                """
                INSERT INTO sch_classes
                    (ClassCode, ClassName, GradeID, AcademicYearID, IsActive, CreatedBy)
                VALUES (@code,@name,@g,@y,1,@u)
                ON DUPLICATE KEY UPDATE ClassName = VALUES(ClassName), GradeID = VALUES(GradeID);
                SELECT ClassID FROM sch_classes WHERE ClassCode = @code LIMIT 1;
                """,
                conn,
                tx);
            cls.Parameters.AddWithValue("@code", "C-" + key);
            cls.Parameters.AddWithValue("@name", name + " (" + letter + ")");
            cls.Parameters.AddWithValue("@g", gradeIds[code]);
            cls.Parameters.AddWithValue("@y", yearId);
            cls.Parameters.AddWithValue("@u", userId);
            // These class and section codes have no DEMO- prefix, so clearing leaves them in
            // place.
            classIds[key] = Convert.ToInt32(await cls.ExecuteScalarAsync());

            await using var sec = new MySqlCommand(
                """
                INSERT INTO sch_sections (SectionCode, SectionName, ClassID, CreatedBy)
                VALUES (@c, @n, @cid, @u)
                ON DUPLICATE KEY UPDATE SectionName = VALUES(SectionName);
                SELECT SectionID FROM sch_sections WHERE SectionCode = @c LIMIT 1;
                """,
                conn,
                tx);
            sec.Parameters.AddWithValue("@c", "S-" + key);
            sec.Parameters.AddWithValue("@n", "شعبة " + letter);
            sec.Parameters.AddWithValue("@cid", classIds[key]);
            sec.Parameters.AddWithValue("@u", userId);
            sectionIds[key] = Convert.ToInt32(await sec.ExecuteScalarAsync());
        }

        return new AcademicStructure(stageIds, gradeIds, classIds, sectionIds);
    }

    /// <summary>
    /// Upserts nine subjects by code. Only code and Arabic name are stored; the English name in
    /// each tuple is discarded.
    /// </summary>
    private static async Task SeedSubjectsAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int userId,
        AcademicStructure structure)
    {
        var subjects = new[]
        {
            ("AR", "اللغة العربية", "Arabic"),
            ("MA", "الرياضيات", "Mathematics"),
            ("SC", "العلوم", "Science"),
            ("EN", "اللغة الإنكليزية", "English"),
            ("IS", "التربية الإسلامية", "Islamic Education"),
            ("SS", "الاجتماعيات", "Social Studies"),
            ("AT", "التربية الفنية", "Art"),
            ("PE", "التربية البدنية", "Physical Education"),
            ("CS", "الحاسوب", "Computer Science"),
        };

        foreach (var (code, name, _) in subjects)
        {
            await using var cmd = new MySqlCommand(
                """
                INSERT INTO sch_subjects (SubjectCode, SubjectName, IsActive, CreatedBy)
                VALUES (@c, @n, 1, @u)
                ON DUPLICATE KEY UPDATE SubjectName = VALUES(SubjectName);
                """,
                conn,
                tx);
            cmd.Parameters.AddWithValue("@c", code);
            cmd.Parameters.AddWithValue("@n", name);
            cmd.Parameters.AddWithValue("@u", userId);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Creates or updates 32 staff members and gives each a ledger account under a parent chosen by
    /// staff type. Returns the staff ids in list order; seeding only uses their count.
    /// </summary>
    private static async Task<List<int>> SeedStaffAsync(MySqlConnection conn, MySqlTransaction tx, int userId)
    {
        // Codes keep the DEMO- prefix plus a group and number, which both the staff delete and the
        // account-name pattern in clearing rely on.
        var staff = new[]
        {
            (code: DemoPrefix + "ADM-001", name: "سلمان حيدر", type: "Principal", jobTitle: "مدير المدرسة", specialization: "الإدارة المدرسية"),
            (code: DemoPrefix + "ADM-002", name: "هاشم فاضل", type: "Assistant", jobTitle: "معاون المدير", specialization: "الشؤون الإدارية"),
            (code: DemoPrefix + "ADM-003", name: "زهراء كريم", type: "Assistant", jobTitle: "معاونة شؤون الطلبة", specialization: "شؤون الطلبة"),

            (code: DemoPrefix + "TCH-001", name: "أحمد محمود", type: "Teacher", jobTitle: "معلم رياضيات", specialization: "الرياضيات"),
            (code: DemoPrefix + "TCH-002", name: "فاطمة علي", type: "Teacher", jobTitle: "معلمة علوم", specialization: "العلوم"),
            (code: DemoPrefix + "TCH-003", name: "خالد عمر", type: "Teacher", jobTitle: "معلم لغة عربية", specialization: "اللغة العربية"),
            (code: DemoPrefix + "TCH-004", name: "ليلى حسين", type: "Teacher", jobTitle: "معلمة لغة إنكليزية", specialization: "اللغة الإنكليزية"),
            (code: DemoPrefix + "TCH-005", name: "باسم سعد", type: "Teacher", jobTitle: "معلم تربية إسلامية", specialization: "التربية الإسلامية"),
            (code: DemoPrefix + "TCH-006", name: "بشرى عزيز", type: "Teacher", jobTitle: "معلمة اجتماعيات", specialization: "الاجتماعيات"),
            (code: DemoPrefix + "TCH-007", name: "نادية كاظم", type: "Teacher", jobTitle: "معلمة رياضيات", specialization: "الرياضيات"),
            (code: DemoPrefix + "TCH-008", name: "حيدر جاسم", type: "Teacher", jobTitle: "معلم علوم", specialization: "العلوم"),
            (code: DemoPrefix + "TCH-009", name: "علي حسن", type: "Teacher", jobTitle: "معلم تربية بدنية", specialization: "التربية البدنية"),
            (code: DemoPrefix + "TCH-010", name: "مصطفى ناصر", type: "Teacher", jobTitle: "معلم لغة إنكليزية", specialization: "اللغة الإنكليزية"),
            (code: DemoPrefix + "TCH-011", name: "رند عبد الله", type: "Teacher", jobTitle: "معلمة تربية فنية", specialization: "التربية الفنية"),
            (code: DemoPrefix + "TCH-012", name: "عمار تحسين", type: "Teacher", jobTitle: "معلم فيزياء", specialization: "الفيزياء"),
            (code: DemoPrefix + "TCH-013", name: "سحر مراد", type: "Teacher", jobTitle: "معلمة كيمياء", specialization: "الكيمياء"),
            (code: DemoPrefix + "TCH-014", name: "زينب جواد", type: "Teacher", jobTitle: "معلمة أحياء", specialization: "الأحياء"),
            (code: DemoPrefix + "TCH-015", name: "وسام نعيم", type: "Teacher", jobTitle: "معلم حاسوب", specialization: "الحاسوب"),
            (code: DemoPrefix + "TCH-016", name: "سجاد كريم", type: "Teacher", jobTitle: "مدرب رياضة", specialization: "التربية البدنية"),

            (code: DemoPrefix + "SRV-001", name: "عقيل راضي", type: "Worker", jobTitle: "حارس", specialization: "الخدمات العامة"),
            (code: DemoPrefix + "SRV-002", name: "مريم سالم", type: "Worker", jobTitle: "عاملة نظافة", specialization: "الخدمات العامة"),
            (code: DemoPrefix + "SRV-003", name: "جاسم عباس", type: "Worker", jobTitle: "عامل نظافة", specialization: "الخدمات العامة"),
            (code: DemoPrefix + "SRV-004", name: "ندى رائد", type: "Worker", jobTitle: "مستخدمة", specialization: "الخدمات العامة"),
            (code: DemoPrefix + "SRV-005", name: "كريم فوزي", type: "Worker", jobTitle: "مستخدم", specialization: "الخدمات العامة"),
            (code: DemoPrefix + "SRV-006", name: "هدى صادق", type: "Worker", jobTitle: "عاملة مطبخ", specialization: "الخدمات العامة"),
            (code: DemoPrefix + "SRV-007", name: "رياض مسلم", type: "Worker", jobTitle: "حارس ليلي", specialization: "الخدمات العامة"),
            (code: DemoPrefix + "SRV-008", name: "سعاد هيثم", type: "Worker", jobTitle: "عاملة خدمات", specialization: "الخدمات العامة"),

            (code: DemoPrefix + "ADM-004", name: "تحسين قاسم", type: "Administrative", jobTitle: "كاتب إداري", specialization: "الشؤون الإدارية"),
            (code: DemoPrefix + "ADM-005", name: "فاضل عزيز", type: "Administrative", jobTitle: "محاسب", specialization: "المالية"),
            (code: DemoPrefix + "ADM-006", name: "سوسن طارق", type: "Librarian", jobTitle: "أمينة المكتبة", specialization: "المكتبة"),
            (code: DemoPrefix + "DRV-001", name: "ثائر خضير", type: "Driver", jobTitle: "سائق حافلة", specialization: "النقل المدرسي"),
            (code: DemoPrefix + "DRV-002", name: "فارس مهدي", type: "Driver", jobTitle: "سائق", specialization: "نقل الطلبة"),
        };

        // ids.Count doubles as the running index, giving phone indexes 500 to 531.
        var ids = new List<int>();
        foreach (var s in staff)
        {
            await using var cmd = new MySqlCommand(
                """
                INSERT INTO sch_staff
                    (StaffCode, FullName, StaffType, Phone, Status, Specialization, JobTitle, CreatedBy)
                VALUES (@code,@name,@type,@phone,'Active',@spec,@job,@u)
                ON DUPLICATE KEY UPDATE
                    FullName = VALUES(FullName),
                    StaffType = VALUES(StaffType),
                    Phone = VALUES(Phone),
                    Specialization = VALUES(Specialization),
                    JobTitle = VALUES(JobTitle);
                SELECT StaffID FROM sch_staff WHERE StaffCode = @code LIMIT 1;
                """,
                conn,
                tx);
            cmd.Parameters.AddWithValue("@code", s.code);
            cmd.Parameters.AddWithValue("@name", s.name);
            cmd.Parameters.AddWithValue("@type", s.type);
            cmd.Parameters.AddWithValue("@job", s.jobTitle);
            cmd.Parameters.AddWithValue("@spec", s.specialization);
            // Starting at 500 keeps staff phone indexes apart from guardian indexes, which follow
            // the student counter from 1 to 115.
            cmd.Parameters.AddWithValue("@phone", IraqiPhone(500 + ids.Count));
            cmd.Parameters.AddWithValue("@u", userId);
            var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            ids.Add(id);
            // A new account is inserted for every staff row, including one that the upsert only
            // updated.
            await EnsureStaffAccountAsync(conn, tx, id, s.code, s.name, s.type, userId);
        }
        return ids;
    }

    /// <summary>
    /// Creates 115 students across the fourteen classes in a fixed, repeatable pattern. Each gets a
    /// guardian, possibly shared with siblings, a ledger account and an enrolment in the given
    /// year. Returns the number created.
    /// </summary>
    private static async Task<int> SeedStudentsAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int userId,
        int academicYearId,
        AcademicStructure structure)
    {
        // Counts per class add up to 115; a class key missing from the structure is skipped.
        var classMix = new[]
        {
            (key: "G01-A", count: 10),
            (key: "G01-B", count: 8),
            (key: "G02-A", count: 10),
            (key: "G02-B", count: 8),
            (key: "G03-A", count: 10),
            (key: "G04-A", count: 8),
            (key: "G05-A", count: 8),
            (key: "G06-A", count: 8),
            (key: "G07-A", count: 8),
            (key: "G08-A", count: 8),
            (key: "G09-A", count: 8),
            (key: "G10-A", count: 7),
            (key: "G11-A", count: 7),
            (key: "G12-A", count: 7),
        };

        // Years below grade 1, used for the birth year.
        var gradeOffset = new Dictionary<string, int>
        {
            ["G01"] = 0, ["G02"] = 1, ["G03"] = 2, ["G04"] = 3,
            ["G05"] = 4, ["G06"] = 5, ["G07"] = 6, ["G08"] = 7,
            ["G09"] = 8, ["G10"] = 9, ["G11"] = 10, ["G12"] = 11
        };

        // Birth years count back from the school year's start: September or later uses the current
        // calendar year, earlier months the previous one.
        var schoolYearStart = DateTime.Today.Month >= 9
            ? DateTime.Today.Year
            : DateTime.Today.Year - 1;

        var maleNames = new[] { "علي", "حسين", "عمار", "محمد", "حيدر", "أحمد", "باسم", "أيمن", "مؤمل", "ثائر", "سلمان", "رائد", "وسام", "نور", "عادل", "ياسر", "كريم", "فارس", "زيد", "طارق", "عقيل", "سجاد", "خالد", "مصطفى" };
        var femaleNames = new[] { "زينب", "فاطمة", "مريم", "سارة", "زهراء", "رسل", "سوسن", "لمى", "نبأ", "ليث", "دعاء", "مروة", "هند", "ريم", "أمل", "سمية", "تيسير", "ندى", "غفران", "إيمان", "نورا", "رؤى", "هديل", "وداد" };
        var elderNames = new[] { "علي", "مهدي", "حسين", "محمد", "كريم", "سعد", "جاسم", "عبد الله", "عبد الحسن", "فاضل", "مولود", "خضير", "عزيز", "نعيم", "سلمان", "طارق", "راضي", "عقيل", "هيثم", "رياض", "كاظم", "مسلم", "فوزي", "صادق" };
        var familyNames = new[] { "المياحي", "العبودي", "السلطاني", "النعيمي", "الخفاجي", "الربيعي", "الدليمي", "الجبوري", "العامري", "الكعبي", "الساعدي", "الخزاعي", "الموسوي", "التميمي", "الأسدي", "الحمداني", "السامرائي", "الزبيدي", "الشمري", "العنزي", "المحمداوي", "الراشدي", "الناصري", "الجراح", "العزاوي", "البياتي" };
        var areas = new[] { "داقق", "العبارة", "الكوت", "السنية", "الزهراوي", "الحسينية", "الصوفية", "حي المعلمين", "حي العسكري", "حي التدريب", "حي الشهداء", "حي السكك", "النخيل", "المساكن", "حي العروبة" };

        var studentCount = 0;
        var globalCounter = 1;
        // Families created so far. The names set records given names already used within a family,
        // so siblings get distinct first names.
        var families = new List<(int id, string father, string family, string area, HashSet<string> names)>();

        foreach (var mix in classMix)
        {
            if (!structure.ClassIds.ContainsKey(mix.key)) continue;
            var classId = structure.ClassIds[mix.key];
            var sectionId = structure.SectionIds[mix.key];
            var gradeCode = mix.key[..mix.key.IndexOf('-')];

            for (var i = 0; i < mix.count; i++)
            {
                // Even counters are male and odd ones female, so gender alternates student by
                // student.
                var isMale = globalCounter % 2 == 0;
                (int id, string father, string family, string area, HashSet<string> names) fam;
                // Every fourth student, once two families exist, joins an existing family instead
                // of creating one. For example, counter 4 with three families picks families[4 %
                // 3] = families[1].
                if (families.Count >= 2 && globalCounter % 4 == 0)
                {
                    fam = families[globalCounter % families.Count];
                }
                else
                {
                    // Family attributes are picked with different strides over the name arrays, so
                    // consecutive families differ. For example, the third family (fIdx 2) uses
                    // father index 14, elder 22, family 0 and area 10.
                    var fIdx = families.Count;
                    var father = maleNames[(fIdx * 7) % maleNames.Length];
                    var elder = elderNames[(fIdx * 11) % elderNames.Length];
                    var family = familyNames[(fIdx * 13) % familyNames.Length];
                    var area = areas[(fIdx * 5) % areas.Length];
                    var guardianId = await CreateGuardianAsync(conn, tx, userId, globalCounter, father, elder, family, area);
                    fam = (guardianId, father, family, area, new HashSet<string>());
                    families.Add(fam);
                }

                // Candidate first names start at counter × 17 and step forward until the name
                // differs from the father's and from siblings' names.
                var given = isMale ? maleNames : femaleNames;
                var idx = globalCounter * 17;
                var firstName = given[idx % given.Length];
                while (fam.names.Contains(firstName) || firstName == fam.father)
                    firstName = given[++idx % given.Length];

                fam.names.Add(firstName);
                var fullName = $"{firstName} {fam.father} {fam.family}";
                var demoCode = $"{DemoPrefix}{globalCounter:D4}";
                // Example: for start year Y, a G03 student gets birth year Y − 6 − 2 = Y − 8.
                // Month and day cycle through 1–12 and 1–28, which keeps every date valid.
                var dobYear = schoolYearStart - 6 - gradeOffset[gradeCode];

                await using var cmd = new MySqlCommand(
                    """
                    INSERT INTO sch_students
                    (StudentCode, FullName, FullNameNormalized, BirthCertificateCodeNormalized,
                     Gender, DateOfBirth, Address, CreatedBy)
                    VALUES (@code, @name, @nameNorm, @certNorm, @gender, @dob, @addr, @u)
                    ON DUPLICATE KEY UPDATE
                        FullName = VALUES(FullName),
                        FullNameNormalized = VALUES(FullNameNormalized),
                        BirthCertificateCodeNormalized = VALUES(BirthCertificateCodeNormalized),
                        Gender = VALUES(Gender),
                        DateOfBirth = VALUES(DateOfBirth),
                        Address = VALUES(Address);
                    SELECT StudentID FROM sch_students WHERE StudentCode = @code LIMIT 1;
                    """,
                    conn,
                    tx);
                cmd.Parameters.AddWithValue("@code", demoCode);
                cmd.Parameters.AddWithValue("@name", fullName);
                cmd.Parameters.AddWithValue("@nameNorm", StudentService.NormalizeArabicText(fullName));
                cmd.Parameters.AddWithValue("@certNorm", StudentService.NormalizeArabicText(demoCode));
                cmd.Parameters.AddWithValue("@gender", isMale ? "ذكر" : "أنثى");
                // Counter 13 gives month 2 and day 14.
                cmd.Parameters.AddWithValue("@dob", new DateTime(dobYear, (1 + globalCounter % 12), (1 + globalCounter % 28)));
                cmd.Parameters.AddWithValue("@addr", DemoPrefix + fam.area);
                cmd.Parameters.AddWithValue("@u", userId);
                var result = await cmd.ExecuteScalarAsync();
                var studentId = Convert.ToInt32(result);
                // The account is created after the insert because it needs the new StudentID and
                // writes the account id back onto the student.
                await EnsureStudentAccountAsync(conn, tx, studentId, demoCode, fullName, userId);

                // The guardian row points to the latest student linked to it, so a shared family's
                // guardian ends up on its last child.
                await using var guardianLink = new MySqlCommand(
                    "UPDATE sch_guardians SET StudentID = @sid WHERE GuardianID = @gid",
                    conn,
                    tx);
                guardianLink.Parameters.AddWithValue("@sid", studentId);
                guardianLink.Parameters.AddWithValue("@gid", fam.id);
                await guardianLink.ExecuteNonQueryAsync();

                // The upsert on re-enrolment touches only CreatedBy and leaves class and section
                // as they were.
                await using var link = new MySqlCommand(
                    """
                    INSERT INTO sch_student_academic
                        (StudentID, AcademicYearID, ClassID, SectionID, EnrollmentDate, CreatedBy)
                    VALUES (@sid, @y, @c, @s, CURRENT_DATE, @u)
                    ON DUPLICATE KEY UPDATE CreatedBy = @u;
                    """,
                    conn,
                    tx);
                link.Parameters.AddWithValue("@sid", studentId);
                link.Parameters.AddWithValue("@y", academicYearId);
                link.Parameters.AddWithValue("@c", classId);
                link.Parameters.AddWithValue("@s", sectionId);
                link.Parameters.AddWithValue("@u", userId);
                await link.ExecuteNonQueryAsync();

                globalCounter++;
                studentCount++;
            }
        }

        return studentCount;
    }

    /// <summary>
    /// Inserts one guardian with relation 'Father' and code DEMO-P- plus the four-digit index, and
    /// returns its new id. Occupation cycles through eleven labels by index.
    /// </summary>
    private static async Task<int> CreateGuardianAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int userId,
        int idx,
        string father,
        string elder,
        string family,
        string area)
    {
        // The index is the student counter, so a guardian's code matches the first student that
        // created the family. Example: counter 7 gives DEMO-P-0007.
        var demoCode = $"{DemoPrefix}P-{idx:D4}";
        var occupations = new[] { "معلم", "موظف", "عامل", "تجارة", "سائق", "فني", "موظف حكومي", "مزارع", "بائع", "مقاول", "بستاني" };
        var phone = IraqiPhone(idx);

        await using var cmd = new MySqlCommand(
            """
            INSERT INTO sch_guardians
                (GuardianName, GuardianCode, Phone, RelationType, Occupation, Address, CreatedBy)
            VALUES (@name, @code, @phone, 'Father', @occ, @addr, @u);
            SELECT LAST_INSERT_ID();
            """,
            conn,
            tx);
        cmd.Parameters.AddWithValue("@code", demoCode);
        cmd.Parameters.AddWithValue("@name", father + " " + elder + " " + family);
        cmd.Parameters.AddWithValue("@phone", phone);
        cmd.Parameters.AddWithValue("@occ", occupations[idx % occupations.Length]);
        cmd.Parameters.AddWithValue("@addr", DemoPrefix + area);
        cmd.Parameters.AddWithValue("@u", userId);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Builds a deterministic 11-character phone string: one of ten 4-digit prefixes chosen by idx
    /// mod 10, followed by seven digits.
    /// </summary>
    private static string IraqiPhone(int idx)
    {
        var prefixes = new[] { "0770", "0780", "0750", "0790", "0771", "0781", "0751", "0761", "0772", "0791" };
        // The modulo and offset keep the number within 1000000..9999999, always seven digits.
        // Example: idx 1 gives (104729 + 1234567) % 9000000 + 1000000 = 2339296, with prefix index
        // 1.
        var number = (idx * 104729L + 1234567L) % 9000000 + 1000000;
        return prefixes[idx % prefixes.Length] + number.ToString("0000000");
    }

    /// <summary>
    /// Returns the fee item coded TUIT, creating it if absent. This item has no DEMO- code and is
    /// not removed by clearing.
    /// </summary>
    private static async Task<int> EnsureFeeItemAsync(MySqlConnection conn, MySqlTransaction tx, int userId)
    {
        await using var cmd = new MySqlCommand(
            "SELECT FeeItemID FROM sch_expense_items WHERE FeeItemCode = 'TUIT' LIMIT 1", conn, tx);
        var r = await cmd.ExecuteScalarAsync();
        if (r != null && r is not DBNull) return Convert.ToInt32(r);

        await using var create = new MySqlCommand(
            """
            INSERT INTO sch_expense_items (FeeItemCode, FeeItemName, IsActive, CreatedBy)
            VALUES ('TUIT', 'رسوم دراسية', 1, @u);
            SELECT LAST_INSERT_ID();
            """,
            conn,
            tx);
        create.Parameters.AddWithValue("@u", userId);
        return Convert.ToInt32(await create.ExecuteScalarAsync());
    }

    /// <summary>
    /// Prefers the currency flagged as base, then the lowest CurrencyID. If the table is empty,
    /// ExecuteScalar returns null and the id falls back to 1.
    /// </summary>
    private static async Task<int> GetBaseCurrencyIdAsync(MySqlConnection conn, MySqlTransaction tx)
    {
        await using var cmd = new MySqlCommand(
            "SELECT CurrencyID FROM sch_currencies WHERE IsBase = 1 LIMIT 1", conn, tx);
        var r = await cmd.ExecuteScalarAsync();
        if (r != null && r is not DBNull) return Convert.ToInt32(r);

        await using var fallback = new MySqlCommand(
            "SELECT CurrencyID FROM sch_currencies ORDER BY CurrencyID LIMIT 1", conn, tx);
        return Convert.ToInt32(await fallback.ExecuteScalarAsync() ?? 1);
    }

    /// <summary>
    /// Looks for a ledger account in three passes of loosening filters and returns 0 when the books
    /// table is empty. A result of 0 makes contract seeding skip every receipt.
    /// </summary>
    private static async Task<int> GetCashAccountIdAsync(MySqlConnection conn, MySqlTransaction tx)
    {
        await using var cmd = new MySqlCommand(
            "SELECT IHID FROM sch_books WHERE IHType = 1 AND IHAdditionType = 1 LIMIT 1", conn, tx);
        var r = await cmd.ExecuteScalarAsync();
        if (r != null && r is not DBNull) return Convert.ToInt32(r);

        await using var fallback = new MySqlCommand(
            "SELECT IHID FROM sch_books WHERE IHAdditionType = 1 ORDER BY IHID LIMIT 1", conn, tx);
        r = await fallback.ExecuteScalarAsync();
        if (r != null && r is not DBNull) return Convert.ToInt32(r);

        await using var any = new MySqlCommand("SELECT IHID FROM sch_books ORDER BY IHID LIMIT 1", conn, tx);
        return Convert.ToInt32(await any.ExecuteScalarAsync() ?? 0);
    }

    /// <summary>
    /// For each sample student enrolled in the year, creates a contract, an optional accrual entry
    /// and three installments, and posts receipts for the paid part. Any student lacking the
    /// accounts an accrual needs aborts the whole seed.
    /// </summary>
    private async Task SeedContractsAndInstallmentsAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int userId,
        int academicYearId,
        int feeItemId,
        int currencyId,
        int cashAccId,
        int fiscalYearId)
    {
        // The account credited by accrual entries comes from the student-receivable rule, or from
        // code 1215 when no rule is wired. It is null if neither resolves.
        var revenueAccountId = await GetAccountIdByRuleOrCodeAsync(
            conn,
            tx,
            AccountingRuleCodes.StudentReceivableAccount,
            "1215");
        // The revenue policy decides whether contracts need accrual entries; the same policy code
        // is stored on each contract.
        var revenuePolicy = await FeeContractAccrualService.GetRevenuePolicyAsync(conn, tx);
        var postAccruals = FeeContractAccrualService.RequiresAccrualEntry(revenuePolicy);
        var costCenterId = await DefaultCostCenterResolver.ResolveAsync(conn, tx, null, userId);

        // Ordering by StudentID makes idx follow insertion order, so the fee and payment patterns
        // below are repeatable.
        await using var listCmd = new MySqlCommand(
            """
            SELECT c.GradeID, s.StudentID, s.AccountID
            FROM sch_students s
            JOIN sch_student_academic sa ON sa.StudentID = s.StudentID
            JOIN sch_classes c ON c.ClassID = sa.ClassID
            WHERE s.StudentCode LIKE 'DEMO-%' AND sa.AcademicYearID = @y
            ORDER BY s.StudentID
            """,
            conn, tx);
        listCmd.Parameters.AddWithValue("@y", academicYearId);
        var studentList = new List<(int GradeId, int StudentId, int? AccountId)>();
        await using (var rdr = await listCmd.ExecuteReaderAsync())
        {
            while (await rdr.ReadAsync())
                studentList.Add((rdr.GetInt32("GradeID"),
                                 rdr.GetInt32("StudentID"),
                                 rdr.IsDBNull(rdr.GetOrdinal("AccountID")) ? null : rdr.GetInt32("AccountID")));
        }

        var receiptCounter = 0;
        var accrualCounter = 0;
        // idx drives fee size and payment status, cycling with periods of 4 and 3.
        for (var idx = 0; idx < studentList.Count; idx++)
        {
            var (gradeId, sid, accId) = studentList[idx];
            // Totals cycle 300000, 350000, 400000, 450000. The last installment absorbs rounding
            // so the three sum exactly. Example: 350000 / 3 rounds to 116667, so the third
            // installment is 350000 − 233334 = 116666.
            var feeTotal = 300000m + (idx % 4) * 50000m;
            var instAmt1 = Math.Round(feeTotal / 3m, 0);
            var instAmt3 = feeTotal - instAmt1 * 2m;

            // The contract code DEMO-C-<StudentID> ties the contract to clearing's pattern.
            await using var contract = new MySqlCommand(
                """
                INSERT INTO sch_contracts
                    (ContractCode, StudentID, GradeID, AcademicYearID, CurrencyID,
                     TotalAmount, RevenuePolicyCode, ContractDate, Status, CreatedBy)
                VALUES (CONCAT('DEMO-C-', @sid),@sid,@g,@year,@curr,@t,@policy,CURRENT_DATE,'Active',@u);
                SELECT LAST_INSERT_ID();
                """,
                conn,
                tx);
            contract.Parameters.AddWithValue("@sid", sid);
            contract.Parameters.AddWithValue("@g", gradeId);
            contract.Parameters.AddWithValue("@year", academicYearId);
            contract.Parameters.AddWithValue("@curr", currencyId);
            contract.Parameters.AddWithValue("@t", feeTotal);
            contract.Parameters.AddWithValue("@policy", revenuePolicy);
            contract.Parameters.AddWithValue("@u", userId);
            var contractId = Convert.ToInt32(await contract.ExecuteScalarAsync());

            // When accruals are required, a missing student account, receivable account or fiscal
            // year throws. The message lists which of the three are missing, and the seed rolls
            // back.
            if (postAccruals && (!accId.HasValue || !revenueAccountId.HasValue || fiscalYearId <= 0))
            {
                throw new InvalidOperationException(
                    "تعذر ترحيل استحقاق العقود التجريبية: "
                    + (accId.HasValue ? string.Empty : $"الطالب رقم {sid} ليس له حساب. ")
                    + (!revenueAccountId.HasValue ? "حساب الإيراد غير معرّف. " : string.Empty)
                    + (fiscalYearId <= 0 ? "لا توجد سنة مالية حالية. " : string.Empty)
                    + "أكمل الإعداد ثم أعد المحاولة.");
            }

            if (postAccruals)
            {
                accrualCounter++;
                // Each accrual draws the next number from the shared RegNo sequence; its
                // DEMO-AC-nnnn receipt number lets clearing find it.
                var regNo = await AppSequence.NextLongAsync(conn, tx, "RegNo");
                var regCode = $"{DemoPrefix}AC-{accrualCounter:D4}";
                await using var reg = new MySqlCommand(
                    """
                    INSERT INTO sch_regs
                        (RegNo, ReceiptNumber, RegType, RegDate, CenterID, Narration, CurrencyID, FiscalYearID, ContractID, CreatedBy)
                    VALUES (@regNo, @code, 'RevenueAccrual', CURRENT_DATE, @center, @n, @curr, @fy, @contract, @u);
                    SELECT LAST_INSERT_ID();
                    """,
                    conn,
                    tx);
                reg.Parameters.AddWithValue("@center", (object?)costCenterId ?? DBNull.Value);
                reg.Parameters.AddWithValue("@regNo", regNo);
                reg.Parameters.AddWithValue("@code", regCode);
                reg.Parameters.AddWithValue("@n", $"استحقاق عقد DEMO: {contractId} | 2026-06 | 10/1 أشهر");
                reg.Parameters.AddWithValue("@curr", currencyId);
                reg.Parameters.AddWithValue("@u", userId);
                reg.Parameters.AddWithValue("@fy", fiscalYearId);
                reg.Parameters.AddWithValue("@contract", contractId);
                var regHeadId = Convert.ToInt32(await reg.ExecuteScalarAsync());

                // Two lines balance the accrual: the student account is debited and the resolved
                // account credited with the full contract total.
                await InsertDemoRegLineAsync(conn, tx, regHeadId, accId.Value, feeTotal, 0m, currencyId, 1, $"قيمة عقد DEMO-{contractId}", costCenterId);
                await InsertDemoRegLineAsync(conn, tx, regHeadId, revenueAccountId.Value, 0m, feeTotal, currencyId, 2, $"إيراد عقد DEMO-{contractId}", costCenterId);
            }

            // Three installments per contract, with terms 1 and 2 carrying the rounded third and
            // term 3 the remainder.
            for (var term = 1; term <= 3; term++)
            {
                // Due dates fall one to three months before today: term 1 at −3, term 2 at −2 and
                // term 3 at −1. Because each is earlier than today, every stored installment
                // status comes out as Overdue.
                var due = DateTime.Today.AddMonths(term - 4);
                // Terms 1 and 2 follow idx % 3 and idx % 4; term 3 is always Unpaid. Example: idx
                // 1 gives Partial for both of the first two terms.
                var status = term == 1 ? GetStatus1(idx) : term == 2 ? GetStatus2(idx) : "Unpaid";
                var amt = term == 3 ? instAmt3 : instAmt1;
                // Only Paid and Partial yield a payment; the Overdue label from term 1's pattern
                // pays nothing. Example: a Partial 116667 installment pays Math.Round(58333.5) =
                // 58334, since half-way values round to even.
                var bal = status == "Paid" ? amt : status == "Partial" ? Math.Round(amt * 0.5m, 0) : 0m;
                var installmentStatus = due.Date < DateTime.Today ? "Overdue" : "Unpaid";

                await using var insCmd = new MySqlCommand(
                    """
                    INSERT INTO sch_fee_installments
                        (ContractID, StudentID, FeeItemID, InstallmentTermNo,
                         DueDate, Amount, Status, CreatedBy)
                    VALUES (@c,@sid,@f,@no,@d,@a,@st,@u);
                    SELECT LAST_INSERT_ID();
                    """,
                    conn,
                    tx);
                insCmd.Parameters.AddWithValue("@c", contractId);
                insCmd.Parameters.AddWithValue("@sid", sid);
                insCmd.Parameters.AddWithValue("@f", feeItemId);
                insCmd.Parameters.AddWithValue("@no", term);
                insCmd.Parameters.AddWithValue("@d", due.Date);
                insCmd.Parameters.AddWithValue("@a", amt);
                insCmd.Parameters.AddWithValue("@st", installmentStatus);
                insCmd.Parameters.AddWithValue("@u", userId);
                var instId = Convert.ToInt32(await insCmd.ExecuteScalarAsync());

                // A receipt needs a positive payment, a cash account and a fiscal year. If any is
                // missing, installments stay unpaid without raising an error.
                if (bal > 0 && cashAccId > 0 && fiscalYearId > 0)
                {
                    receiptCounter++;
                    var receiptNumber = $"{DemoPrefix}RV-{receiptCounter:D4}";
                    var allocations = new List<ReceiptAllocationRequest>
                    {
                        new(instId, bal),
                    };
                    // Receipt dates spread over the last 0–59 days by counter.
                    var receiptDate = DateTime.Today.AddDays(-(receiptCounter % 60));
                    var createReq = new CreateReceiptRequest(
                        receiptDate,
                        sid,
                        cashAccId,
                        null,
                        currencyId,
                        1m,
                        "تجريبي — دفعة قسط " + receiptNumber,
                        receiptNumber,
                        allocations,
                        null,
                        false,
                        0m,
                        null);

                    // The receipt is created through the shared service inside this transaction,
                    // with one allocation covering the paid amount of this installment.
                    var regId = await _receiptVoucherService.CreateCoreAsync(
                        conn,
                        tx,
                        createReq,
                        userId,
                        null);

                    // The reg is stamped afterwards with DEMO-RV and DEMO-RF numbers, whatever the
                    // service stored, so the DEMO- patterns in clearing match it.
                    await using var tag = new MySqlCommand(
                        "UPDATE sch_regs SET ReceiptNumber = @rn, ReferenceNo = @ref WHERE RegID = @id",
                        conn,
                        tx);
                    tag.Parameters.AddWithValue("@rn", receiptNumber);
                    tag.Parameters.AddWithValue("@ref", $"{DemoPrefix}RF-{receiptCounter:D4}");
                    tag.Parameters.AddWithValue("@id", regId);
                    await tag.ExecuteNonQueryAsync();
                }
            }
        }
    }

    /// <summary>
    /// Inserts one ledger line on a reg; a null cost center is written as DBNull. The caller must
    /// pair debits and credits itself.
    /// </summary>
    private static async Task InsertDemoRegLineAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int regHeadId,
        int accId,
        decimal dr,
        decimal cr,
        int currId,
        int lineNo,
        string notes,
        int? centerId = null)
    {
        await using var cmd = new MySqlCommand(
            """
            INSERT INTO sch_entries
            (CenterID, RegID, IHID, Narration, CurrencyID, Debit, Credit, EntryNo)
            VALUES (@center,@reg,@acc,@n,@curr,@dr,@cr,@no)
            """,
            conn,
            tx);
        cmd.Parameters.AddWithValue("@center", (object?)centerId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@reg", regHeadId);
        cmd.Parameters.AddWithValue("@acc", accId);
        cmd.Parameters.AddWithValue("@n", notes);
        cmd.Parameters.AddWithValue("@curr", currId);
        cmd.Parameters.AddWithValue("@dr", dr);
        cmd.Parameters.AddWithValue("@cr", cr);
        cmd.Parameters.AddWithValue("@no", lineNo);
        await cmd.ExecuteNonQueryAsync();
    }

    // Prefers the account wired to the accounting rule; falls back to the account code.
    private static async Task<int?> GetAccountIdByRuleOrCodeAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        string ruleKey,
        string fallbackCode)
    {
        await using var cmd = new MySqlCommand(AccountSql.CanonicalRule, conn, tx);
        cmd.Parameters.AddWithValue("@key", ruleKey);
        var value = await cmd.ExecuteScalarAsync();
        if (value is not null && value is not DBNull)
        {
            return Convert.ToInt32(value);
        }

        await using var fallback = new MySqlCommand(AccountSql.IdByCode, conn, tx);
        fallback.Parameters.AddWithValue("@c", fallbackCode);
        value = await fallback.ExecuteScalarAsync();
        // Returns null when neither the rule nor the fallback code finds an account.
        return value is not null and not DBNull ? Convert.ToInt32(value) : null;
    }

    /// <summary>
    /// Payment patterns for terms 1 and 2. Term 1 cycles Paid, Partial, Overdue by idx % 3; term 2
    /// cycles Paid, Partial, Unpaid, Unpaid by idx % 4.
    /// </summary>
    private static string GetStatus1(int idx) => (idx % 3) switch { 0 => "Paid", 1 => "Partial", _ => "Overdue" };
    private static string GetStatus2(int idx) => (idx % 4) switch { 0 => "Paid", 1 => "Partial", _ => "Unpaid" };

    /// <summary>
    /// Upserts the seed marker with the student count and the acting user. On an existing key it
    /// also bumps UpdatedAt, which the status query reads back.
    /// </summary>
    private static async Task SetSeedStatusAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int count,
        int userId)
    {
        // The key is embedded as a literal through interpolation; only the count and user are
        // bound as parameters.
        await using var cmd = new MySqlCommand(
            $"""
            INSERT INTO sch_system_settings (SettingKey, SettingValue, UpdatedBy)
            VALUES ('{DemoSettingKey}', @v, @u)
            ON DUPLICATE KEY UPDATE SettingValue = VALUES(SettingValue), UpdatedBy = VALUES(UpdatedBy), UpdatedAt = CURRENT_TIMESTAMP
            """,
            conn,
            tx);
        cmd.Parameters.AddWithValue("@v", count.ToString());
        cmd.Parameters.AddWithValue("@u", userId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// SQL predicate, true when the given reg has any entry on a real party account. The column
    /// expression is inserted verbatim.
    /// </summary>
    private static string RealPartyEntryLine(string headId)
        => $"EXISTS (SELECT 1 FROM sch_entries RPE WHERE RPE.RegID = {headId} AND RPE.IHID IN {RealPartyAccounts})";

    /// <summary>
    /// SQL predicate, true when the given voucher has any allocation to a real party account.
    /// </summary>
    private static string RealPartyVoucherLine(string shId)
        => $"EXISTS (SELECT 1 FROM sch_receipt_voucher_allocations RPV WHERE RPV.ReceiptRegID = {shId} AND RPV.PartyAccountID IN {RealPartyAccounts})";

    /// <summary>
    /// Returns the receipt numbers of DEMO- documents that touch both sample and real parties,
    /// through ledger entries or through voucher allocations. An empty list means clearing can
    /// proceed.
    /// </summary>
    internal static async Task<List<string>> FindMixedDemoDocumentsAsync(
        MySqlConnection conn,
        MySqlTransaction tx)
    {
        // UNION drops a number that both branches return, so each mixed document is listed once.
        var sql = $@"SELECT R.ReceiptNumber FROM sch_regs R
WHERE R.ReceiptNumber LIKE 'DEMO-%'
  AND EXISTS (SELECT 1 FROM sch_entries DE WHERE DE.RegID = R.RegID AND DE.IHID IN {DemoPartyAccounts})
  AND {RealPartyEntryLine("R.RegID")}
UNION
SELECT V.ReceiptNumber FROM sch_regs V
WHERE V.ReceiptNumber LIKE 'DEMO-%'
  AND EXISTS (SELECT 1 FROM sch_receipt_voucher_allocations DA WHERE DA.ReceiptRegID = V.RegID AND DA.PartyAccountID IN {DemoPartyAccounts})
  AND {RealPartyVoucherLine("V.RegID")}
ORDER BY ReceiptNumber";

        var receiptNumbers = new List<string>();
        await using var cmd = new MySqlCommand(sql, conn, tx);
        await using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) receiptNumbers.Add(rdr.GetString(0));
        return receiptNumbers;
    }

    /// <summary>
    /// Runs one statement on the transaction with optional named parameters, binding null values as
    /// DBNull.
    /// </summary>
    private static async Task ExecAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        string sql,
        params (string name, object? value)[] parameters)
    {
        await using var cmd = new MySqlCommand(sql, conn, tx);
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Inserts a party account for a student under the books row coded 1211 and stores its id on
    /// the student. It throws when that parent is absent or when its four-digit suffix range is
    /// used up.
    /// </summary>
    private static async Task EnsureStudentAccountAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int studentId,
        string studentCode,
        string fullName,
        int userId)
    {
        // Only the parent's id, code, level and category are kept; the type columns are read and
        // discarded.
        await using var command = new MySqlCommand(
            """
            SELECT IHID, IHNO, IHLevel, IHType, IHAdditionType, CatID
            FROM sch_books
            WHERE IHNO = '1211'
            LIMIT 1
            """,
            conn,
            tx);
        int parentAccountId = 0;
        var parentAccountCode = string.Empty;
        int parentAccLevel = 0;
        int? parentAccountCatID = null;

        await using (var reader = await command.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                parentAccountId = reader.GetInt32(0);
                parentAccountCode = reader.GetString(1);
                parentAccLevel = reader.GetInt32(2);
                _ = reader.GetString(3);
                _ = reader.GetInt32(4);
                parentAccountCatID = reader.IsDBNull(5) ? null : reader.GetInt32(5);
            }
            else
            {
                throw new InvalidOperationException("الحساب الأصلي لحسابات الطلبة غير موجود.");
            }
        }

        // The next suffix is the largest numeric tail among the parent's children plus one, or 1
        // when there are none. Example: children 12110001 and 12110002 give 3.
        await using var codeCmd = new MySqlCommand(
            """
            SELECT COALESCE(MAX(CAST(SUBSTRING(IHNO, CHAR_LENGTH(@pc) + 1) AS UNSIGNED)), 0) + 1
            FROM sch_books
            WHERE IHLinkID = @pid AND IHNO LIKE CONCAT(@pc, '%')
            """,
            conn,
            tx);
        codeCmd.Parameters.AddWithValue("@pc", parentAccountCode);
        codeCmd.Parameters.AddWithValue("@pid", parentAccountId);
        var nextId = Convert.ToInt32(await codeCmd.ExecuteScalarAsync());
        // Suffixes are written as four digits, so 9999 children is the ceiling.
        if (nextId > 9999)
            throw new InvalidOperationException("وصل النظام للحد الأقصى لتسلسل أكواد الطلبة تحت هذا الحساب الأصلي.");

        // Example: parent 1211 and suffix 3 give account code 12110003.
        var newAccountCode = parentAccountCode + nextId.ToString("D4");
        // This name format, ending in " - " plus the student code, is what clearing matches to
        // delete student accounts.
        var accountName = "حساب الطالب: " + fullName.Trim() + " - " + studentCode;

        await using var insertAccount = new MySqlCommand(
            """
            INSERT INTO sch_books
            (IHNO, IHLevel, IHName, IHLinkID, IHType, IHAdditionType, CatID, Notes,
             IsActive, DisableLayers, IsSystem, IsParty, NumberOfLayers, DepNo, CenterNo, IsLoanable)
            VALUES (@hhno, @level, @name, @link, 1, 1, @catId, @n,
                    1, 0, 0, 1, 0, 0, 0, 0);
            SELECT LAST_INSERT_ID();
            """,
            conn,
            tx);
        insertAccount.Parameters.AddWithValue("@hhno", newAccountCode);
        insertAccount.Parameters.AddWithValue("@level", parentAccLevel + 1);
        insertAccount.Parameters.AddWithValue("@name", accountName);
        insertAccount.Parameters.AddWithValue("@link", parentAccountId);
        insertAccount.Parameters.AddWithValue("@catId", parentAccountCatID == null ? DBNull.Value : parentAccountCatID);
        insertAccount.Parameters.AddWithValue("@n", "حساب تجريبي للطالب " + studentCode);

        // The account is a party account one level below its parent. Type and addition type are
        // both fixed at 1 rather than copied from the parent.
        var accountId = Convert.ToInt32(await insertAccount.ExecuteScalarAsync());

        await using var updateStudent = new MySqlCommand(
            "UPDATE sch_students SET AccountID = @accountId WHERE StudentID = @studentId",
            conn,
            tx);
        updateStudent.Parameters.AddWithValue("@accountId", accountId);
        updateStudent.Parameters.AddWithValue("@studentId", studentId);
        await updateStudent.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Inserts a party account for a staff member under a parent chosen by staff type and stores
    /// its id on the staff row. Suffix numbering and its 9999 limit work as for students.
    /// </summary>
    private static async Task EnsureStaffAccountAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int staffId,
        string staffCode,
        string fullName,
        string staffType,
        int userId)
    {
        // Teacher, Administrative and Driver have their own parents. Principal, Assistant, Worker,
        // Librarian and any other type fall to 2314.
        string parentCode = staffType switch
        {
            "Teacher" => "2311",
            "Administrative" => "2312",
            "Driver" => "2313",
            _ => "2314"
        };

        await using var command = new MySqlCommand(
            """
            SELECT IHID, IHNO, IHLevel, IHType, IHAdditionType, CatID
            FROM sch_books
            WHERE IHNO = @pc
            LIMIT 1
            """,
            conn,
            tx);
        command.Parameters.AddWithValue("@pc", parentCode);
        int parentAccountId = 0;
        var parentAccountCode = string.Empty;
        int parentAccLevel = 0;
        var parentAccountType = string.Empty;
        int parentDMType = 0;
        int? parentAccountCatID = null;

        await using (var reader = await command.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                parentAccountId = reader.GetInt32(0);
                parentAccountCode = reader.GetString(1);
                parentAccLevel = reader.GetInt32(2);
                parentAccountType = reader.GetString(3);
                parentDMType = reader.GetInt32(4);
                parentAccountCatID = reader.IsDBNull(5) ? null : reader.GetInt32(5);
            }
            else
            {
                throw new InvalidOperationException("الحساب الأصلي للموظفين غير موجود.");
            }
        }

        // Same suffix search as for students, scoped to this parent's children.
        await using var codeCmd = new MySqlCommand(
            """
            SELECT COALESCE(MAX(CAST(SUBSTRING(IHNO, CHAR_LENGTH(@pc) + 1) AS UNSIGNED)), 0) + 1
            FROM sch_books
            WHERE IHLinkID = @pid AND IHNO LIKE CONCAT(@pc, '%')
            """,
            conn,
            tx);
        codeCmd.Parameters.AddWithValue("@pc", parentAccountCode);
        codeCmd.Parameters.AddWithValue("@pid", parentAccountId);
        var nextId = Convert.ToInt32(await codeCmd.ExecuteScalarAsync());
        if (nextId > 9999)
            throw new InvalidOperationException("وصل النظام للحد الأقصى لتسلسل أكواد الموظفين تحت هذا الحساب الأصلي.");

        var newAccountCode = parentAccountCode + nextId.ToString("D4");
        var typePrefix = staffType switch
        {
            "Teacher" => "معلم",
            "Administrative" => "إداري",
            "Driver" => "سائق",
            _ => "موظف"
        };
        // Example: a teacher with code DEMO-TCH-001 gets a name ending " - DEMO-TCH-001". The
        // hyphen after TCH is what clearing's second account-name pattern needs.
        var accountName = typePrefix + " - " + fullName.Trim() + " - " + staffCode;

        await using var insertAccount = new MySqlCommand(
            """
            INSERT INTO sch_books
            (IHNO, IHLevel, IHName, IHLinkID, IHType, IHAdditionType, CatID, Notes,
             IsActive, DisableLayers, IsSystem, IsParty, NumberOfLayers, DepNo, CenterNo, IsLoanable)
            VALUES (@hhno, @level, @name, @link, @type, @dmType, @catId, @n,
                    1, 0, 0, 1, 0, 0, 0, 0);
            SELECT LAST_INSERT_ID();
            """,
            conn,
            tx);
        insertAccount.Parameters.AddWithValue("@hhno", newAccountCode);
        insertAccount.Parameters.AddWithValue("@level", parentAccLevel + 1);
        insertAccount.Parameters.AddWithValue("@name", accountName);
        insertAccount.Parameters.AddWithValue("@link", parentAccountId);
        // Unlike student accounts, staff accounts copy type and addition type from their parent.
        insertAccount.Parameters.AddWithValue("@type", parentAccountType);
        insertAccount.Parameters.AddWithValue("@dmType", parentDMType);
        insertAccount.Parameters.AddWithValue("@catId", parentAccountCatID == null ? DBNull.Value : parentAccountCatID);
        insertAccount.Parameters.AddWithValue("@n", "حساب تجريبي للموظف " + staffCode);

        var accountId = Convert.ToInt32(await insertAccount.ExecuteScalarAsync());

        await using var updateStaff = new MySqlCommand(
            "UPDATE sch_staff SET AccountID = @accountId WHERE StaffID = @staffId",
            conn,
            tx);
        updateStaff.Parameters.AddWithValue("@accountId", accountId);
        updateStaff.Parameters.AddWithValue("@staffId", staffId);
        await updateStaff.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Id maps built while creating the class structure. Stage and grade ids are keyed by grade
    /// code; class and section ids are keyed by class key such as "G01-A".
    /// </summary>
    private sealed record AcademicStructure(
        Dictionary<string, int> StageIds,
        Dictionary<string, int> GradeIds,
        Dictionary<string, int> ClassIds,
        Dictionary<string, int> SectionIds);
}
