/*
 * Stores and reads staff records in MySQL and keeps each staff member linked to an accounting
 * account. SearchAsync and GetByIdAsync share one large SELECT that joins accounts, cost centres
 * and subjects and pulls device enrolment data through subqueries. Create and update run Validate
 * first, then write inside one transaction that may also create or rename the linked account under
 * a parent chosen by staff type. Deletion checks the account balance and other references first
 * and falls back to marking the row LEFT; only when nothing blocks it are the row and, optionally,
 * its account deleted. Updates and deletes flag the person for device sync and then nudge the
 * optional sync service, and teacher subject assignments live in staff_subject and are mirrored to
 * class_subjects.
 */
using System.Data.Common;
using System.Text.Json;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.School;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>CRUD کارکنان/معلمان.</summary>
public sealed class StaffService
{
    /// <summary>
    /// Maps status codes to display labels; the readers fall back to the raw code for any status
    /// missing here.
    /// </summary>
    private static readonly Dictionary<string, string> StatusNames = new()
    {
        ["ACTIVE"] = "فعال",
        ["SUSPENDED"] = "معلق",
        ["LEFT"] = "ترک خدمت",
    };

    /// <summary>
    /// Each read of this property copies StaffLoadService.TypeNames into a new dictionary; at the
    /// call sites an unknown type code falls back to the raw code.
    /// </summary>
    private static Dictionary<string, string> TypeNames =>
        StaffLoadService.TypeNames.ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>
    /// Every public method opens its own connection from this factory and disposes it before
    /// returning.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    /// <summary>
    /// When this is null, UpdateAsync and DeleteAsync still flag the person as changed in the
    /// database but skip the KickAll nudge.
    /// </summary>
    private readonly TeldaLio.Web.Services.Devices.DeviceSyncService? _deviceSync;

    /// <summary>
    /// Passing no sync service leaves _deviceSync null, which only disables the KickAll calls made
    /// after saving or deleting.
    /// </summary>
    public StaffService(MelroliaConnectionFactory db, TeldaLio.Web.Services.Devices.DeviceSyncService? deviceSync = null)
    {
        _db = db;
        _deviceSync = deviceSync;
    }

    public async Task<(IReadOnlyList<StaffListItem> Items, int Total)> SearchAsync(
        string? q, string? staffType, string? status, int page = 1, int pageSize = 30)
    {
        // A page below 1 becomes 1 and pageSize is clamped to 5..100. For example, page 3 with
        // size 30 skips (3−1)×30 = 60 rows, and a requested size of 500 becomes 100.
        page = Math.Max(1, page); pageSize = Math.Clamp(pageSize, 5, 100);
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();

        // Filters are collected as SQL fragments that refer only to parameters. AddParams must add
        // exactly the parameters these fragments use, under the same non-blank checks.
        var where = new List<string>();
        if (!string.IsNullOrWhiteSpace(q)) where.Add($"({ArabicSearch.SqlNormalized("s.FullName")} LIKE @norm)");
        if (!string.IsNullOrWhiteSpace(staffType)) where.Add("s.StaffType = @st");
        if (!string.IsNullOrWhiteSpace(status)) where.Add("s.Status = @status");
        // With no filters, "1=1" keeps the WHERE clause valid for both queries.
        var whereStr = where.Count == 0 ? "1=1" : string.Join(" AND ", where);

        // The total uses the same WHERE text and parameters as the page query, so it counts all
        // matches and not just the returned page. A null scalar counts as 0.
        await using var countCmd = conn.CreateCommand($"SELECT COUNT(*) FROM staff s WHERE {whereStr}");
        AddParams(countCmd, q, staffType, status);
        var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

        // This column list is duplicated in GetByIdAsync, and both mappers read columns by name,
        // so adding or renaming a column means changing both queries and both StaffListItem
        // constructions. Device fields come from LIMIT 1 subqueries on hikvision_users, and the
        // row's own HikvisionEmployeeNo is preferred over the enrolled one.
        await using var cmd = conn.CreateCommand($@"
SELECT s.StaffID, s.StaffCode, s.FullName, s.StaffType,
       s.Phone, s.Email, s.DepartmentName, s.JobTitle, s.Qualification,
       s.HireDate, s.SalaryAmount, s.AccountID, s.PayrollStaffID, s.PayrollStaffCode, s.PayrollUnitCode,
       s.CostCenterID, cc.CostCenterLabel AS CostCenterLabel,
       s.Status, s.Notes, s.SpecialtySubjectID, sub.SubjectName AS SpecialtySubjectName,
       s.BirthDate, s.Gender, s.SchoolStartDate,
       s.Address, s.PhotoPath, s.QrToken, s.LeftDate, s.ContractEndDate, s.BankName, s.IBAN, s.BankAccountNo,
        COALESCE(s.HikvisionEmployeeNo, (SELECT hu.EmployeeNo FROM hikvision_users hu WHERE hu.StaffID = s.StaffID LIMIT 1)) AS HikvisionEmployeeNo,
        (SELECT hd.DeviceName FROM hikvision_users hu JOIN hikvision_devices hd ON hd.DeviceID = hu.DeviceID WHERE hu.StaffID = s.StaffID LIMIT 1) AS HikvisionDeviceName,
        (SELECT hu.FaceDataStatus FROM hikvision_users hu WHERE hu.StaffID = s.StaffID LIMIT 1) AS HikvisionFaceStatus,
       (SELECT COUNT(*) FROM class_sections cs WHERE cs.SupervisorStaffID = s.StaffID AND cs.IsDeleted=0) AS IsClassTeacher,
       a.AccountCode, a.AccountName, (SELECT COUNT(*) FROM staff_subject ts WHERE ts.StaffID = s.StaffID) AS SubjectsCount
FROM staff s
LEFT JOIN accounts a ON a.AccountID = s.AccountID
LEFT JOIN cost_centers cc ON cc.CostCenterID = s.CostCenterID
LEFT JOIN subjects sub ON sub.SubjectID = s.SpecialtySubjectID
WHERE {whereStr}
ORDER BY s.FullName LIMIT @take OFFSET @skip");
        AddParams(cmd, q, staffType, status);
        cmd.Parameters.AddWithValue("@take", pageSize); cmd.Parameters.AddWithValue("@skip", (page - 1) * pageSize);

        await using var r = await cmd.ExecuteReaderAsync();
        var items = new List<StaffListItem>();
        // Each row becomes one StaffListItem. Type and status codes are turned into labels through
        // TypeNames and StatusNames, and the raw code is kept when no label exists.
        while (await r.ReadAsync()) items.Add(new StaffListItem(
            DbRows.Int(r, "StaffID"), DbRows.Text(r, "StaffCode"), DbRows.Text(r, "FullName"),
            DbRows.Text(r, "StaffType"),
            TypeNames.GetValueOrDefault(DbRows.Text(r, "StaffType"), DbRows.Text(r, "StaffType")),
            r.IsDBNull(r.GetOrdinal("Phone")) ? null : DbRows.Text(r, "Phone"),
            r.IsDBNull(r.GetOrdinal("Email")) ? null : DbRows.Text(r, "Email"),
            r.IsDBNull(r.GetOrdinal("DepartmentName")) ? null : DbRows.Text(r, "DepartmentName"),
            r.IsDBNull(r.GetOrdinal("JobTitle")) ? null : DbRows.Text(r, "JobTitle"),
            r.IsDBNull(r.GetOrdinal("Qualification")) ? null : DbRows.Text(r, "Qualification"),
            r.IsDBNull(r.GetOrdinal("HireDate")) ? null : DbRows.DateVal(r, "HireDate"),
            DbRows.Decimal(r, "SalaryAmount"),
            r.IsDBNull(r.GetOrdinal("AccountID")) ? null : DbRows.Int(r, "AccountID"),
            DbRows.Text(r, "AccountCode"),
            DbRows.Text(r, "AccountName"),
            r.IsDBNull(r.GetOrdinal("CostCenterID")) ? null : DbRows.Int(r, "CostCenterID"),
            DbRows.Text(r, "CostCenterLabel"),
            DbRows.Text(r, "Status"),
            StatusNames.GetValueOrDefault(DbRows.Text(r, "Status"), DbRows.Text(r, "Status")),
            r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
            DbRows.Int(r, "SubjectsCount"),
            r.IsDBNull(r.GetOrdinal("SpecialtySubjectID")) ? null : DbRows.Int(r, "SpecialtySubjectID"),
            r.IsDBNull(r.GetOrdinal("BirthDate")) ? null : DbRows.DateVal(r, "BirthDate"),
            r.IsDBNull(r.GetOrdinal("Gender")) ? null : DbRows.Text(r, "Gender"),
            r.IsDBNull(r.GetOrdinal("SchoolStartDate")) ? null : DbRows.DateVal(r, "SchoolStartDate"),
            r.IsDBNull(r.GetOrdinal("Address")) ? null : DbRows.Text(r, "Address"),
            PhotoPath: DbRows.TextOrNull(r, "PhotoPath"), QrToken: DbRows.TextOrNull(r, "QrToken"),
            BankName: r.IsDBNull(r.GetOrdinal("BankName")) ? null : DbRows.Text(r, "BankName"),
            IBAN: r.IsDBNull(r.GetOrdinal("IBAN")) ? null : DbRows.Text(r, "IBAN"),
            BankAccountNo: DbRows.TextOrNull(r, "BankAccountNo"),
            LeftDate: r.IsDBNull(r.GetOrdinal("LeftDate")) ? null : DbRows.DateVal(r, "LeftDate"),
            ContractEndDate: r.IsDBNull(r.GetOrdinal("ContractEndDate")) ? null : DbRows.DateVal(r, "ContractEndDate"),
            HikvisionEmployeeNo: DbRows.TextOrNull(r, "HikvisionEmployeeNo"),
            HikvisionFaceStatus: DbRows.TextOrNull(r, "HikvisionFaceStatus"),
            HikvisionDeviceName: DbRows.TextOrNull(r, "HikvisionDeviceName")));

        // Returns the page items together with the total match count that the pager needs.
        return (items, total);
    }

    public async Task<StaffListItem?> GetByIdAsync(int id)
    {
        // Uses the same projection as SearchAsync, filtered to one StaffID. CreateAsync and
        // UpdateAsync return this result to their callers.
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        await using var cmd = conn.CreateCommand($@"
SELECT s.StaffID, s.StaffCode, s.FullName, s.StaffType,
       s.Phone, s.Email, s.DepartmentName, s.JobTitle, s.Qualification,
       s.HireDate, s.SalaryAmount, s.AccountID, s.PayrollStaffID, s.PayrollStaffCode, s.PayrollUnitCode,
       s.CostCenterID, cc.CostCenterLabel AS CostCenterLabel,
       s.Status, s.Notes, s.SpecialtySubjectID, sub.SubjectName AS SpecialtySubjectName,
       s.BirthDate, s.Gender, s.SchoolStartDate,
       s.Address, s.PhotoPath, s.QrToken, s.LeftDate, s.ContractEndDate, s.BankName, s.IBAN, s.BankAccountNo,
        COALESCE(s.HikvisionEmployeeNo, (SELECT hu.EmployeeNo FROM hikvision_users hu WHERE hu.StaffID = s.StaffID LIMIT 1)) AS HikvisionEmployeeNo,
        (SELECT hd.DeviceName FROM hikvision_users hu JOIN hikvision_devices hd ON hd.DeviceID = hu.DeviceID WHERE hu.StaffID = s.StaffID LIMIT 1) AS HikvisionDeviceName,
        (SELECT hu.FaceDataStatus FROM hikvision_users hu WHERE hu.StaffID = s.StaffID LIMIT 1) AS HikvisionFaceStatus,
       (SELECT COUNT(*) FROM class_sections cs WHERE cs.SupervisorStaffID = s.StaffID AND cs.IsDeleted=0) AS IsClassTeacher,
       a.AccountCode, a.AccountName, (SELECT COUNT(*) FROM staff_subject ts WHERE ts.StaffID = s.StaffID) AS SubjectsCount
FROM staff s
LEFT JOIN accounts a ON a.AccountID = s.AccountID
LEFT JOIN cost_centers cc ON cc.CostCenterID = s.CostCenterID
LEFT JOIN subjects sub ON sub.SubjectID = s.SpecialtySubjectID
WHERE s.StaffID = @id LIMIT 1");
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        // No row means the id is unknown, so null is returned instead of throwing.
        if (!await r.ReadAsync()) return null;
        return new StaffListItem(
            DbRows.Int(r, "StaffID"), DbRows.Text(r, "StaffCode"), DbRows.Text(r, "FullName"),
            DbRows.Text(r, "StaffType"),
            TypeNames.GetValueOrDefault(DbRows.Text(r, "StaffType"), DbRows.Text(r, "StaffType")),
            r.IsDBNull(r.GetOrdinal("Phone")) ? null : DbRows.Text(r, "Phone"),
            r.IsDBNull(r.GetOrdinal("Email")) ? null : DbRows.Text(r, "Email"),
            r.IsDBNull(r.GetOrdinal("DepartmentName")) ? null : DbRows.Text(r, "DepartmentName"),
            r.IsDBNull(r.GetOrdinal("JobTitle")) ? null : DbRows.Text(r, "JobTitle"),
            r.IsDBNull(r.GetOrdinal("Qualification")) ? null : DbRows.Text(r, "Qualification"),
            r.IsDBNull(r.GetOrdinal("HireDate")) ? null : DbRows.DateVal(r, "HireDate"),
            DbRows.Decimal(r, "SalaryAmount"),
            r.IsDBNull(r.GetOrdinal("AccountID")) ? null : DbRows.Int(r, "AccountID"),
            DbRows.Text(r, "AccountCode"),
            DbRows.Text(r, "AccountName"),
            r.IsDBNull(r.GetOrdinal("CostCenterID")) ? null : DbRows.Int(r, "CostCenterID"),
            DbRows.Text(r, "CostCenterLabel"),
            DbRows.Text(r, "Status"),
            StatusNames.GetValueOrDefault(DbRows.Text(r, "Status"), DbRows.Text(r, "Status")),
            r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
            DbRows.Int(r, "SubjectsCount"),
            r.IsDBNull(r.GetOrdinal("SpecialtySubjectID")) ? null : DbRows.Int(r, "SpecialtySubjectID"),
            r.IsDBNull(r.GetOrdinal("BirthDate")) ? null : DbRows.DateVal(r, "BirthDate"),
            r.IsDBNull(r.GetOrdinal("Gender")) ? null : DbRows.Text(r, "Gender"),
            r.IsDBNull(r.GetOrdinal("SchoolStartDate")) ? null : DbRows.DateVal(r, "SchoolStartDate"),
            r.IsDBNull(r.GetOrdinal("Address")) ? null : DbRows.Text(r, "Address"),
            PhotoPath: DbRows.TextOrNull(r, "PhotoPath"), QrToken: DbRows.TextOrNull(r, "QrToken"),
            BankName: r.IsDBNull(r.GetOrdinal("BankName")) ? null : DbRows.Text(r, "BankName"),
            IBAN: r.IsDBNull(r.GetOrdinal("IBAN")) ? null : DbRows.Text(r, "IBAN"),
            BankAccountNo: DbRows.TextOrNull(r, "BankAccountNo"),
            LeftDate: r.IsDBNull(r.GetOrdinal("LeftDate")) ? null : DbRows.DateVal(r, "LeftDate"),
            ContractEndDate: r.IsDBNull(r.GetOrdinal("ContractEndDate")) ? null : DbRows.DateVal(r, "ContractEndDate"),
            HikvisionEmployeeNo: DbRows.TextOrNull(r, "HikvisionEmployeeNo"),
            HikvisionFaceStatus: DbRows.TextOrNull(r, "HikvisionFaceStatus"),
            HikvisionDeviceName: DbRows.TextOrNull(r, "HikvisionDeviceName"));
    }

    public async Task<StaffListItem?> CreateAsync(SaveStaffRequest req, int userId)
    {
        // Validate may rewrite the request (LeftDate cleared or truncated, bank fields
        // normalized), so the returned copy must be used from here on.
        req = Validate(req);
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        // Code generation, the duplicate check, the insert and account creation share this
        // transaction, so any failure rolls all of them back together.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // A blank StaffCode gets a generated code such as TH-0007 from GenerateCodeAsync. A
            // supplied code is trimmed, so " TH-1 " is stored as "TH-1".
            var code = string.IsNullOrWhiteSpace(req.StaffCode) ? await GenerateCodeAsync(conn, tx, req.StaffType) : req.StaffCode.Trim();

            // The uniqueness check is done here in code: a count above zero for the same code
            // throws before anything is inserted.
            await using (var dupCmd = conn.CreateCommand("SELECT COUNT(*) FROM staff WHERE StaffCode=@code", tx))
            {
                dupCmd.Parameters.AddWithValue("@code", code);
                if (Convert.ToInt32(await dupCmd.ExecuteScalarAsync()) > 0)
                    throw new InvalidOperationException($"کد پرسنلی «{code}» قبلاً برای فرد دیگری ثبت شده است.");
            }

            // A chosen account must pass EnsureLinkableAccountAsync. The staff id is null because
            // the row does not exist yet, so no existing link can let the account through.
            if (req.AccountID.HasValue)
                await EnsureLinkableAccountAsync(conn, tx, null, req.AccountID.Value);

            // The INSERT and SELECT LAST_INSERT_ID() run as one command, so the scalar result is
            // the new StaffID from the same connection.
            await using var cmd = conn.CreateCommand(@"
INSERT INTO staff
    (StaffCode,FullName,StaffType,Phone,Email,DepartmentName,JobTitle,Qualification,
     HireDate,SalaryAmount,AccountID,CostCenterID,Status,Notes,
     SpecialtySubjectID,BirthDate,Gender,SchoolStartDate,Address,
     LeftDate,ContractEndDate,BankName,IBAN,BankAccountNo,CreatedBy)
VALUES
    (@code,@fn,@type,@ph,@em,@dp,@jt,@qu,
     @hd,@sa,@aid,@cc,@status,@notes,
     @sub,@bdate,@gend,@ssd,@addr,
     @ld,@ced,@bn,@ib,@ban,@uid);
SELECT LAST_INSERT_ID();", tx);
            SetParams(cmd, req, code, userId);
            var idObj = await cmd.ExecuteScalarAsync();
            var id = Convert.ToInt32(idObj);

            /* ⑥: حساب حسابداری کارمند ایجاد کن و به staff.AccountID وصل کن. */
            var accId = req.AccountID;
            // With no chosen account, CreateStaffAccountAsync builds one under the type's parent
            // and writes the new AccountID into the staff row itself. The returned id is only kept
            // in accId.
            if (!accId.HasValue)
            {
                var createdId = await CreateStaffAccountAsync(conn, tx, id, code, req.FullName, req.StaffType, req.Phone, null);
                accId = createdId;
            }
            else
            {
                // With a chosen account, its id is written to the staff row by StaffID.
                await using var updateStaff = conn.CreateCommand(@"
UPDATE staff SET AccountID=@aid WHERE StaffID=@id;", tx);
                updateStaff.Parameters.AddWithValue("@aid", accId.Value);
                updateStaff.Parameters.AddWithValue("@id", id);
                await updateStaff.ExecuteNonQueryAsync();
            }

            // GetByIdAsync reads on its own connection, so the new row must be committed before it
            // can be read back there.
            await tx.CommitAsync();

            return await GetByIdAsync(id);
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    public async Task<StaffListItem?> UpdateAsync(int id, SaveStaffRequest req, int userId)
    {
        // As in CreateAsync, the validated copy replaces req for every later step.
        req = Validate(req);
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The current code is read inside the transaction. An unknown id throws here, before
            // any write.
            await using var currentCmd = conn.CreateCommand("SELECT StaffCode FROM staff WHERE StaffID=@id LIMIT 1", tx);
            currentCmd.Parameters.AddWithValue("@id", id);
            var currentCode = (await currentCmd.ExecuteScalarAsync())?.ToString()
                ?? throw new InvalidOperationException("فرد یافت نشد.");
            // A blank StaffCode keeps the current code, so a code can be changed but not cleared.
            var code = string.IsNullOrWhiteSpace(req.StaffCode) ? currentCode : req.StaffCode.Trim();

            // The duplicate check excludes this row, so saving a record with its own unchanged
            // code passes.
            await using (var dupCmd = conn.CreateCommand("SELECT COUNT(*) FROM staff WHERE StaffCode=@code AND StaffID<>@id", tx))
            {
                dupCmd.Parameters.AddWithValue("@code", code);
                dupCmd.Parameters.AddWithValue("@id", id);
                if (Convert.ToInt32(await dupCmd.ExecuteScalarAsync()) > 0)
                    throw new InvalidOperationException($"کد پرسنلی «{code}» قبلاً برای فرد دیگری ثبت شده است.");
            }

            // Passing the staff id lets EnsureLinkableAccountAsync accept the account this row
            // already holds.
            if (req.AccountID.HasValue)
                await EnsureLinkableAccountAsync(conn, tx, id, req.AccountID.Value);

            // The UPDATE writes AccountID from the request. A request without AccountID therefore
            // leaves the row unlinked at this point, and the step below creates a new account for
            // it.
            await using var cmd = conn.CreateCommand(@"
UPDATE staff SET
    StaffCode=@code,FullName=@fn,StaffType=@type,Phone=@ph,Email=@em,
    DepartmentName=@dp,JobTitle=@jt,Qualification=@qu,HireDate=@hd,SalaryAmount=@sa,
    AccountID=@aid,CostCenterID=@cc,Status=@status,Notes=@notes,
    SpecialtySubjectID=@sub,BirthDate=@bdate,Gender=@gend,SchoolStartDate=@ssd,Address=@addr,
    LeftDate=@ld,ContractEndDate=@ced,BankName=@bn,IBAN=@ib,BankAccountNo=@ban,
    ModifiedBy=@uid
WHERE StaffID=@id", tx);
            SetParams(cmd, req, code, userId);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();

            /* حساب حسابداری کارمند: در صورت نبود ایجاد و نام آن با اطلاعات جدید به‌روز می‌شود. */
            string? staffCode = null; int? accId = null;
            // Code and AccountID are read again after the UPDATE, so the account step works from
            // the values just stored.
            await using (var accCmd = conn.CreateCommand("SELECT StaffCode, AccountID FROM staff WHERE StaffID=@id LIMIT 1", tx))
            {
                accCmd.Parameters.AddWithValue("@id", id);
                await using var r = await accCmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                { staffCode = DbRows.Text(r, "StaffCode"); accId = r.IsDBNull(r.GetOrdinal("AccountID")) ? null : DbRows.Int(r, "AccountID"); }
            }

            // Only a row that has a code but no linked account gets a new account here.
            if (!accId.HasValue && !string.IsNullOrEmpty(staffCode))
                accId = await CreateStaffAccountAsync(conn, tx, id, staffCode, req.FullName, req.StaffType, req.Phone, null);

            // The linked account is renamed to "label - full name - code", the same format
            // CreateStaffAccountAsync uses, so the account name follows name and type changes. The
            // label mapping must stay in step with the one there.
            if (accId.HasValue && !string.IsNullOrEmpty(staffCode))
            {
                // Every type other than DRIVER, OWNER and TEACHER gets the generic label.
                var additions = req.StaffType switch
                {
                    "DRIVER" => "راننده",
                    "OWNER" => "مالک",
                    "TEACHER" => "معلم",
                    _ => "پرسنل"
                };
                var accountName = $"{additions} - {req.FullName.Trim()} - {staffCode}";
                await using var renameAccount = conn.CreateCommand("UPDATE accounts SET AccountName=@name WHERE AccountID=@a", tx);
                renameAccount.Parameters.AddWithValue("@name", accountName);
                renameAccount.Parameters.AddWithValue("@a", accId.Value);
                await renameAccount.ExecuteNonQueryAsync();
            }

            // The person is flagged as changed for device enrolment inside the transaction, so the
            // flag rolls back together with the update on failure.
            await TeldaLio.Web.Services.Devices.DeviceEnrollmentService.MarkStaffChangedAsync(conn, tx, id, false);

            await tx.CommitAsync();
            // KickAll runs only after commit, so the sync service sees the committed data. With no
            // sync service, nothing is nudged.
            _deviceSync?.KickAll();
            return await GetByIdAsync(id);
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>pre-check سبک برای دیالوگ حذف — بدون تماس دستگاه/واتساپ.</summary>
    public async Task<StaffDeleteInfo> GetDeleteInfoAsync(int id)
    {
        // Runs the same checks as DeleteCoreAsync, in the same order (missing row, positive
        // balance, class supervision or subject assignments), without changing anything. The
        // result describes which outcome a delete would have.
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        string? staffCode = null; int? accID = null;
        await using (var c = conn.CreateCommand(@"SELECT StaffCode, AccountID FROM staff WHERE StaffID=@id LIMIT 1"))
        {
            c.Parameters.AddWithValue("@id", id);
            await using var r = await c.ExecuteReaderAsync();
            if (await r.ReadAsync())
            { staffCode = DbRows.Text(r, "StaffCode"); accID = r.IsDBNull(r.GetOrdinal("AccountID")) ? null : DbRows.Int(r, "AccountID"); }
        }
        // An unknown id yields a descriptive result here instead of the exception DeleteCoreAsync
        // throws.
        if (staffCode is null) return new StaffDeleteInfo("محدود به حذف", "فرد یافت نشد.", false, false);
        var hasBalance = false;
        // The balance is total credit minus total debit over all document lines of the account.
        // Only a result above zero blocks deletion; for example, credit 500 and debit 200 give
        // 300, which blocks, while a zero or negative balance lets it continue.
        if (accID.HasValue)
        { await using var b = conn.CreateCommand(@"SELECT COALESCE(SUM(CreditAmount)-SUM(DebitAmount),0) FROM documentlines WHERE AccountID=@a"); b.Parameters.AddWithValue("@a", accID.Value);
          hasBalance = Convert.ToDecimal(await b.ExecuteScalarAsync() ?? 0) > 0; }
        if (hasBalance) return new StaffDeleteInfo("حذف + درج در گروه محدود به حذف",
            "تراز حسابداری این کارمند مثبت است. ابتدا موجودی را در حسابداری تسویه کنید و سپس دوباره امتحان کنید.", false, true);
        // Counts active class sections this person supervises plus their subject assignments. Any
        // reference means the delete would only deactivate the person.
        await using var refs = conn.CreateCommand(@"SELECT (SELECT COUNT(*) FROM class_sections WHERE SupervisorStaffID=@id AND IsDeleted=0) + (SELECT COUNT(*) FROM staff_subject WHERE StaffID=@id)");
        refs.Parameters.AddWithValue("@id", id);
        return Convert.ToInt32(await refs.ExecuteScalarAsync() ?? 0) > 0
            ? new StaffDeleteInfo("حذف + درج در گروه محدود به حذف", "در صورت تایید، این شخص از گروه حذف و در گروه محدود به حذف درج می‌شود.", false, false)
            : new StaffDeleteInfo("حذف", "در صورت تایید، این شخص از گروه حذف می‌شود، واگذاری‌های دستگاه پایان می‌یابند و از سیستم حضور و غیاب حذف می‌شود.", true, false);
    }

    /// <summary>
    /// Device-sync flagging happens after DeleteCoreAsync returns, on a fresh connection with no
    /// transaction. It runs for every outcome that does not throw, including deactivation.
    /// </summary>
    public async Task<(string Action, string Detail)> DeleteAsync(int id, bool deactivateOnly = false, bool deleteAccount = true)
    {
        var result = await DeleteCoreAsync(id, deactivateOnly, deleteAccount);
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        await TeldaLio.Web.Services.Devices.DeviceEnrollmentService.MarkStaffChangedAsync(conn, null, id, true);
        _deviceSync?.KickAll();
        return result;
    }

    /// <summary>
    /// The checks run in a fixed order and each outcome returns early. A missing row throws;
    /// deactivateOnly sets LEFT; a positive balance or any reference also sets LEFT. Only when none
    /// of these apply are the row and, if requested, its account deleted.
    /// </summary>
    private async Task<(string Action, string Detail)> DeleteCoreAsync(int id, bool deactivateOnly, bool deleteAccount)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        /* ۱) خواندن حساب سند واقعی */
        await using var accCmd = conn.CreateCommand("SELECT StaffCode, AccountID FROM staff WHERE StaffID=@id LIMIT 1");
        accCmd.Parameters.AddWithValue("@id", id);
        string? staffCode = null; int? accId = null;
        await using (var r = await accCmd.ExecuteReaderAsync())
            if (await r.ReadAsync())
            { staffCode = DbRows.Text(r, "StaffCode"); accId = r.IsDBNull(r.GetOrdinal("AccountID")) ? null : DbRows.Int(r, "AccountID"); }

        // Unlike GetDeleteInfoAsync, a missing row throws here.
        if (staffCode is null)
            throw new InvalidOperationException("فرد یافت نشد.");

        // deactivateOnly skips every other check. It sets Status to LEFT and ModifiedDate only;
        // LeftDate and the linked account are left as they were.
        if (deactivateOnly)
        {
            await using var dc = conn.CreateCommand("UPDATE staff SET Status='LEFT',ModifiedDate=NOW() WHERE StaffID=@id");
            dc.Parameters.AddWithValue("@id", id); await dc.ExecuteNonQueryAsync();
            return (TextCatalog.RemovedActiveTitle, TextCatalog.RemovedActiveMessage);
        }

        var hasBalance = false;
        if (accId.HasValue)
        {
            await using var b = conn.CreateCommand("SELECT COALESCE(SUM(CreditAmount)-SUM(DebitAmount),0) FROM documentlines WHERE AccountID=@a");
            b.Parameters.AddWithValue("@a", accId.Value);
            // This uses the same balance rule as GetDeleteInfoAsync: only credit minus debit above
            // zero counts.
            if (Convert.ToDecimal(await b.ExecuteScalarAsync() ?? 0) > 0) hasBalance = true;
        }

        if (hasBalance)
        {
            // A positive balance turns the delete into a deactivation, so the account and its
            // document lines stay in place.
            await using var dc = conn.CreateCommand("UPDATE staff SET Status='LEFT',ModifiedDate=NOW() WHERE StaffID=@id");
            dc.Parameters.AddWithValue("@id", id); await dc.ExecuteNonQueryAsync();
            return (TextCatalog.RemovedActiveTitle, "تراز حسابداری این کارمند مثبت است. ابتدا موجودی را در حسابداری تسویه کنید و سپس دوباره امتحان کنید.");
        }

        await using var refs = conn.CreateCommand("SELECT (SELECT COUNT(*) FROM class_sections WHERE SupervisorStaffID=@id AND IsDeleted=0) + (SELECT COUNT(*) FROM staff_subject WHERE StaffID=@id)");
        refs.Parameters.AddWithValue("@id", id);
        // Any supervised section or subject assignment keeps the row, marked LEFT, so those
        // references still point at an existing staff row.
        if (Convert.ToInt32(await refs.ExecuteScalarAsync()) > 0)
        {
            await using var dc = conn.CreateCommand("UPDATE staff SET Status='LEFT',ModifiedDate=NOW() WHERE StaffID=@id");
            dc.Parameters.AddWithValue("@id", id); await dc.ExecuteNonQueryAsync();
            return (TextCatalog.RemovedActiveTitle, "این شخص در سوابق دیگر استفاده شده است؛ به‌جای حذف، غیرفعال شد.");
        }

        // Only the hard delete uses a transaction, so removing the staff row and the account
        // succeed or fail together.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The staff DELETE statement comes from TextCatalog and must use the @id parameter
            // that Exec binds.
            await Exec(conn, tx, TextCatalog.StaffRemovalStaffDelete, id);
            if (accId.HasValue && deleteAccount)
            {
                // The parent id is read before the account is deleted, while it can still be
                // looked up. It is then passed to RefreshAsync so the parent's tree flags are
                // recomputed.
                var accountParentId = await AccountTreeFlags.GetParentAsync(conn, tx, accId.Value);

                await using var delAcc = conn.CreateCommand("DELETE FROM accounts WHERE AccountID=@a", tx);
                delAcc.Parameters.AddWithValue("@a", accId.Value); await delAcc.ExecuteNonQueryAsync();
                await AccountTreeFlags.RefreshAsync(conn, tx, accountParentId);
            }

            await tx.CommitAsync();
            // The "account kept" message is returned only when an account was linked and
            // deleteAccount was false.
            return (TextCatalog.RemovedCompletelyTitle, accId.HasValue && !deleteAccount
                ? "شخص حذف شد؛ حساب حسابداری او حفظ شد."
                : TextCatalog.RemovedCompletelyMessage);
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// An account can be linked only if it exists, is not frozen, is usable in documents, and is
    /// not used by another non-deleted staff row or student. An account already linked to this same
    /// staff row passes at once.
    /// </summary>
    private static async Task EnsureLinkableAccountAsync(DbConnection conn, DbTransaction tx, int? staffId, int accountId)
    {
        await using var cmd = conn.CreateCommand(@"
SELECT
 COALESCE(a.frozen_status,0) AS IsFrozen,
 CASE WHEN a.can_be_used_in_documents=1 THEN 0 ELSE 1 END AS IsGroupAccount,
 (SELECT COUNT(*) FROM staff
   WHERE AccountID=@aid
     AND Status<>'DELETED'
     AND (@sid IS NULL OR StaffID<>@sid)) AS UsedByStaff,
 (SELECT COUNT(*) FROM staff
   WHERE AccountID=@aid
     AND StaffID=@sid) AS AlreadyLinked,
 (SELECT COUNT(*) FROM students
   WHERE AccountID=@aid
     AND Status<>'DELETED') AS UsedByStudent
FROM accounts a
WHERE a.AccountID=@aid",
            tx);
        cmd.Parameters.AddWithValue("@aid", accountId);
        // A null staffId is sent as DBNull. Then "@sid IS NULL" drops the self-exclusion, and
        // StaffID=@sid matches nothing under SQL NULL rules, so AlreadyLinked is 0 for a new
        // record.
        cmd.Parameters.AddWithValue("@sid", staffId as object ?? DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            throw new InvalidOperationException("حساب انتخاب‌شده معتبر نیست.");
        // Columns are read by position, so the SELECT order (IsFrozen, IsGroupAccount,
        // UsedByStaff, AlreadyLinked, UsedByStudent) must be kept. The existing-link check comes
        // first, so re-saving a row with its current account passes even if that account is now
        // frozen or a group account.
        if (Convert.ToInt32(r.GetValue(3)) > 0)
            return;
        // Use by a student is reported with its own message, before the frozen, group and
        // staff-use checks.
        if (Convert.ToInt32(r.GetValue(4)) > 0)
            throw new InvalidOperationException(TextCatalog.ParticipatingAccountInUseForStudent);
        if (Convert.ToInt32(r.GetValue(0)) == 1 || Convert.ToInt32(r.GetValue(1)) == 1 || Convert.ToInt32(r.GetValue(2)) > 0)
            throw new InvalidOperationException(TextCatalog.ParticipatingAccountInUseForStaff);
    }

    private static async Task Exec(DbConnection conn, DbTransaction tx, string sql, int id)
    {
        await using var cmd = conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Looks up the parent account used for a staff type's accounts. Returns null when that parent
    /// row is missing, which CreateStaffAccountAsync turns into an exception.
    /// </summary>
    private static async Task<AccountParent?> GetStaffAccountParentAsync(
    DbConnection connection,
    DbTransaction transaction,
    string? staffType)
    {
        // The select list is built from TextCatalog fragments. The reader below reads by the names
        // AccountID, AccLevel, AccountType and DMType, so those fragments must produce exactly
        // those column names.
        await using var command = connection.CreateCommand($@"
SELECT
  {TextCatalog.StaffAccountReferenceParentId},
  pa.AccountCode,
 {TextCatalog.StaffAccountReferenceParentLevel},
 {TextCatalog.StaffAccountReferenceParentType},
  {TextCatalog.StaffAccountReferenceParentDm},
  pa.AccountCatID
FROM accounts AS pa
WHERE pa.AccountID = @parentID
LIMIT 1", transaction);

        // DRIVER and OWNER share one parent, TEACHER has its own, and every other type, including
        // null, uses the default parent id.
        command.Parameters.AddWithValue("@parentID", staffType switch
        {
            "DRIVER" => 31285,
            "OWNER" => 31285,
            "TEACHER" => 4457,
            _ => 11
        });

        await using var reader = await command.ExecuteReaderAsync();

        if (!await reader.ReadAsync()) return null;

        return new AccountParent(
            DbRows.Int(reader, "AccountID"),
            DbRows.Text(reader, "AccountCode"),
            DbRows.Int(reader, "AccLevel"),
            DbRows.Text(reader, "AccountType"),
            DbRows.Int(reader, "DMType"),
            reader.IsDBNull(reader.GetOrdinal("AccountCatID"))
                ? null
                : DbRows.Int(reader, "AccountCatID")
        );
    }

    /// <summary>
    /// Finds the next free child code under a parent. It takes the largest numeric tail among the
    /// parent's direct level-4 children whose code is the parent code plus four characters, adds
    /// one, and appends it zero-padded.
    /// </summary>
    private static async Task<string> GenerateChildAccountCodeAsync(
        DbConnection connection,
        DbTransaction transaction,
        AccountParent parent)
    {
        await using var command = connection.CreateCommand(@"
SELECT CAST(SUBSTRING(
    accounts.AccountCode,
    CHAR_LENGTH(@parentCode) + 1
) AS SIGNED) AS AccountTail
FROM accounts_hesabdari_tree AS accounts_hesabdari_tree_child
INNER JOIN accounts
    ON accounts.AccountID = accounts_hesabdari_tree_child.childaccountid
WHERE accounts_hesabdari_tree_child.parentaccountid = @parentID
  AND accounts_hesabdari_tree_child.level = 1
  AND accounts_hesabdari_tree_child.child_accounts_total_code_length = 4
  AND accounts.AccLevel = 4
  AND accounts.AccountCode LIKE CONCAT(@parentCode, '____')
ORDER BY 1 DESC
LIMIT 1", transaction);

        command.Parameters.AddWithValue("@parentCode", parent.AccountCode);
        command.Parameters.AddWithValue("@parentID", parent.AccountID);
        // With no children, the scalar is null and Convert.ToInt32 gives 0, so the first code is
        // the parent code plus "0001". If the highest tail is 0042, the next one is 0043.
        var next = Convert.ToInt32(await command.ExecuteScalarAsync()) + 1;
        // Four digits allow tails up to 9999. Past that, an exception is thrown instead of
        // producing a five-digit tail that the LIKE pattern above would never match again.
        if (next > 9999)
            throw new InvalidOperationException("ظرفیت تخصیص کد حساب استخدامی در این گروه تمام شده است.");

        // For example, parent code 3101 and next 43 give 31010043.
        return $"{parent.AccountCode}{next:0000}";
    }

    /// <summary>
    /// Creates the person's own account as a child of the type's parent and links it to the staff
    /// row. It must run inside the caller's transaction, which owns commit and rollback.
    /// </summary>
    private static async Task<int> CreateStaffAccountAsync(
    DbConnection connection,
    DbTransaction transaction,
    int staffId,
    string staffCode,
    string fullName,
    string? staffType,
    string? phone,
    string? address)
    {
        var parent = await GetStaffAccountParentAsync(connection, transaction, staffType)
            ?? throw new InvalidOperationException("حساب والد استخدامی برای ایجاد حساب داخل درخت یافت نشد.");
        var accountCode = await GenerateChildAccountCodeAsync(connection, transaction, parent);
        var additions = staffType switch
        {
            "DRIVER" => "راننده",
            "OWNER" => "مالک",
            "TEACHER" => "معلم",
            _ => "پرسنل"
        };
        var accountName = $"{additions} - {fullName.Trim()} - {staffCode}";

        // Once it has a child, the parent is marked as not usable in documents.
        // EnsureLinkableAccountAsync treats such accounts as group accounts and refuses to link
        // them.
        await using (var markParent = connection.CreateCommand(@"
UPDATE accounts SET can_be_used_in_documents=0 WHERE AccountID=@parentId;", transaction))
        {
            markParent.Parameters.AddWithValue("@parentId", parent.AccountID);
            await markParent.ExecuteNonQueryAsync();
        }

        // The new account sits one level below the parent and copies its account type, DM type and
        // category. The literals set balance effect, document use, frozen status and status to 1,
        // 1, 0 and 1.
        await using var insertAccount = connection.CreateCommand(@"
INSERT INTO accounts
(
  AccountCode,
 AccLevel,
 AccountName,
 ParentAccountID,
 AccountType,
 DMType,
  AccountCatID,
  effect_of_account_on_balance,
 can_be_used_in_documents,
 frozen_status,
 status,
 Notes,
 MobileNo,
 PhoneNo,
 ContactName
)
VALUES
(
    @code,
    @level,
    @name,
    @parentID,
    @accType,
  @dmType,
    @catID,
     1,
     1,
     0,
     1,
  @notes,
  @ph,
  @addr,
  @contact
);
SELECT LAST_INSERT_ID();", transaction);
        insertAccount.Parameters.AddWithValue("@code", accountCode);
        insertAccount.Parameters.AddWithValue("@level", parent.AccLevel + 1);
        insertAccount.Parameters.AddWithValue("@name", accountName);
        insertAccount.Parameters.AddWithValue("@parentID", parent.AccountID);
        insertAccount.Parameters.AddWithValue("@accType", parent.AccountType);
        insertAccount.Parameters.AddWithValue("@dmType", parent.DMType);
        // A missing parent category is stored as NULL.
        insertAccount.Parameters.AddWithValue("@catID", parent.AccountCatID is null ? DBNull.Value : parent.AccountCatID);
        insertAccount.Parameters.AddWithValue("@notes", "کد پرسنلی: " + staffCode);
        // A blank phone or address is stored as NULL; any other value is trimmed.
        insertAccount.Parameters.AddWithValue("@ph", string.IsNullOrWhiteSpace(phone) ? DBNull.Value : phone.Trim());
        insertAccount.Parameters.AddWithValue("@addr", string.IsNullOrWhiteSpace(address) ? DBNull.Value : address.Trim());
        insertAccount.Parameters.AddWithValue("@contact", fullName.Trim());

        // LAST_INSERT_ID() from the same command gives the new account id, which is then written
        // to the staff row.
        var accountID = Convert.ToInt32(await insertAccount.ExecuteScalarAsync());
        await using var updateStaff = connection.CreateCommand(@"
UPDATE staff SET AccountID=@accountId WHERE StaffID=@staffId;", transaction);
        updateStaff.Parameters.AddWithValue("@accountId", accountID);
        updateStaff.Parameters.AddWithValue("@staffId", staffId);
        await updateStaff.ExecuteNonQueryAsync();

        return accountID;
    }


    /// <summary>
    /// Returns at most 20 staff rows (StaffID, FullName, Phone) ordered by name, each as a
    /// dictionary. A blank query returns the first 20 of all staff; otherwise the trimmed text is
    /// compared with LIKE as given, with no wildcards added here.
    /// </summary>
    public async Task<IReadOnlyList<object>> GetTeachersLookupAsync(string? q)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            @"SELECT StaffID,FullName,Phone FROM staff WHERE (@q IS NULL OR FullName LIKE @q) ORDER BY FullName LIMIT 20");
        cmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        return await ReadObjectsAsync(cmd);
    }

    /// <summary>
    /// Checks required fields and allowed codes, then returns a normalized copy. LeftDate is kept
    /// only for LEFT and cut to a date; IBAN and account digits become ASCII and may swap fields;
    /// blank bank values become null.
    /// </summary>
    private static SaveStaffRequest Validate(SaveStaffRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.FullName)) throw new InvalidOperationException("نام و نام خانوادگی الزامی است.");
        // StaffType must be one of seven codes and Status one of three. The match is exact and
        // case-sensitive, so a lower-case "teacher" is rejected.
        if (!new[] { "TEACHER", "DRIVER", "OWNER", "DM", "GUARD", "CLEANER", "OTHER" }.Contains(req.StaffType))
            throw new InvalidOperationException("نوع پرسنل نامعتبر است.");
        if (!new[] { "ACTIVE", "SUSPENDED", "LEFT" }.Contains(req.Status))
            throw new InvalidOperationException("وضعیت نامعتبر است.");
        // A salary of zero is allowed; only a negative value is rejected.
        if (req.SalaryAmount < 0)
            throw new InvalidOperationException("مبلغ حقوق نمی‌تواند منفی باشد.");

        // ✅ اعتبارسنجی LeftDate
        if (req.Status == "LEFT")
        {
            // LEFT status requires a LeftDate.
            if (req.LeftDate is null)
                throw new InvalidOperationException("برای وضعیت «ترک خدمت» تاریخ خروج الزامی است.");

            // Dates are compared without time, so a leave date on the hire day passes and one day
            // earlier fails.
            if (req.HireDate is not null && req.LeftDate.Value.Date < req.HireDate.Value.Date)
                throw new InvalidOperationException("تاریخ خروج نمی‌تواند قبل از تاریخ استخدام باشد.");

            // The latest allowed LeftDate is one year after today; anything later is rejected.
            if (req.LeftDate.Value.Date > DateTime.Today.AddYears(1))
                throw new InvalidOperationException("تاریخ خروج بیش از یک سال آینده نمی‌تواند باشد.");

            // The time of day is dropped from LeftDate before saving.
            req = req with { LeftDate = req.LeftDate.Value.Date };
        }
        else
        {
            // وضعیت LEFT نیست → LeftDate را به null تنظیم کن
            req = req with { LeftDate = null };
        }

        // ✅ سازگاری تاریخ‌های استخدام و پایان قرارداد
        if (req.ContractEndDate is { } ced && req.HireDate is { } hd)
        {
            // ContractEndDate is checked only when both dates are present, and an end date on the
            // hire day is allowed.
            if (ced.Date < hd.Date)
                throw new InvalidOperationException("تاریخ پایان قرارداد نمی‌تواند قبل از تاریخ استخدام باشد.");
        }
        /* ۰) یکپارچه‌سازی برای ذخیرهٔ درست در SQL: مقادیر رقم‌های فارسی/
               عربی به لاتین برای IBAN/حساب تبدیل می‌شوند. */
        string? iban = NormalizeDigits(req.IBAN)?.Trim();
        // Both values pass through NormalizeDigits first, so Persian or Arabic digits are checked
        // and stored as ASCII.
        string? acc = NormalizeDigits(req.BankAccountNo)?.Trim();

        // اگر IBAN واقعی نیست اما در خانۀ شماره حساب عدد هست → انتقال
        if (!string.IsNullOrWhiteSpace(iban) &&
            !iban.StartsWith("IR", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(acc) &&
            iban.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '/'))
        {
            // An IBAN value that does not start with IR and contains only ASCII letters, digits,
            // space, dash or slash moves into an empty account field. For example, IBAN
            // "0123-4567" with no account becomes account "0123-4567" and IBAN null.
            acc = iban;
            iban = null;
        }
        // اگر شمارهٔ حساب با IR شروع شود و شبای معتبر باشد → به IBAN منتقل
        if (!string.IsNullOrWhiteSpace(acc) &&
            acc.StartsWith("IR", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(iban))
        {
            // Iban.Validate returns null for a valid value and error text otherwise. An IR value
            // moves from the account field to IBAN only when it validates; otherwise it stays in
            // the account field.
            var ibanNorm = TeldaLio.Web.Services.Iban.Normalize(acc);
            if (ibanNorm is not null && TeldaLio.Web.Services.Iban.Validate(ibanNorm) is null)
            { iban = ibanNorm; acc = null; }
        }

        // ✅ اعتبارسنجی شماره شبا با Validate
        var normIban = TeldaLio.Web.Services.Iban.Normalize(iban);
        // When Normalize gives null, no validation runs and the IBAN is stored as null.
        if (normIban != null)
        {
            var err = TeldaLio.Web.Services.Iban.Validate(normIban);
            // The validator's own message becomes the exception text.
            if (err != null) throw new InvalidOperationException(err);
        }

        // ✅ شماره حساب بانکی — حروف و ارقام لاتین، فاصله، خط تیره و اسلش
        var normAcc = string.IsNullOrWhiteSpace(acc) ? null : acc;
        // An account number longer than 40 characters, or containing any other character, is
        // rejected.
        if (normAcc != null && (normAcc.Length > 40 || !normAcc.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '/')))
            throw new InvalidOperationException("شمارهٔ حساب نامعتبر است.");

        var normBank = string.IsNullOrWhiteSpace(req.BankName) ? null : req.BankName.Trim();
        // The bank name is trimmed and limited to 120 characters.
        if (normBank != null && normBank.Length > 120)
            throw new InvalidOperationException("نام بانک طولانی است.");

        // The returned copy carries the normalized bank fields, and callers must use it instead of
        // the original request.
        return req with { IBAN = normIban, BankAccountNo = normAcc, BankName = normBank };
    }

    /* ارقام فارسی/عربی را به ASCII برمی‌گرداند تا در ذخیره-سازی یکدست
       و قابل جست‌وجو بمانند. */
    private static string? NormalizeDigits(string? input)
    {
        // Maps Arabic-Indic digits (U+0660..U+0669) and Extended Arabic-Indic digits
        // (U+06F0..U+06F9) to ASCII 0..9 and leaves every other character unchanged; blank input
        // gives null. For example, U+06F5 becomes '5'.
        if (string.IsNullOrWhiteSpace(input)) return null;
        var sb = new System.Text.StringBuilder(input.Length);
        foreach (var ch in input)
        {
            if (ch is >= '\u0660' and <= '\u0669') sb.Append((char)('0' + (ch - '\u0660')));
            else if (ch is >= '\u06F0' and <= '\u06F9') sb.Append((char)('0' + (ch - '\u06F0')));
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    private static void SetParams(DbCommand cmd, SaveStaffRequest req, string code, int userId)
    {
        cmd.Parameters.AddWithValue("@code", code);
        cmd.Parameters.AddWithValue("@fn", req.FullName.Trim());
        cmd.Parameters.AddWithValue("@type", req.StaffType);
        cmd.Parameters.AddWithValue("@ph", req.Phone ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@em", req.Email ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@dp", req.DepartmentName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@jt", req.JobTitle ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@qu", req.Qualification ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@hd", req.HireDate.HasValue ? req.HireDate.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@sa", req.SalaryAmount);
        cmd.Parameters.AddWithValue("@aid", req.AccountID.HasValue ? req.AccountID.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@cc", req.CostCenterID.HasValue ? req.CostCenterID.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@status", req.Status);
        cmd.Parameters.AddWithValue("@notes", req.Notes ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@sub", req.SpecialtySubjectID.HasValue ? req.SpecialtySubjectID.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@bdate", req.BirthDate.HasValue ? req.BirthDate.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@gend", req.Gender ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ssd", req.SchoolStartDate.HasValue ? req.SchoolStartDate.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@addr", req.Address ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ld", req.LeftDate.HasValue ? req.LeftDate.Value : DBNull.Value);
        // ContractEndDate is cut to a date here, while LeftDate was already cut in Validate.
        cmd.Parameters.AddWithValue("@ced", req.ContractEndDate.HasValue ? req.ContractEndDate.Value.Date : DBNull.Value);
        cmd.Parameters.AddWithValue("@bn", req.BankName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ib", req.IBAN ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ban", req.BankAccountNo ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@uid", userId);
    }

    /// <summary>
    /// Adds search parameters under the same non-blank checks as the WHERE fragments in
    /// SearchAsync. It is called once for each command, because each command needs its own
    /// parameter set.
    /// </summary>
    private static void AddParams(DbCommand cmd, string? q, string? staffType, string? status)
    {
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", "%" + q.Trim() + "%");
        // @norm is added whenever there is a search text, and the filter built in SearchAsync
        // compares the normalized name against it.
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@norm", "%" + ArabicSearch.Normalize(q) + "%");
        // Type and status filter values are trimmed before binding.
        if (!string.IsNullOrWhiteSpace(staffType)) cmd.Parameters.AddWithValue("@st", staffType.Trim());
        if (!string.IsNullOrWhiteSpace(status)) cmd.Parameters.AddWithValue("@status", status.Trim());
    }

    private static async Task<string> GenerateCodeAsync(DbConnection conn, DbTransaction tx, string? type)
    {
        // Types not listed here, including OTHER and null, get the ST prefix.
        var prefix = type switch { "TEACHER" => "TH", "DRIVER" => "DR", "DM" => "DM", "GUARD" => "GD", "CLEANER" => "CL", "OWNER" => "OW", _ => "ST" };
        // Each type keeps its own counter under the key staff:TYPE, so teachers and drivers are
        // numbered independently.
        var seq = await TeldaLio.Web.Data.AppSequence.NextIntAsync(conn, tx, $"staff:{type}");
        // D4 pads to at least four digits: seq 7 gives TH-0007 and seq 12345 gives TH-12345.
        return $"{prefix}-{seq:D4}";
    }

    /* ══════════════ Teacher subjects ══════════════ */

    public async Task<IReadOnlyList<TeacherSubjectItem>> GetTeacherSubjectsAsync(int staffId)
    {
        // Lists a person's subject assignments ordered by subject name. The inner join with
        // subjects drops any assignment whose subject row is missing, and IsPrimary 1 maps to
        // true.
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("SELECT ts.TeacherSubjectID, ts.StaffID, ts.SubjectID, s_sub.SubjectCode, s_sub.SubjectName, ts.AcademicYearID, ay.AcademicYearName, ts.GradeID, g.GradeName, ts.ClassID, sc.ClassName, ts.SectionID, sec_sc.SectionName, ts.IsPrimary FROM staff_subject ts INNER JOIN subjects s_sub ON s_sub.SubjectID=ts.SubjectID LEFT JOIN academic_years ay ON ay.AcademicYearID=ts.AcademicYearID LEFT JOIN grades g ON g.GradeID=ts.GradeID LEFT JOIN school_classes sc ON sc.ClassID=ts.ClassID LEFT JOIN ref_sections sec_sc ON sec_sc.SectionID=ts.SectionID WHERE ts.StaffID=@sid ORDER BY s_sub.SubjectName;");
        cmd.Parameters.AddWithValue("@sid", staffId);
        await using var r = await cmd.ExecuteReaderAsync(); var list = new List<TeacherSubjectItem>();
        while (await r.ReadAsync()) list.Add(new TeacherSubjectItem(DbRows.Int(r, "TeacherSubjectID"), DbRows.Int(r, "StaffID"), DbRows.Int(r, "SubjectID"), DbRows.Text(r, "SubjectCode"), DbRows.Text(r, "SubjectName"), r.IsDBNull(r.GetOrdinal("AcademicYearID")) ? null : DbRows.Int(r, "AcademicYearID"), DbRows.Text(r, "AcademicYearName"), r.IsDBNull(r.GetOrdinal("GradeID")) ? null : DbRows.Int(r, "GradeID"), DbRows.Text(r, "GradeName"), r.IsDBNull(r.GetOrdinal("ClassID")) ? null : DbRows.Int(r, "ClassID"), DbRows.Text(r, "ClassName"), r.IsDBNull(r.GetOrdinal("SectionID")) ? null : DbRows.Int(r, "SectionID"), DbRows.Text(r, "SectionName"), DbRows.Int(r, "IsPrimary") == 1));
        return list;
    }

    /// <summary>یک انتساب به الگوی صحیح upsert: کل تلاش در یک transaction.</summary>
    public async Task<TeacherSubjectItem?> AssignSubjectAsync(int staffId, SaveTeacherSubjectRequest req, int userId)
    {
        // Finds or inserts one assignment, keyed by staff, subject, year, class and section, in
        // one transaction. It then resolves the grade and syncs class_subjects.
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // <=> is MySQL's null-safe equality, so a NULL year, class or section matches an
            // existing NULL. GradeID is not part of the key.
            await using (var existCmd = conn.CreateCommand("SELECT TeacherSubjectID FROM staff_subject WHERE StaffID=@staffID AND SubjectID=@subID AND AcademicYearID <=> @ayID AND ClassID <=> @classID AND SectionID <=> @secID LIMIT 1;", tx))
            {
                existCmd.Parameters.AddWithValue("@staffID", staffId);
                existCmd.Parameters.AddWithValue("@subID", req.SubjectID);
                existCmd.Parameters.AddWithValue("@ayID", (object?)req.AcademicYearID ?? DBNull.Value);
                existCmd.Parameters.AddWithValue("@classID", (object?)req.ClassID ?? DBNull.Value);
                existCmd.Parameters.AddWithValue("@secID", (object?)req.SectionID ?? DBNull.Value);
                var existing = await existCmd.ExecuteScalarAsync();
                if (existing != null && existing != DBNull.Value)
                {
                    // An existing assignment is returned unchanged, so a different IsPrimary or
                    // grade in the request is not applied. The commit comes before the read
                    // because GetTeacherSubjectsAsync uses another connection.
                    await tx.CommitAsync();
                    return (await GetTeacherSubjectsAsync(staffId)).First(x => x.TeacherSubjectID == Convert.ToInt32(existing));
                }
            }

            await using var insCmd = conn.CreateCommand("INSERT INTO staff_subject (StaffID,SubjectID,AcademicYearID,GradeID,ClassID,SectionID,IsPrimary,CreatedBy) VALUES (@staffID,@subID,@ayID,@gradeID,@classID,@secID,@primary,@uid);SELECT LAST_INSERT_ID();", tx);
            insCmd.Parameters.AddWithValue("@staffID", staffId);
            insCmd.Parameters.AddWithValue("@subID", req.SubjectID);
            insCmd.Parameters.AddWithValue("@ayID", (object?)req.AcademicYearID ?? DBNull.Value);
            insCmd.Parameters.AddWithValue("@gradeID", (object?)req.GradeID ?? DBNull.Value);
            insCmd.Parameters.AddWithValue("@classID", (object?)req.ClassID ?? DBNull.Value);
            insCmd.Parameters.AddWithValue("@secID", (object?)req.SectionID ?? DBNull.Value);
            insCmd.Parameters.AddWithValue("@primary", req.IsPrimaryTeacher ? 1 : 0);
            insCmd.Parameters.AddWithValue("@uid", userId);
            // The scalar from the combined INSERT and SELECT is the new assignment id.
            var newId = Convert.ToInt32(await insCmd.ExecuteScalarAsync());

            // پایه در صورت نبود از کلاس خوانده می‌شود
            int? resolvedGradeId = req.GradeID;
            // When the request has no grade but names a class, the class's grade is used; if the
            // class has none, the grade stays null.
            if (!resolvedGradeId.HasValue && req.ClassID.HasValue)
            {
                await using var gradeCmd = conn.CreateCommand("SELECT GradeID FROM school_classes WHERE ClassID=@cid LIMIT 1;", tx);
                gradeCmd.Parameters.AddWithValue("@cid", req.ClassID.Value);
                var grade = await gradeCmd.ExecuteScalarAsync();
                if (grade != null && grade != DBNull.Value) resolvedGradeId = Convert.ToInt32(grade);
            }

            // The grade update and teacher sync run only when both a year and a grade are known.
            // The update covers every row matching the key, including the one just inserted.
            if (req.AcademicYearID.HasValue && resolvedGradeId.HasValue)
            {
                await using var gradeUpdateCmd = conn.CreateCommand("UPDATE staff_subject SET GradeID=@gradeID, ModifiedBy=@uid WHERE StaffID=@staffID AND SubjectID=@subID AND AcademicYearID=@ayID AND ClassID <=> @classID AND SectionID <=> @secID;", tx);
                gradeUpdateCmd.Parameters.AddWithValue("@ayID", req.AcademicYearID.Value);
                gradeUpdateCmd.Parameters.AddWithValue("@gradeID", resolvedGradeId.Value);
                gradeUpdateCmd.Parameters.AddWithValue("@classID", (object?)req.ClassID ?? DBNull.Value);
                gradeUpdateCmd.Parameters.AddWithValue("@secID", (object?)req.SectionID ?? DBNull.Value);
                gradeUpdateCmd.Parameters.AddWithValue("@subID", req.SubjectID);
                gradeUpdateCmd.Parameters.AddWithValue("@staffID", staffId);
                gradeUpdateCmd.Parameters.AddWithValue("@uid", userId);
                await gradeUpdateCmd.ExecuteNonQueryAsync();

                // class_subjects rows for the same year, subject, class and section get this
                // person as teacher, so the assignment saved last decides the teacher for that
                // slot.
                await using var syncCmd = conn.CreateCommand("UPDATE class_subjects SET TeacherStaffID=@staffID WHERE AcademicYearID=@ayID AND SubjectID=@subID AND ClassID <=> @classID AND SectionID <=> @secID;", tx);
                // The parameter values are copied from gradeUpdateCmd, which already holds the
                // same five values.
                foreach (var name in new[] { "@staffID", "@ayID", "@subID", "@classID", "@secID" })
                    syncCmd.Parameters.AddWithValue(name, gradeUpdateCmd.Parameters[name].Value);
                await syncCmd.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
            // The new row is read back after commit; if it is not found, an exception is thrown.
            return (await GetTeacherSubjectsAsync(staffId)).FirstOrDefault(x => x.TeacherSubjectID == newId)
                ?? throw new InvalidOperationException("انتساب ثبت‌شده یافت نشد.");
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Deletes one assignment only if it belongs to the given staff member. Returns false when
    /// nothing matched, for example an id that belongs to someone else.
    /// </summary>
    public async Task<bool> RemoveSubjectAsync(int staffId, int tsId)
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("DELETE FROM staff_subject WHERE TeacherSubjectID=@id AND StaffID=@sid");
        cmd.Parameters.AddWithValue("@id", tsId); cmd.Parameters.AddWithValue("@sid", staffId);
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    private static async Task<IReadOnlyList<object>> ReadObjectsAsync(DbCommand cmd)
    {
        await using var r = await cmd.ExecuteReaderAsync();
        // Each row becomes a dictionary keyed by column name, with DBNull turned into null.
        var list = new List<object>(); while (await r.ReadAsync()) { var d = new Dictionary<string, object?>(); for (int i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i); list.Add(d); }
        return list;
    }

    /// <summary>
    /// Holds the parent account fields that CreateStaffAccountAsync copies onto a new child account
    /// and that code generation uses as the prefix.
    /// </summary>
    private sealed record AccountParent(
            int AccountID,
            string? AccountCode,
            int AccLevel,
            string? AccountType,
            int DMType,
            int? AccountCatID);
}
