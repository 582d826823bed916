/*
 * Stores and queries guardian profiles in MySQL: listing with search, loading one, creating,
 * updating and deleting, and linking or unlinking students, with optional filtering by a list of
 * allowed sections. Creating a guardian runs in one transaction that can also add a subsidiary
 * account under a parent account found in the accounting tree, and updating rewrites that
 * account's name and contact fields. Duplicate Phone1 values are blocked by normalizing the
 * number, taking a MySQL named lock on it, checking committed rows on a separate connection, and
 * only then inserting. Locks taken on a connection are tracked in a static table shared by all
 * callers and must be released with ReleasePhoneLocksAsync after commit or rollback. The public
 * static helpers run the lock, lookup and insert steps on a caller's own connection and
 * transaction, as FindOrCreateByPhoneAsync does.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

/// <summary>
/// سرویس مدیریت سرپرستان (MIS Integration).
/// </summary>
public sealed class GuardianService
{
/// <summary>
/// Connection factory; every public method opens its own connection from it, and
/// FindByNormalizedPhoneAsync opens yet another one.
/// </summary>
private readonly MelroliaConnectionFactory db;
        public GuardianService(MelroliaConnectionFactory db)
        {
            this.db = db;
        }

        /// <summary>
        /// سرچ و لود سرپرستان (نسخه تجمیع‌شده MIS).
        /// </summary>
        public async Task<IReadOnlyList<GuardianListItem>> SearchGuardiansAsync(
            string? q,
            IReadOnlyList<int>? allowedSections = null)
        {
            // An empty section list means the caller may see nothing, so the query is skipped;
            // null means no section filter at all.
            if (allowedSections is { Count: 0 }) return [];
            await using var connection = db.CreateConnection();
            await connection.OpenAsync();
            // The scope clause keeps only guardians with at least one active link to a student in
            // an allowed section, appended after the search condition.
            var scope = allowedSections is null
                ? "" 
                : " AND " + ScopeExistsSql("g.GuardianID", allowedSections);
            // Balances come from each account's row with the highest Balances_Year, and the
            // student count counts only active links (GS_Status = 1); IFNULL turns guardians with
            // no account or no links into 0. Only BalCarry is later mapped into the result.
            var sql = @"
    SELECT 
        g.GuardianID, g.FullName, g.Phone1, g.Phone2, g.RelationType, g.JobTitle, g.Address, g.AccountID, g.Notes, 
        a.Acc_AccountCode, a.Acc_AccountName, g.f_CDT, g.School_Code,
        IFNULL(b.Bal_Carry, 0) as BalCarry, IFNULL(b.Bal_Debit, 0) as BalDebit, IFNULL(b.Bal_Credit, 0) as BalCredit, 
        IFNULL(stu.LinkedStudentsCount, 0) as LinkedStudentsCount
    FROM tbl_GuardianProfiles g
    LEFT JOIN tbl_Acc_Accounts a ON a.AccountID = g.AccountID
    LEFT JOIN (
        SELECT b.AccountID, b.Bal_Carry, b.Bal_Debit, b.Bal_Credit
        FROM tbl_Acc_Balances b
        INNER JOIN (SELECT AccountID, MAX(Balances_Year) AS MaxYr FROM tbl_Acc_Balances GROUP BY AccountID) latest
            ON b.AccountID = latest.AccountID AND b.Balances_Year = latest.MaxYr
    ) b ON g.AccountID = b.AccountID
    LEFT JOIN (SELECT GuardianID, COUNT(StudentID) as LinkedStudentsCount FROM tbl_GuardianToStudent WHERE GS_Status = 1 GROUP BY GuardianID) stu ON g.GuardianID = stu.GuardianID
    WHERE (@q IS NULL
       OR g.FullName LIKE CONCAT('%', @q, '%')
       OR g.Phone1 LIKE CONCAT('%', @q, '%')
       OR g.Phone2 LIKE CONCAT('%', @q, '%')
       OR g.RelationType LIKE CONCAT('%', @q, '%')
       OR g.JobTitle LIKE CONCAT('%', @q, '%'))" + scope + @"
    ORDER BY g.GuardianID DESC;";

            await using var command = connection.CreateCommand(sql);
            // A blank or whitespace search sends NULL, which makes the @q IS NULL branch true and
            // returns every guardian in scope; otherwise the trimmed text is matched as a
            // substring of five columns.
            command.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());

            await using var reader = await command.ExecuteReaderAsync();
            var guardians = new List<GuardianListItem>();
            while (await reader.ReadAsync())
            {
                // AccountID is checked for DB NULL first, because guardians without a linked
                // account get NULL from the LEFT JOIN and map to a null AccountID. The same column
                // mapping is repeated in GetGuardianByIdAsync.
                guardians.Add(new GuardianListItem(
                    DbRows.Int(reader, "GuardianID"),
                    DbRows.Text(reader, "FullName"),
                    DbRows.Text(reader, "Phone1"),
                    DbRows.Text(reader, "Phone2"),
                    DbRows.Text(reader, "RelationType"),
                    DbRows.Text(reader, "JobTitle"),
                    DbRows.Text(reader, "Address"),
                    reader.IsDBNull(reader.GetOrdinal("AccountID")) ? null : DbRows.Int(reader, "AccountID"),
                    DbRows.Text(reader, "Acc_AccountCode"),
                    DbRows.Text(reader, "Acc_AccountName"),
                    DbRows.Text(reader, "Notes"),
                    DbRows.Decimal(reader, "BalCarry"),
                    DbRows.Int(reader, "LinkedStudentsCount")));
            }
            // Rows are ordered by GuardianID descending, so the newest guardians come first.
            return guardians;
        }

        /// <summary>
        /// Returns null when no profile has this id. The balance and count subqueries match
        /// SearchGuardiansAsync, without the debit and credit columns. The call uses its own
        /// connection, so inside another method's transaction it sees only committed data.
        /// </summary>
        public async Task<GuardianListItem?> GetGuardianByIdAsync(int id)
        {
            await using var connection = db.CreateConnection();
            await connection.OpenAsync();

            const string sql = @"
SELECT 
    g.GuardianID, g.FullName, g.Phone1, g.Phone2, g.RelationType, g.JobTitle, g.Address, g.AccountID, g.Notes,
    a.Acc_AccountCode, a.Acc_AccountName, g.f_CDT, g.School_Code,
    IFNULL(b.Bal_Carry, 0) as BalCarry,
    IFNULL(stu.LinkedStudentsCount, 0) as LinkedStudentsCount
FROM tbl_GuardianProfiles g
LEFT JOIN tbl_Acc_Accounts a ON a.AccountID = g.AccountID
LEFT JOIN (
    SELECT b.AccountID, b.Bal_Carry
    FROM tbl_Acc_Balances b
    INNER JOIN (SELECT AccountID, MAX(Balances_Year) AS MaxYr FROM tbl_Acc_Balances GROUP BY AccountID) latest
        ON b.AccountID = latest.AccountID AND b.Balances_Year = latest.MaxYr
) b ON g.AccountID = b.AccountID
LEFT JOIN (SELECT GuardianID, COUNT(StudentID) as LinkedStudentsCount FROM tbl_GuardianToStudent WHERE GS_Status = 1 GROUP BY GuardianID) stu ON g.GuardianID = stu.GuardianID
WHERE g.GuardianID = @id;";

            await using var command = connection.CreateCommand(sql);
            command.Parameters.AddWithValue("@id", id);

            await using var reader = await command.ExecuteReaderAsync();
            // The WHERE filters on the key, so at most one row is read.
            if (!await reader.ReadAsync()) return null;

            return new GuardianListItem(
                DbRows.Int(reader, "GuardianID"),
                DbRows.Text(reader, "FullName"),
                DbRows.Text(reader, "Phone1"),
                DbRows.Text(reader, "Phone2"),
                DbRows.Text(reader, "RelationType"),
                DbRows.Text(reader, "JobTitle"),
                DbRows.Text(reader, "Address"),
                reader.IsDBNull(reader.GetOrdinal("AccountID")) ? null : DbRows.Int(reader, "AccountID"),
                DbRows.Text(reader, "Acc_AccountCode"),
                DbRows.Text(reader, "Acc_AccountName"),
                DbRows.Text(reader, "Notes"),
                DbRows.Decimal(reader, "BalCarry"),
                DbRows.Int(reader, "LinkedStudentsCount"));
        }

        /// <summary>
        /// ایجاد سرپرست (همراه با زیرحساب در سند حسابداری).
        /// سرپرست حساب مستقل ندارد؛ یک زیرحساب کاربردی (از والد سند) می‌گیرد.
        /// همه در یک تراکنش انجام می‌شود تا در خطای بعد از ساخت حساب، اکانت یتیم بجا نماند.
        /// </summary>
        public async Task<GuardianListItem> CreateGuardianAsync(SaveGuardianRequest req, int userId)
        {
            // A blank name is rejected before any connection is opened.
            if (string.IsNullOrWhiteSpace(req.FullName))
                throw new InvalidOperationException("نام سرپرست الزامی است.");

            await using var connection = db.CreateConnection();
            await connection.OpenAsync();
            // The parent flag, the new account and the guardian row are committed together. A
            // failure at any later step, including the duplicate-phone check, rolls the account
            // back as well.
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                // When no parent account qualifies, the guardian is still created, with a NULL
                // AccountID.
                var guardianParent = await GetGuardianAccountParentAsync(connection, transaction);
                int? accountId = null;
                if (guardianParent is not null)
                {
                    // Generated inside the same transaction, so it counts only children that are
                    // not deleted, as read by this connection.
                    string accountCode = await GenerateChildAccountCodeAsync(connection, transaction, guardianParent);
                    string accountName = "سرپرست: " + req.FullName.Trim();

                    // نشان‌گذاری والد به عنوان «حساب اصلی» پیش از افزودن فرزند.
                    await using (var setParentMain = connection.CreateCommand(
                        "UPDATE tbl_Acc_Accounts SET Acc_IsMain = 1 WHERE AccountID = @pid", transaction))
                    {
                        // The parent is marked as a main account before its new child is inserted.
                        setParentMain.Parameters.AddWithValue("@pid", guardianParent.AccountID);
                        await setParentMain.ExecuteNonQueryAsync();
                    }

                    // LAST_INSERT_ID in the same batch returns the id of the account just inserted
                    // on this connection.
                    await using var insertAccount = connection.CreateCommand(@"
INSERT INTO tbl_Acc_Accounts 
    (Acc_AccountCode, Acc_Level, Acc_AccountName, Acc_ParentAccountID, Acc_AccountCatID, Acc_AccountType, Acc_Mobile, Acc_Address, Acc_HolderName, f_CDT, f_LDT)
VALUES 
    (@code, @level, @name, @parentId, @catId, 'Subsidiary', @mobile, @address, @holderName, UTC_TIMESTAMP(), UTC_TIMESTAMP());
SELECT LAST_INSERT_ID();", transaction);

                    insertAccount.Parameters.AddWithValue("@code", accountCode);
                    // The child sits one level below the parent; for example, a parent at level 3
                    // gives level 4.
                    insertAccount.Parameters.AddWithValue("@level", guardianParent.AccLevel + 1);
                    insertAccount.Parameters.AddWithValue("@name", accountName);
                    insertAccount.Parameters.AddWithValue("@parentId", guardianParent.AccountID);
                    // اگر ردیف والد کتگوری داشت ارث می‌برد؛ در غیر این صورت NULL.
                    insertAccount.Parameters.AddWithValue("@catId",
                        guardianParent.AccountCatID.HasValue ? guardianParent.AccountCatID.Value : DBNull.Value);
                    insertAccount.Parameters.AddWithValue("@notes", "سرپرست: " + req.FullName);
                    // The null-coalescing falls back to Phone2 only when Phone1 is null. A
                    // whitespace-only Phone1 is kept and then turned into DBNull by DbValue.
                    insertAccount.Parameters.AddWithValue("@mobile", DbValue(req.Phone1 ?? req.Phone2));
                    insertAccount.Parameters.AddWithValue("@address", DbValue(req.Address));
                    insertAccount.Parameters.AddWithValue("@holderName", req.FullName.Trim());

                    // ExecuteScalarAsync returns the first column of the first result, which here
                    // is the SELECT LAST_INSERT_ID() value.
                    var result = await insertAccount.ExecuteScalarAsync();
                    accountId = Convert.ToInt32(result);
                }

                // An empty normalized value makes both LockPhoneAsync and
                // FindByNormalizedPhoneAsync return at once, so guardians without Phone1 skip the
                // duplicate check.
                string norm = StudentService.NormalizePhone(req.Phone1);
                // شماره از طریق قفل نام‌دار روی کانکشن جاری بررسی/درج می‌شود
                // تا دو درخواست هم‌زمان برای یک شماره دو رکورد نسازند.
                await LockPhoneAsync(connection, transaction, norm);
                // This lookup runs on a fresh connection and sees only committed rows. Because the
                // named lock is held until after commit, a concurrent request for the same number
                // either fails to get the lock or runs after this commit and finds the row.
                var existingId = await FindByNormalizedPhoneAsync(db, norm);
                if (existingId is not null)
                {
                    var ex = await GetGuardianByIdAsync(existingId.Value);
                    throw new InvalidOperationException(
                        $"سرپرستی با همین «نام + تلفن» قبلاً ثبت شده ({ex?.FullName}، کد {existingId.Value}). برای جلوگیری از تکرار، ابتدا از ردیف موجود استفاده کنید یا سرپرست تکراری دیگری نسازید.");
                }

                // The guardian row stores the new account id, or NULL when no parent account was
                // found.
                int guardianId = await InsertGuardianAsync(connection, transaction,
                    new GuardianDraft(req.FullName, req.Phone1, req.Phone2, req.RelationType, req.JobTitle, req.Address, accountId, req.Notes),
                    userId);
                // Commit comes before releasing the lock, so the new row is visible to the next
                // holder of the same phone lock.
                await transaction.CommitAsync();
                await ReleasePhoneLocksAsync(connection);
                // The reload uses a new connection after commit, so it sees the committed row. The
                // null-forgiving operator assumes the row is found.
                return (await GetGuardianByIdAsync(guardianId))!;
            }
            catch
            {
                // MySQL named locks are not tied to the transaction, so they are released here as
                // well, after the rollback.
                await transaction.RollbackAsync();
                await ReleasePhoneLocksAsync(connection);
                throw;
            }
        }

        /// <summary>
        /// ویرایش سرپرست و همگام‌سازی حساب مرتبط در درخت حسابداری.
        /// </summary>
        public async Task<GuardianListItem?> UpdateGuardianAsync(int id, SaveGuardianRequest req, int userId)
        {
            // A blank name is rejected before anything is read or written.
            if (string.IsNullOrWhiteSpace(req.FullName))
                throw new InvalidOperationException("نام سرپرست الزامی است.");

            await using var connection = db.CreateConnection();
            await connection.OpenAsync();
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                // The current profile supplies the old Phone1 and the linked AccountID. It is read
                // through GetGuardianByIdAsync, which uses its own connection rather than this
                // transaction.
                var existing = await GetGuardianByIdAsync(id)
                    ?? throw new InvalidOperationException("سرپرست یافت نشد.");

                // شماره تغییر کرده → یکتایی نام+شماره (نسخه نرمال) دوباره بررسی شود تا
                // با شماره سرپرست دیگری برخورد نکند. اگر تغییر نکرده، قفل/چک لازم نیست.
                string norm = StudentService.NormalizePhone(req.Phone1);
                // A blank new Phone1 skips the uniqueness check. Phone1Normalized is then written
                // as NULL.
                if (!string.IsNullOrEmpty(norm))
                {
                    // Numbers are compared after normalization, so a change in formatting only,
                    // where both forms normalize the same, does not trigger the lock and the
                    // lookup.
                    bool changed = norm != StudentService.NormalizePhone(existing.Phone1);
                    if (changed)
                    {
                        await LockPhoneAsync(connection, transaction, norm);
                        int? otherId = await FindByNormalizedPhoneAsync(db, norm);
                        // Finding this same guardian's id is allowed; only a different guardian
                        // with the number blocks the update.
                        if (otherId is not null && otherId != id)
                        {
                            var other = await GetGuardianByIdAsync(otherId.Value);
                            throw new InvalidOperationException(
                                $"سرپرست دیگری با همین «نام + تلفن» ثبت شده ({other?.FullName}، کد {otherId.Value}). تغییر این شماره باعث تکرار می‌شود.");
                        }
                    }
                }

                // Every editable column is overwritten, and empty inputs become NULL through
                // DbValue. The account link and the creation time are left unchanged.
                const string sql = @"
UPDATE tbl_GuardianProfiles SET 
    FullName = @fullname, Phone1 = @phone1, Phone2 = @phone2, Phone1Normalized = @norm,
    RelationType = @rel, JobTitle = @job, Address = @address, 
    Notes = @notes, Fuser_ID = @userId, f_LDT = UTC_TIMESTAMP()
WHERE GuardianID = @gid;";

                await using var updateGuardian = connection.CreateCommand(sql, transaction);
                updateGuardian.Parameters.AddWithValue("@gid", id);
                updateGuardian.Parameters.AddWithValue("@fullname", req.FullName.Trim());
                updateGuardian.Parameters.AddWithValue("@phone1", DbValue(req.Phone1));
                updateGuardian.Parameters.AddWithValue("@phone2", DbValue(req.Phone2));
                updateGuardian.Parameters.AddWithValue("@norm", DbValue(norm));
                updateGuardian.Parameters.AddWithValue("@rel", DbValue(req.RelationType));
                updateGuardian.Parameters.AddWithValue("@job", DbValue(req.JobTitle));
                updateGuardian.Parameters.AddWithValue("@address", DbValue(req.Address));
                updateGuardian.Parameters.AddWithValue("@notes", DbValue(req.Notes));
                updateGuardian.Parameters.AddWithValue("@userId", userId);
                await updateGuardian.ExecuteNonQueryAsync();

                // همگام‌سازی نام و تلفن در حساب مشتری مرتبط
                if (existing.AccountID is not null)
                {
                    // Keeps the linked account's name prefix, holder name, mobile and address in
                    // step with the profile, inside the same transaction.
                    await using var updateAccount = connection.CreateCommand(@"
UPDATE tbl_Acc_Accounts SET 
    Acc_AccountName = @name, Acc_Mobile = @mobile, Acc_Address = @address, Acc_HolderName = @holderName, f_LDT = UTC_TIMESTAMP()
WHERE AccountID = @accId;", transaction);
                    updateAccount.Parameters.AddWithValue("@accId", existing.AccountID.Value);
                    updateAccount.Parameters.AddWithValue("@name", "سرپرست: " + req.FullName.Trim());
                    updateAccount.Parameters.AddWithValue("@mobile", DbValue(req.Phone1 ?? req.Phone2));
                    updateAccount.Parameters.AddWithValue("@address", DbValue(req.Address));
                    updateAccount.Parameters.AddWithValue("@holderName", req.FullName.Trim());
                    await updateAccount.ExecuteNonQueryAsync();
                }

                // As in create, commit comes first and the phone lock is released afterwards.
                await transaction.CommitAsync();
                await ReleasePhoneLocksAsync(connection);
                // Reloaded after commit on a separate connection, so the caller gets the saved
                // values, including the recomputed balance and link count.
                return await GetGuardianByIdAsync(id);
            }
            catch
            {
                await transaction.RollbackAsync();
                await ReleasePhoneLocksAsync(connection);
                throw;
            }
        }

        /// <summary>
        /// حذف فیزیکی سرپرست و حساب متصل به آن.
        /// </summary>
        public async Task<bool> DeleteGuardianAsync(int id)
        {
            await using var connection = db.CreateConnection();
            await connection.OpenAsync();
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                // A missing guardian throws instead of returning false. The transaction is rolled
                // back in the catch block.
                var existing = await GetGuardianByIdAsync(id)
                    ?? throw new InvalidOperationException("سرپرست یافت نشد.");

                // Only active links are counted, so a guardian whose links were all unlinked
                // (GS_Status = 0) can still be deleted.
                if (existing.LinkedStudentsCount > 0)
                    throw new InvalidOperationException("این سرپرست به دانش‌آموز متصل است و حذف نمی‌شود.");

                // ۱. چک کردن استفاده در اسناد حسابداری تراکنش‌محور
                if (existing.AccountID is not null)
                {
                    // Only transactions with Trans_DeletedMark = 0 block deletion of the linked
                    // account.
                    await using var checkUsage = connection.CreateCommand(
                        "SELECT COUNT(*) FROM tbl_Acc_Transactions WHERE AccountID = @accId AND Trans_DeletedMark = 0", transaction);
                    checkUsage.Parameters.AddWithValue("@accId", existing.AccountID.Value);
                    var cnt = Convert.ToInt32(await checkUsage.ExecuteScalarAsync());
                    // Throwing here happens before any DELETE runs, so nothing needs to be undone.
                    if (cnt > 0)
                        throw new InvalidOperationException("حساب این سرپرست در اسناد حسابداری ثبت شده و نمی‌توان آن را از درختواره حذف کرد.");
                }

                // ۲. حذف فیزیکی پروفایل
                await using var deleteGuardian = connection.CreateCommand("DELETE FROM tbl_GuardianProfiles WHERE GuardianID = @id", transaction);
                // affected is 0 when the row no longer exists. That value alone decides the
                // returned bool.
                deleteGuardian.Parameters.AddWithValue("@id", id);
                var affected = await deleteGuardian.ExecuteNonQueryAsync();

                // ۳. حذف فیزیکی حساب متصل در درخت حسابداری
                if (existing.AccountID is not null)
                {
                    // The parent id has to be read before the account row is deleted, because the
                    // row that holds it is gone afterwards.
                    var parentId = await AccountTreeFlags.GetParentAsync(connection, transaction, existing.AccountID.Value);
                    await using var deleteAccount = connection.CreateCommand("DELETE FROM tbl_Acc_Accounts WHERE AccountID = @accId", transaction);
                    deleteAccount.Parameters.AddWithValue("@accId", existing.AccountID.Value);
                    await deleteAccount.ExecuteNonQueryAsync();
                    // Runs after the child is removed, so AccountTreeFlags works on the parent
                    // with that child already deleted.
                    await AccountTreeFlags.RefreshAsync(connection, transaction, parentId);
                }

                await transaction.CommitAsync();
            // Returns true only when the profile row itself was deleted.
            return affected > 0;

    }
    catch
    {
        // No phone locks are taken in this method, so rollback is the only cleanup.
        await transaction.RollbackAsync();
        throw;
    }
}
        /// <summary>
        /// دریافت فهرست دانش‌آموزان پیوند یافته به سرپرست.
        /// </summary>
        public async Task<IReadOnlyList<object>> GetGuardianStudentsAsync(int guardianId, IReadOnlyList<int>? allowedSections = null)
        {
            // Same convention as SearchGuardiansAsync: an empty section list yields an empty list,
            // and null means unfiltered.
            if (allowedSections is { Count: 0 }) return [];
            await using var connection = db.CreateConnection();
            await connection.OpenAsync();
            // This clause filters each student by section directly, rather than through the
            // guardian's links.
            var scope = allowedSections is null
                ? ""
                : " AND " + StudentScopeExistsSql("s.StudentID", allowedSections);
            // guardianId is an int and is formatted into the SQL text directly. Only active links
            // are returned. CONCAT_WS skips NULL parts and NULLIF turns empty last or first names
            // into NULL, so Lname '' with Name 'Ali' and Fname 'Reza' gives 'Ali Reza' with no
            // leading space.
            return await SchoolDashboardService.QueryObjectsAsync(connection, $@"
SELECT s.StudentID, s.Lname, s.Name, s.Fname, s.SCode, st.IsPrimary, st.Relation, st.CanMessage, st.CanAlert, ac.Acc_Level,
CONCAT_WS(' ', NULLIF(s.Lname, ''), s.Name, NULLIF(s.Fname, '')) AS sFullName,
s.Sec_ID, s.Cls_ID, sec.SName, cls.CName,
sg.Grd_Name AS CurrentGrd_Name
FROM tbl_GuardianToStudent st
INNER JOIN tbl_Students s ON s.StudentID = st.StudentID
LEFT JOIN tbl_Acc_Accounts ac ON s.AccountID = ac.AccountID
LEFT JOIN tbl_Sections sec ON s.Sec_ID = sec.SectionID
LEFT JOIN tbl_Classes cls ON s.Cls_ID = cls.ClassID
LEFT JOIN tbl_StudentGrade sg ON s.StudentID = sg.StudentID AND sg.SG_Status = 1 AND sg.SG_DeletedMark = 0
WHERE st.GuardianID = {guardianId} AND st.GS_Status = 1{scope}");
        }

        /// <summary>
        /// Matches the list filters: null allows every guardian, and an empty list allows none.
        /// Otherwise the guardian must exist and have an active link to a student in one of the
        /// sections.
        /// </summary>
        public async Task<bool> IsGuardianInScopeAsync(int guardianId, IReadOnlyList<int>? allowedSections)
        {
            if (allowedSections is null) return true;
            if (allowedSections.Count == 0) return false;
            await using var connection = db.CreateConnection();
            await connection.OpenAsync();
            // The query returns a row only when both conditions hold, so a null scalar means out
            // of scope or not found.
            await using var cmd = connection.CreateCommand(
                "SELECT 1 FROM tbl_GuardianProfiles g WHERE g.GuardianID = @id AND " +
                ScopeExistsSql("g.GuardianID", allowedSections));
            cmd.Parameters.AddWithValue("@id", guardianId);
            var v = await cmd.ExecuteScalarAsync();
            return v is not null;
        }

        /// <summary>
        /// Removes duplicates and sorts the ids, so [5, 2, 5] becomes "2,5". The values are ints,
        /// so the text holds only numbers and commas. The list must not be empty, because IN () is
        /// invalid SQL; every caller returns early on Count == 0.
        /// </summary>
        private static string SectionList(IReadOnlyList<int> allowedSections) =>
            string.Join(",", allowedSections.Distinct().OrderBy(x => x));

        /// <summary>
        /// studentIdExpr is inserted as raw SQL, so callers pass a column expression such as
        /// s.StudentID.
        /// </summary>
        private static string StudentScopeExistsSql(string studentIdExpr, IReadOnlyList<int> allowedSections) =>
            $"EXISTS (SELECT 1 FROM tbl_Students sx WHERE sx.StudentID = {studentIdExpr} AND sx.Sec_ID IN ({SectionList(allowedSections)}))";

        /// <summary>
        /// A guardian is in scope when any active link (GS_Status = 1) points to a student whose
        /// Sec_ID is in the list. Inactive links never count.
        /// </summary>
        private static string ScopeExistsSql(string guardianIdExpr, IReadOnlyList<int> allowedSections) =>
            $"EXISTS (SELECT 1 FROM tbl_GuardianToStudent ln INNER JOIN tbl_Students sx ON sx.StudentID = ln.StudentID WHERE ln.GS_Status = 1 AND ln.GuardianID = {guardianIdExpr} AND sx.Sec_ID IN ({SectionList(allowedSections)}))";

        /// <summary>
        /// Creates or reactivates a guardian–student link in one transaction. When the pair already
        /// exists, the upsert updates its flags and status instead of adding a row.
        /// </summary>
        public async Task<bool> LinkStudentAsync(int guardianId, int studentId, string relationType, bool isPrimary, bool canMsg, bool canAlert, int userId)
        {
            await using var connection = db.CreateConnection();
            await connection.OpenAsync();
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                // مطمئن شدن از یکتا بودن نماینده قانونی اصلی
                if (isPrimary)
                {
                    // Before a new primary link is saved, IsPrimary is cleared on every link of
                    // the student, including inactive ones, so at most one link stays primary.
                    await using var unsetPrimary = connection.CreateCommand(
                        "UPDATE tbl_GuardianToStudent SET IsPrimary = 0 WHERE StudentID = @sid", transaction);
                    unsetPrimary.Parameters.AddWithValue("@sid", studentId);
                    await unsetPrimary.ExecuteNonQueryAsync();
                }

                // On a duplicate key the existing row is reused: Relation and the three flags are
                // overwritten and GS_Status is set back to 1. FCDT and Fuser_ID keep their first
                // values.
                const string sql = @"
INSERT INTO tbl_GuardianToStudent (StudentID, GuardianID, Relation, IsPrimary, CanMessage, CanAlert, GS_Status, FCDT, Fuser_ID)
VALUES (@sid, @gid, @rel, @primary, @canMsg, @canAlert, 1, UTC_TIMESTAMP(), @userId)
ON DUPLICATE KEY UPDATE 
    Relation = VALUES(Relation), IsPrimary = VALUES(IsPrimary), CanMessage = VALUES(CanMessage), CanAlert = VALUES(CanAlert), GS_Status = 1;";

                await using var command = connection.CreateCommand(sql, transaction);
                command.Parameters.AddWithValue("@sid", studentId);
                command.Parameters.AddWithValue("@gid", guardianId);
                command.Parameters.AddWithValue("@rel", relationType.Trim());
                command.Parameters.AddWithValue("@primary", isPrimary ? 1 : 0);
                command.Parameters.AddWithValue("@canMsg", canMsg ? 1 : 0);
                command.Parameters.AddWithValue("@canAlert", canAlert ? 1 : 0);
                command.Parameters.AddWithValue("@userId", userId);
                // The result reflects the affected-row count that MySQL reports for the insert or
                // the update.
                int affected = await command.ExecuteNonQueryAsync();
                await transaction.CommitAsync();
                return affected > 0;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Soft unlink: the row stays, with GS_Status = 0. LinkStudentAsync can reactivate it, and
        /// every active-link filter above ignores it.
        /// </summary>
        public async Task<bool> UnlinkStudentAsync(int guardianId, int studentId)
        {
            await using var connection = db.CreateConnection();
            await connection.OpenAsync();
            await using var command = connection.CreateCommand(
                "UPDATE tbl_GuardianToStudent SET GS_Status = 0 WHERE GuardianID = @gid AND StudentID = @sid;");
            command.Parameters.AddWithValue("@gid", guardianId);
            command.Parameters.AddWithValue("@sid", studentId);
            // False when no link row matched the pair.
            int affected = await command.ExecuteNonQueryAsync();
            return affected > 0;
        }

        /// <summary>
        /// Parent account data needed to build a child account: id, code prefix, level and
        /// category. AccountType and DMType are also read.
        /// </summary>
        private sealed record AccountParent(int AccountID, string AccountCode, int AccLevel, string AccountType, int DMType, int? AccountCatID);
        /// <summary>
        /// Runs on the caller's transaction, and returns null when no undeleted account has a
        /// permission row with Acc_DocCode = 50.
        /// </summary>
        private static async Task<AccountParent?> GetGuardianAccountParentAsync(DbConnection connection, DbTransaction transaction)
        {
            // LOCATE returns 0 when the name lacks the word that is also used as the guardian
            // account-name prefix, so such names sort last. Among the rest, a later match position
            // ranks higher, and then the lowest Acc_Level wins. LIMIT 1 keeps a single parent.
            const string sql = @"
SELECT par.AccountID, par.Acc_AccountCode, par.Acc_Level, par.Acc_AccountType, par.Acc_DocumentModeType, par.Acc_AccountCatID
FROM tbl_Acc_Permissions perm
INNER JOIN tbl_Acc_Accounts par ON perm.Acc_AccountID = par.AccountID
WHERE perm.Acc_DocCode = 50 AND par.Acc_DeletedMark = 0
ORDER BY LOCATE('سرپرست', par.Acc_AccountName) DESC, par.Acc_Level ASC
LIMIT 1;";
            await using var command = connection.CreateCommand(sql, transaction);
            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync()) return null;
            return new AccountParent(
                DbRows.Int(reader, "AccountID"),
                DbRows.Text(reader, "Acc_AccountCode"),
                DbRows.Int(reader, "Acc_Level"),
                DbRows.Text(reader, "Acc_AccountType"),
                DbRows.Int(reader, "Acc_DocumentModeType"),
                reader.IsDBNull(reader.GetOrdinal("Acc_AccountCatID")) ? null : DbRows.Int(reader, "Acc_AccountCatID"));
        }

        /// <summary>
        /// Builds the next child code as the parent code plus a sequence number of at least four
        /// digits, one higher than the largest numeric suffix among the parent's undeleted
        /// children.
        /// </summary>
        private static async Task<string> GenerateChildAccountCodeAsync(
            DbConnection connection,
            DbTransaction? transaction,
            AccountParent parent)
        {
            const string childSql = @"
SELECT Acc_AccountCode
FROM tbl_Acc_Accounts
WHERE Acc_ParentAccountID = @pid AND Acc_DeletedMark = 0;";
            await using var command = connection.CreateCommand(childSql, transaction);
            command.Parameters.AddWithValue("@pid", parent.AccountID);
            // With no usable child codes, max stays 0 and the first child gets suffix 0001.
            int max = 0;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                string code = DbRows.Text(reader, "Acc_AccountCode");
                // Codes that do not start with the parent code, or whose tail is empty, not
                // numeric, or too large for int, are ignored.
                string tail = code.StartsWith(parent.AccountCode, StringComparison.Ordinal)
                    ? code[parent.AccountCode.Length..]
                    : "";
                if (tail.Length > 0 && int.TryParse(tail, out int n) && n > max) max = n;
            }
            // For parent 1203 with children 12030001 and 12030007, max is 7, so the result is
            // 12030008. From 10000 upward, PadLeft adds nothing and the suffix has five digits.
            return parent.AccountCode + (max + 1).ToString().PadLeft(4, '0');
        }

        // ---------------------------------------------------------------
        //  آ) قفل همگانی روی تلفن نرمال‌شدهٔ سرپرست (GET_LOCK)
        // ---------------------------------------------------------------
        // قفل‌های نام‌دار MySQL برای همهٔ اتصال‌ها مشترک‌اند و درخواست‌های همروند
        // روی یک شماره را هم‌زمان‌سازی می‌کنند.

        /// <summary>لیست قفل‌های گرفته‌شدهٔ هر کانکشن (برای آزادسازی در Commit/Rollback).</summary>
        private static readonly ConditionalWeakTable<DbConnection, List<string>> HeldPhoneLocks = new();

        /// <summary>قفل نام‌دار با timeout صفر؛ فقط در صورت موفقیت ردیابی می‌شود.</summary>
        public static async Task LockPhoneAsync(DbConnection conn, DbTransaction? tx, string normalizedPhone)
        {
            // Blank numbers are never locked, which matches FindByNormalizedPhoneAsync returning
            // null for them.
            if (string.IsNullOrWhiteSpace(normalizedPhone)) return;
            var key = "melrolia_guardian_phone_" + normalizedPhone;
            // One list per connection object. The ConditionalWeakTable entry goes away once the
            // connection is no longer referenced.
            var held = HeldPhoneLocks.GetOrCreateValue(conn);
            // A key already held on this connection is not requested again, so each key is
            // acquired once and released once.
            if (held.Contains(key)) return;

            // A timeout of 0 makes GET_LOCK return immediately: 1 when acquired, 0 when another
            // session holds the lock, NULL on error.
            await using var cmd = conn.CreateCommand("SELECT GET_LOCK(@key, 0);", tx);
            cmd.Parameters.AddWithValue("@key", key);
            var res = await cmd.ExecuteScalarAsync();
            // Both 0 and NULL become a user-facing error, so the caller fails at once instead of
            // waiting.
            if (res is null or DBNull || Convert.ToInt32(res) != 1)
                throw new InvalidOperationException("یک عملیات دیگر روی سرپرست با همین شماره در حال اجراست. چند لحظه بعد دوباره تلاش کنید.");
            // Recorded only after success, so ReleasePhoneLocksAsync never releases a lock this
            // connection does not hold.
            held.Add(key);
        }

        /// <summary>آزادسازی قفل‌های باقی‌ماندهٔ این کانکشن (پس از Commit/Rollback).</summary>
        public static async Task ReleasePhoneLocksAsync(DbConnection conn)
        {
            // Nothing to do when this connection never locked, or has already released.
            if (!HeldPhoneLocks.TryGetValue(conn, out var held) || held.Count == 0) return;
            // A snapshot is iterated so the list can be cleared afterwards.
            foreach (var key in held.ToList())
            {
                try
                {
                    // Runs with no transaction, because this is called after the transaction has
                    // ended.
                    await using var cmd = conn.CreateCommand("SELECT RELEASE_LOCK(@key);", null);
                    cmd.Parameters.AddWithValue("@key", key);
                    await cmd.ExecuteScalarAsync();
                }
                catch { }
            }
            // Cleared even if a release failed, so later LockPhoneAsync calls on this connection
            // will request the lock again.
            held.Clear();
        }

        // ---------------------------------------------------------------
        //  ب) یافتن یا ایجاد سرپرست بر اساس تلفن
        // ---------------------------------------------------------------

        /// <summary>برمی‌گرداند شناسهٔ سرپرستی با تلفن نرمال‌شده. null = ندارد.</summary>
        public static async Task<int?> FindByNormalizedPhoneAsync(MelroliaConnectionFactory db, string normalizedPhone)
        {
            // Blank input means no lookup, so guardians without a phone are never reported as
            // duplicates.
            if (string.IsNullOrWhiteSpace(normalizedPhone)) return null;
            // A separate connection is used, so only committed rows are found. Rows inserted by
            // the caller's still-open transaction are not visible here.
            await using var fresh = db.CreateConnection();
            await fresh.OpenAsync();
            await using var cmd = fresh.CreateCommand(
                "SELECT GuardianID FROM tbl_GuardianProfiles WHERE Phone1Normalized=@n LIMIT 1;");
            cmd.Parameters.AddWithValue("@n", normalizedPhone);
            var res = await cmd.ExecuteScalarAsync();
            // Returns the first matching GuardianID, or null when no row matches.
            return res is null or DBNull ? null : Convert.ToInt32(res);
        }

        /// <summary>
        /// Inserts one profile on the given connection and transaction, with no lock or duplicate
        /// check of its own, and returns the new id from LAST_INSERT_ID.
        /// </summary>
        public static async Task<int> InsertGuardianAsync(DbConnection conn, DbTransaction? tx, GuardianDraft g, int? userId = null)
        {
            await using var ins = conn.CreateCommand(@"
INSERT INTO tbl_GuardianProfiles (FullName, Phone1, Phone2, Phone1Normalized, RelationType, JobTitle, Address, AccountID, Notes, Fuser_ID, f_CDT, f_LDT)
VALUES (@fullname, @phone1, @phone2, @norm, @rel, @job, @address, @accId, @notes, @userId, UTC_TIMESTAMP(), UTC_TIMESTAMP());
SELECT LAST_INSERT_ID();", tx);
            ins.Parameters.AddWithValue("@fullname", g.FullName.Trim());
            ins.Parameters.AddWithValue("@phone1", DbValue(g.Phone1));
            ins.Parameters.AddWithValue("@phone2", DbValue(g.Phone2));
            // The normalized phone is recomputed from g.Phone1 here, so callers do not pass it in.
            ins.Parameters.AddWithValue("@norm", DbValue(StudentService.NormalizePhone(g.Phone1)));
            ins.Parameters.AddWithValue("@rel", DbValue(g.RelationType));
            ins.Parameters.AddWithValue("@job", DbValue(g.JobTitle));
            ins.Parameters.AddWithValue("@address", DbValue(g.Address));
            ins.Parameters.AddWithValue("@accId", g.AccountID is null ? DBNull.Value : g.AccountID.Value);
            ins.Parameters.AddWithValue("@notes", DbValue(g.Notes));
            ins.Parameters.AddWithValue("@userId", userId is null ? DBNull.Value : userId.Value);
            // The scalar is the SELECT LAST_INSERT_ID() result from the same batch.
            var res = await ins.ExecuteScalarAsync();
            return Convert.ToInt32(res);
        }

        /// <summary>
        /// یافتن سرپرست بر مبنای تلفن نرمال‌شده و ایجاد در صورت فقدان.
        /// - اگر قبلاً ثبت شده باشد → همان id + created=false.
        /// - در غیر این صورت → سرپرست جدید با همان تراکنش جاری ساخته می‌شود + created=true.
        /// قفل نام‌دار روی تلفن نرمال‌شده مانع ساخت دو رکورد هم‌زمان برای یک شماره می‌شود.
        /// </summary>
        public static async Task<(int id, bool created)> FindOrCreateByPhoneAsync(
            MelroliaConnectionFactory db, DbConnection conn, DbTransaction? tx, GuardianDraft g, int? userId)
        {
            // The caller owns the transaction and must call ReleasePhoneLocksAsync after
            // committing or rolling back, because the lock taken here outlives both.
            string norm = StudentService.NormalizePhone(g.Phone1);
            await LockPhoneAsync(conn, tx, norm);
            // When a committed guardian already has this number, its id is returned with created =
            // false and nothing is written.
            int? existing = await FindByNormalizedPhoneAsync(db, norm);
            if (existing is not null) return (existing.Value, false);

            // With a blank phone, no lock and no lookup happen, so this path always inserts a new
            // guardian.
            int id = await InsertGuardianAsync(conn, tx, g, userId);
            return (id, true);
        }

        /// <summary>دادهٔ سادهٔ عامل برای تابع مشترک سرپرست.</summary>
        public sealed record GuardianDraft(
            string FullName,
            string? Phone1,
            string? Phone2 = null,
            string? RelationType = null,
            string? JobTitle = null,
            string? Address = null,
            int? AccountID = null,
            string? Notes = null);

        // مقدار خالی → NULL؛ در غیر این صورت مقدار Trim‌شده.
        private static object DbValue(string? value) =>
            string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
}
