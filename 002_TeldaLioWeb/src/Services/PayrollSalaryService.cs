/*
 * Reads and writes payroll salary setup in two layers: a catalog of salary components (earning or
 * deduction lines, optionally tied to an account) and per-employee amounts for those components.
 * Each public method opens its own connection from the factory, runs parameterized SQL and
 * disposes everything before returning, so no connection or transaction state is shared between
 * calls. Component IDs link the layers: staff rows reference catalog rows, which is why catalog
 * deletion first checks for assignments. Validation errors surface as InvalidOperationException
 * with a user-readable message.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed class PayrollSalaryService
{
    /// <summary>
    /// Creates a new connection per call; the service holds no open connection between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public PayrollSalaryService(MelroliaConnectionFactory db) => _db = db;

    // ── Component catalog ─────────────────────────────────────────────

    public async Task<IReadOnlyList<SalaryComponentItem>> GetComponentsAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            """
            SELECT sc.ComponentID, sc.ComponentCode, sc.ComponentName, sc.ComponentType,
                   sc.AccountID, a.AcctCode, a.NameEn AS AccountName, sc.IsActive,
                   sc.SortOrder, sc.Notes
            FROM salary_components sc
            LEFT JOIN accounts a ON a.AccountID = sc.AccountID
            ORDER BY sc.SortOrder, sc.ComponentName
            """);
        // Rows arrive already ordered by SortOrder then name, so the list keeps that display order
        // without sorting in memory.
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<SalaryComponentItem>();
        // AccountID and Notes are checked for DBNull explicitly so they become null in the item,
        // while AcctCode and AccountName from the left join are read as text even when no account
        // is linked.
        while (await r.ReadAsync())
            list.Add(new SalaryComponentItem(
                DbRows.Int(r, "ComponentID"),
                DbRows.Text(r, "ComponentCode"),
                DbRows.Text(r, "ComponentName"),
                DbRows.Text(r, "ComponentType"),
                r.IsDBNull(r.GetOrdinal("AccountID")) ? null : DbRows.Int(r, "AccountID"),
                DbRows.Text(r, "AcctCode"),
                DbRows.Text(r, "AccountName"),
                DbRows.Int(r, "IsActive") == 1,
                DbRows.Int(r, "SortOrder"),
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes")));
        return list;
    }

    /// <summary>
    /// Upserts on ComponentID: a value updates that row, null inserts a new one; userId is only
    /// recorded as CreatedBy on insert.
    /// </summary>
    public async Task SaveComponentAsync(SaveSalaryComponentRequest req, int userId)
    {
        if (string.IsNullOrWhiteSpace(req.ComponentCode))
            throw new InvalidOperationException("Component code is required.");
        if (string.IsNullOrWhiteSpace(req.ComponentName))
            throw new InvalidOperationException("Component name is required.");
        // The comparison is exact and case-sensitive, so "earning" or " Earning" is rejected; the
        // type is stored untrimmed.
        if (req.ComponentType != "Earning" && req.ComponentType != "Deduction")
            throw new InvalidOperationException("Component type must be Earning or Deduction.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        if (req.ComponentID.HasValue)
        {
            await using var cmd = conn.CreateCommand(
                """
                UPDATE salary_components
                SET ComponentCode = @code, ComponentName = @name, ComponentType = @type,
                    AccountID = @acc, IsActive = @active, SortOrder = @so, Notes = @notes
                WHERE ComponentID = @id
                """);
            cmd.Parameters.AddWithValue("@id",     req.ComponentID.Value);
            cmd.Parameters.AddWithValue("@code",   req.ComponentCode.Trim());
            cmd.Parameters.AddWithValue("@name",   req.ComponentName.Trim());
            cmd.Parameters.AddWithValue("@type",   req.ComponentType);
            cmd.Parameters.AddWithValue("@acc",    (object?)req.AccountID ?? DBNull.Value);
            // Anything other than an explicit false stores 1, so an unset flag keeps or makes the
            // component active.
            cmd.Parameters.AddWithValue("@active", req.IsActive != false ? 1 : 0);
            cmd.Parameters.AddWithValue("@so",     req.SortOrder);
            cmd.Parameters.AddWithValue("@notes",  (object?)req.Notes ?? DBNull.Value);
            // An ID that matches no row updates nothing and raises no error.
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            await using var cmd = conn.CreateCommand(
                """
                INSERT INTO salary_components (ComponentCode, ComponentName, ComponentType, AccountID, IsActive, SortOrder, Notes, CreatedBy)
                VALUES (@code, @name, @type, @acc, @active, @so, @notes, @uid)
                """);
            cmd.Parameters.AddWithValue("@code",   req.ComponentCode.Trim());
            cmd.Parameters.AddWithValue("@name",   req.ComponentName.Trim());
            cmd.Parameters.AddWithValue("@type",   req.ComponentType);
            cmd.Parameters.AddWithValue("@acc",    (object?)req.AccountID ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@active", req.IsActive != false ? 1 : 0);
            cmd.Parameters.AddWithValue("@so",     req.SortOrder);
            cmd.Parameters.AddWithValue("@notes",  (object?)req.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@uid",    userId);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>Fails if any employee has this component assigned.</summary>
    public async Task DeleteComponentAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Counts assignments first; any count above zero stops the delete with guidance to
        // deactivate instead. The block disposes this command before the delete command is
        // created.
        await using (var usedCmd = conn.CreateCommand("SELECT COUNT(*) FROM staff_salary_components WHERE ComponentID = @id"))
        {
            usedCmd.Parameters.AddWithValue("@id", id);
            // A null scalar falls back to 0, which lets the delete go ahead.
            var used = Convert.ToInt32(await usedCmd.ExecuteScalarAsync() ?? 0);
            if (used > 0)
                throw new InvalidOperationException(
                    "Component is assigned to employees. Remove those assignments first, or mark it inactive instead of deleting.");
        }

        await using var cmd = conn.CreateCommand("DELETE FROM salary_components WHERE ComponentID = @id");
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    // ── Employee salary ───────────────────────────────────────────────

    public async Task<IReadOnlyList<StaffSalaryItem>> GetAllStaffSalariesAsync(string? status = "Active")
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // A null status drops the filter and returns every staff member; the default "Active"
        // limits results to active staff. WHERE 1=1 lets the optional clause append with AND.
        var statusFilter = status is not null ? " AND st.Status = @status" : "";
        // FIELD ranks Active 1, OnLeave 2, Terminated 3; any other status gets 0 and sorts ahead
        // of Active. Only the default, active bank account is joined, so a staff member without
        // one still appears with null account fields.
        await using var staffCmd = conn.CreateCommand(
            $"""
            SELECT st.StaffID, st.FullName, st.Position, st.Department, st.DefaultBaseSalary,
                   sb.AccountID, a.AcctCode, a.NameEn AS AccountName,
                   sb.CurrencyID, st.Phone, st.Email, st.StaffCode, st.StaffType, st.Status, st.CostCenterID, cc.CostCenterName
            FROM staff st
            LEFT JOIN staff_bank_accounts sb ON sb.StaffID = st.StaffID AND sb.IsDefault = 1 AND sb.IsActive = 1
            LEFT JOIN accounts a ON a.AccountID = sb.AccountID
            LEFT JOIN cost_centers cc ON cc.CostCenterID = st.CostCenterID
            WHERE 1=1{statusFilter}
            ORDER BY FIELD(st.Status, 'Active','OnLeave','Terminated'), st.FullName
            """);
        if (status is not null)
            staffCmd.Parameters.AddWithValue("@status", status);

        await using var sr = await staffCmd.ExecuteReaderAsync();
        // Tuple slots in order: StaffID, StaffCode, FullName, StaffType, DefaultBaseSalary,
        // AccountID, AcctCode, AccountName, CostCenterID, CostCenterName, Status; the final
        // projection relies on this order.
        var staffList = new List<(int, string, string?, string?, decimal, int?, string?, string?, int?, string?, string?)>();
        while (await sr.ReadAsync())
            staffList.Add((
                DbRows.Int(sr, "StaffID"),
                DbRows.Text(sr, "StaffCode"),
                DbRows.Text(sr, "FullName"),
                DbRows.Text(sr, "StaffType"),
                DbRows.Decimal(sr, "DefaultBaseSalary"),
                sr.IsDBNull(sr.GetOrdinal("AccountID")) ? null : DbRows.Int(sr, "AccountID"),
                DbRows.Text(sr, "AcctCode"),
                DbRows.Text(sr, "AccountName"),
                sr.IsDBNull(sr.GetOrdinal("CostCenterID")) ? null : DbRows.Int(sr, "CostCenterID"),
                DbRows.Text(sr, "CostCenterName"),
                DbRows.Text(sr, "Status")));
        // Closing the first reader frees the connection so the component query can run on it.
        await sr.CloseAsync();

        // Loads components for every staff member, not just the filtered ones; unmatched entries
        // are simply never looked up. ComponentType DESC puts Earning before Deduction for each
        // person, then catalog SortOrder.
        await using var compCmd = conn.CreateCommand(
            """
            SELECT ssc.StaffSalCompID, ssc.StaffID, ssc.ComponentID, sc.ComponentCode,
                   sc.ComponentName, sc.ComponentType, ssc.Amount, ssc.EffectiveFrom, ssc.Notes
            FROM staff_salary_components ssc
            JOIN salary_components sc ON sc.ComponentID = ssc.ComponentID
            ORDER BY ssc.StaffID, sc.ComponentType DESC, sc.SortOrder
            """);
        await using var cr = await compCmd.ExecuteReaderAsync();
        var compMap = new Dictionary<int, List<StaffSalaryComponentItem>>();
        while (await cr.ReadAsync())
        {
            // Groups rows by StaffID, creating a list the first time an ID is seen.
            var sid = DbRows.Int(cr, "StaffID");
            if (!compMap.ContainsKey(sid))
                compMap[sid] = new();
            compMap[sid].Add(new StaffSalaryComponentItem(
                DbRows.Int(cr, "StaffSalCompID"),
                DbRows.Int(cr, "ComponentID"),
                DbRows.Text(cr, "ComponentCode"),
                DbRows.Text(cr, "ComponentName"),
                DbRows.Text(cr, "ComponentType"),
                DbRows.Decimal(cr, "Amount"),
                DbRows.DateVal(cr, "EffectiveFrom").ToString("yyyy-MM-dd"),
                cr.IsDBNull(cr.GetOrdinal("Notes")) ? null : DbRows.Text(cr, "Notes")));
        }

        // Staff with no assigned components get a fresh empty list rather than null.
        return staffList.Select(s => new StaffSalaryItem(
            s.Item1, s.Item2, s.Item3, s.Item4,
            s.Item5, s.Item6, s.Item7,
            s.Item8, s.Item9, s.Item10, s.Item11,
            compMap.GetValueOrDefault(s.Item1, new()))).ToList();
    }

    /// <summary>
    /// Upserts one employee component: StaffSalCompID set means update, null means insert. Zero
    /// amounts are allowed; only negatives are rejected.
    /// </summary>
    public async Task SaveStaffComponentAsync(SaveStaffComponentRequest req, int userId)
    {
        if (req.Amount < 0)
            throw new InvalidOperationException("Amount cannot be negative.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        if (req.StaffSalCompID.HasValue)
        {
            // Only Amount, EffectiveFrom and Notes change on update; the staff and component of an
            // existing assignment stay as stored.
            await using var cmd = conn.CreateCommand(
                """
                UPDATE staff_salary_components
                SET Amount = @amt, EffectiveFrom = @eff, Notes = @notes
                WHERE StaffSalCompID = @id
                """);
            cmd.Parameters.AddWithValue("@id",    req.StaffSalCompID.Value);
            cmd.Parameters.AddWithValue("@sid",   req.StaffID);
            cmd.Parameters.AddWithValue("@cid",   req.ComponentID);
            cmd.Parameters.AddWithValue("@amt",   req.Amount);
            cmd.Parameters.AddWithValue("@eff",   req.EffectiveFrom);
            cmd.Parameters.AddWithValue("@notes", (object?)req.Notes ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            // CreatedBy is set from userId only when the assignment is first created.
            await using var cmd = conn.CreateCommand(
                """
                INSERT INTO staff_salary_components (StaffID, ComponentID, Amount, EffectiveFrom, Notes, CreatedBy)
                VALUES (@sid, @cid, @amt, @eff, @notes, @uid)
                """);
            cmd.Parameters.AddWithValue("@sid",   req.StaffID);
            cmd.Parameters.AddWithValue("@cid",   req.ComponentID);
            cmd.Parameters.AddWithValue("@amt",   req.Amount);
            cmd.Parameters.AddWithValue("@eff",   req.EffectiveFrom);
            cmd.Parameters.AddWithValue("@notes", (object?)req.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@uid",   userId);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Removes a single assignment by its own ID; the catalog component and other assignments are
    /// untouched.
    /// </summary>
    public async Task DeleteStaffComponentAsync(int staffSalCompId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("DELETE FROM staff_salary_components WHERE StaffSalCompID = @id");
        cmd.Parameters.AddWithValue("@id", staffSalCompId);
        await cmd.ExecuteNonQueryAsync();
    }
}
