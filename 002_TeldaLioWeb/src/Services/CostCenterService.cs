/*
 * Manages a tree of cost centers stored in MySQL: it lists them with filters, creates and updates
 * them, and deletes them, or marks them inactive when they are still in use. Each write opens its
 * own connection and transaction. Parent checks, parent-cycle checks and reference checks all run
 * inside that transaction before the write is committed. After a create or update commits, the
 * saved row is read back on a fresh connection, using the same projection the list query uses. Bad
 * input and rule violations surface as InvalidOperationException with a user-facing message.
 */
using System.Data;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Holds no state beyond the connection factory, so every public method is self-contained and opens
/// and disposes its own connection.
/// </summary>
public sealed class CostCenterService
{
    /// <summary>
    /// The only dependency; every method calls CreateConnection on it and then opens the connection
    /// itself before running commands.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public CostCenterService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// Public user-facing message for a cost center that is missing or inactive.
    /// </summary>
    public const string NoCenterPriceMessage = "مرکز هزینهٔ انتخاب‌شده وجود ندارد یا غیرفعال است.";

    /// <summary>
    /// Type names compared without regard to case; note that FillParameters does its own
    /// case-sensitive check instead of reading this set.
    /// </summary>
    private static readonly HashSet<string> CenterTypes = new(StringComparer.OrdinalIgnoreCase)
        { "Head", "Finance", "Account", "Forensic", "Administrative", "Other" };

    public async Task<IReadOnlyList<CostCenterListItem>> GetCostCentersAsync(string? q, bool? active)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // The search term is tried as an ID and as a substring of code or name, so q = "12"
        // matches ID 12 as well as any code or name containing "12". The CASE maps
        // 'Administrative', 'Other' and any unknown type to the same label.
        await using var command = new MySqlCommand(
            """
            SELECT
                Cost_Center_ID AS CenterID,
                Cost_Center_Code AS CenterCode,
                Cost_Center_Name AS CenterName,
                Parent_Cost_Center_ID AS ParentID,
                (SELECT parent.Cost_Center_Name FROM Cost_Centers parent
                  WHERE parent.Cost_Center_ID = cc.Parent_Cost_Center_ID) AS ParentName,
                CASE Cost_Center_Type
                    WHEN 'Head' THEN N'مرکز اصلی'
                    WHEN 'Finance' THEN N'مالی'
                    WHEN 'Account' THEN N'حسابداری'
                    WHEN 'Forensic' THEN N'پزشکی قانونی'
                    ELSE N'اداری'
                END AS CenterType,
                Is_Active AS IsActive,
                Notes,
                (SELECT COUNT(*) FROM Cost_Centers child
                  WHERE child.Parent_Cost_Center_ID = cc.Cost_Center_ID) AS ChildCount,
                (SELECT COUNT(*) FROM Helpers_Data helper
                  WHERE helper.Cost_Center_ID = cc.Cost_Center_ID) AS UsageCount
            FROM Cost_Centers cc
            WHERE (@q IS NULL
                    OR cc.Cost_Center_ID = CAST(@q AS UNSIGNED)
                    OR cc.Cost_Center_Code LIKE CONCAT('%', @q, '%')
                    OR cc.Cost_Center_Name LIKE CONCAT('%', @q, '%'))
              AND (@active IS NULL OR cc.Is_Active = @active)
            ORDER BY cc.Cost_Center_ID DESC;
            """, connection);
        // Whitespace-only text becomes NULL so the q filter is skipped entirely, and real terms
        // are trimmed before matching.
        command.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        // The flag is sent as 1 or 0 to match the stored Is_Active values; null means both active
        // and inactive rows are returned.
        command.Parameters.AddWithValue("@active", active is null ? DBNull.Value : active.Value ? 1 : 0);
        await using var reader = await command.ExecuteReaderAsync();
        var result = new List<CostCenterListItem>();
        while (await reader.ReadAsync()) result.Add(ReadCenter(reader));
        return result;
    }

    /// <summary>
    /// Validation runs before any connection is opened. The parent check and the insert share one
    /// transaction, so a missing parent leaves nothing written.
    /// </summary>
    public async Task<CostCenterListItem> CreateCostCenterAsync(SaveCostCenterRequest request)
    {
        Validate(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            if (request.ParentID is not null)
                await EnsureParentExistsAsync(connection, transaction, request.ParentID.Value);

            // The insert and LAST_INSERT_ID() run as one batch on the same connection, which is
            // what ties the returned ID to this insert.
            await using var insert = new MySqlCommand(
                """
                INSERT INTO Cost_Centers
                    (Cost_Center_Code, Cost_Center_Name, Parent_Cost_Center_ID, Is_Active, Cost_Center_Type, Notes)
                VALUES (@code, @name, @parent, @active, @type, @notes);
                SELECT CAST(LAST_INSERT_ID() AS UNSIGNED);
                """, connection, transaction);
            FillParameters(insert, request);
            var id = Convert.ToInt32(await insert.ExecuteScalarAsync());
            await transaction.CommitAsync();
            // The row is reloaded only after commit, through a separate connection, so it is read
            // as other callers would see it, with computed columns such as ParentName filled in.
            return await GetCenterByIdAsync(id);
        }
        catch
        {
            // Any failure, including a validation exception from the parent check, undoes the
            // transaction and the exception is rethrown unchanged.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns null when the ID does not exist, and throws for rule violations. The checks run in
    /// this order: existence, self-parent, parent exists, no cycle, locked auto-code. Only then is
    /// the row overwritten.
    /// </summary>
    public async Task<CostCenterListItem?> UpdateCostCenterAsync(int id, SaveCostCenterRequest request)
    {
        Validate(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            var existingParent = await GetExistingAsync(connection, transaction, id);
            if (existingParent is null) return null;
            // This is checked first as the cheapest cycle case. EnsureParentIsNotDescendantAsync
            // would also reject it, because its walk starts at the proposed parent.
            if (request.ParentID == id)
                throw new InvalidOperationException("مرکز هزینه نمی تواند والد خودش باشد.");
            if (request.ParentID is not null)
            {
                await EnsureParentExistsAsync(connection, transaction, request.ParentID.Value);
                // Without this walk, re-parenting a node under one of its own descendants would
                // form a loop in the tree.
                await EnsureParentIsNotDescendantAsync(connection, transaction, id, request.ParentID.Value);
            }

            // Codes beginning with "AUTO-" (any case) are frozen once saved. The request must
            // resend the same code, compared after trimming and ignoring case, or the update is
            // refused.
            await using (var code = new MySqlCommand("SELECT Cost_Center_Code FROM Cost_Centers WHERE Cost_Center_ID=@id;", connection, transaction))
            {
                code.Parameters.AddWithValue("@id", id);
                var existingCode = Convert.ToString(await code.ExecuteScalarAsync()) ?? "";
                if (existingCode.StartsWith("AUTO-", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(existingCode, request.CenterCode?.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"کد مرکز خودکار «{existingCode}» پس از ثبت قابل تغییر نیست.");
            }

            // Every column is overwritten from the request, so a caller that omits Notes or
            // CenterType clears it to NULL or to 'Administrative'.
            await using var update = new MySqlCommand(
                """
                UPDATE Cost_Centers
                SET Cost_Center_Code=@code,
                    Cost_Center_Name=@name,
                    Parent_Cost_Center_ID=@parent,
                    Is_Active=@active,
                    Cost_Center_Type=@type,
                    Notes=@notes
                WHERE Cost_Center_ID=@id;
                """, connection, transaction);
            update.Parameters.AddWithValue("@id", id);
            FillParameters(update, request);
            await update.ExecuteNonQueryAsync();
            await transaction.CommitAsync();
            return await GetCenterByIdAsync(id);
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Checks run in a fixed order, existence then children then references then Helpers_Data
    /// usage, and the first failing rule throws. The returned status string is "Deactivated" or
    /// "Deleted".
    /// </summary>
    public async Task<DeleteCostCenterResult> DeleteCostCenterAsync(int id)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            if (await GetExistingAsync(connection, transaction, id) is null)
                throw new InvalidOperationException("مرکز هزینه یافت نشد.");
            // A center that still has children cannot be removed, because that would leave them
            // pointing at a missing parent.
            if (await GetChildCountAsync(connection, transaction, id) > 0)
                throw new InvalidOperationException("مرکز هزینه دارای زیرمجموعه است و قابل حذف نیست.");
            var refs = await GetReferencesAsync(connection, transaction, id);
            // The message lists every referencing table with its count, for example a label
            // followed by "3", joined with the Persian comma.
            if (refs.Count > 0)
                throw new InvalidOperationException("این مرکز هزینه ارجاع دارد و قابل حذف نیست: " + string.Join("، ", refs) + ". پس از پاک سازی ارجاعات، حذف انجام می شود.");
            // In this branch the row is kept and only Is_Active is cleared, so Helpers_Data rows
            // still point at a valid center.
            if (await GetUsageCountAsync(connection, transaction, id) > 0)
            {
                await using var deactivate = new MySqlCommand("UPDATE Cost_Centers SET Is_Active=0 WHERE Cost_Center_ID=@id;", connection, transaction);
                deactivate.Parameters.AddWithValue("@id", id);
                await deactivate.ExecuteNonQueryAsync();
                await transaction.CommitAsync();
                return new DeleteCostCenterResult("Deactivated", "مرکز هزینه استفاده شده بود و غیرفعال شد.");
            }

            await using var delete = new MySqlCommand("DELETE FROM Cost_Centers WHERE Cost_Center_ID=@id;", connection, transaction);
            delete.Parameters.AddWithValue("@id", id);
            await delete.ExecuteNonQueryAsync();
            await transaction.CommitAsync();
            return new DeleteCostCenterResult("Deleted", "مرکز هزینه حذف شد.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Uses the same projection as GetCostCentersAsync so created or updated items have the same
    /// shape as list items. Throws if the ID is not found.
    /// </summary>
    private async Task<CostCenterListItem> GetCenterByIdAsync(int id)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var command = new MySqlCommand(
            """
            SELECT
                Cost_Center_ID AS CenterID,
                Cost_Center_Code AS CenterCode,
                Cost_Center_Name AS CenterName,
                Parent_Cost_Center_ID AS ParentID,
                (SELECT parent.Cost_Center_Name FROM Cost_Centers parent
                  WHERE parent.Cost_Center_ID = cc.Parent_Cost_Center_ID) AS ParentName,
                CASE Cost_Center_Type
                    WHEN 'Head' THEN N'مرکز اصلی'
                    WHEN 'Finance' THEN N'مالی'
                    WHEN 'Account' THEN N'حسابداری'
                    WHEN 'Forensic' THEN N'پزشکی قانونی'
                    ELSE N'اداری'
                END AS CenterType,
                Is_Active AS IsActive,
                Notes,
                (SELECT COUNT(*) FROM Cost_Centers child
                  WHERE child.Parent_Cost_Center_ID = cc.Cost_Center_ID) AS ChildCount,
                (SELECT COUNT(*) FROM Helpers_Data helper
                  WHERE helper.Cost_Center_ID = cc.Cost_Center_ID) AS UsageCount
            FROM Cost_Centers cc
            WHERE Cost_Center_ID=@id;
            """, connection);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new InvalidOperationException("مرکز هزینه یافت نشد.");
        return ReadCenter(reader);
    }

    /// <summary>
    /// ParentID is checked for DB NULL before conversion so root centers get a null parent.
    /// IsActive is true only for the stored value 1.
    /// </summary>
    private static CostCenterListItem ReadCenter(MySqlDataReader reader) => new(
        DbRows.Int(reader, "CenterID"),
        DbRows.Text(reader, "CenterCode"),
        DbRows.Text(reader, "CenterName"),
        reader.IsDBNull(reader.GetOrdinal("ParentID")) ? null : DbRows.Int(reader, "ParentID"),
        DbRows.Text(reader, "ParentName"),
        DbRows.Int(reader, "IsActive") == 1,
        DbRows.Text(reader, "CenterType"),
        DbRows.Text(reader, "Notes"),
        DbRows.Int(reader, "ChildCount"),
        DbRows.Int(reader, "UsageCount"));

    /// <summary>
    /// Lengths are measured after trimming, so "  AB  " counts as 2 characters. Code is limited to
    /// 50 and name to 200.
    /// </summary>
    private static void Validate(SaveCostCenterRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CenterCode))
            throw new InvalidOperationException("کد مرکز هزینه الزامی است.");
        if (request.CenterCode.Trim().Length > 50)
            throw new InvalidOperationException("کد مرکز هزینه نباید بیش از 50 کارکتر باشد.");
        if (string.IsNullOrWhiteSpace(request.CenterName))
            throw new InvalidOperationException("نام مرکز هزینه الزامی است.");
        if (request.CenterName.Trim().Length > 200)
            throw new InvalidOperationException("نام مرکز هزینه نباید بیش از 200 کارکتر باشد.");
    }

    /// <summary>
    /// Applies the same trimming Validate measured against, so stored values match what passed the
    /// length checks.
    /// </summary>
    private static void FillParameters(MySqlCommand command, SaveCostCenterRequest request)
    {
        command.Parameters.AddWithValue("@code", request.CenterCode.Trim());
        command.Parameters.AddWithValue("@name", request.CenterName.Trim());
        command.Parameters.AddWithValue("@parent", request.ParentID is null ? DBNull.Value : request.ParentID);
        command.Parameters.AddWithValue("@active", request.IsActive ? 1 : 0);
        var type = request.CenterType?.Trim() ?? "";
        // The match is case-sensitive: "Finance" is kept, but "finance", "Other" or an empty value
        // are all stored as "Administrative".
        command.Parameters.AddWithValue("@type", type is "Head" or "Finance" or "Account" or "Forensic" ? type : "Administrative");
        // Blank or whitespace-only notes are stored as NULL rather than an empty string.
        command.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim());
    }

    /// <summary>
    /// Runs inside the caller's transaction so the existence check and the following write see the
    /// same state.
    /// </summary>
    private static async Task EnsureParentExistsAsync(MySqlConnection connection, MySqlTransaction transaction, int parentId)
    {
        await using var command = new MySqlCommand(
            "SELECT COUNT(*) FROM Cost_Centers WHERE Cost_Center_ID=@id;", connection, transaction);
        command.Parameters.AddWithValue("@id", parentId);
        if (Convert.ToInt32(await command.ExecuteScalarAsync()) == 0)
            throw new InvalidOperationException("مرکز هزینه والد یافت نشد.");
    }

    /// <summary>
    /// Returns the ID itself when the row exists and null otherwise, so callers use it as an
    /// existence test.
    /// </summary>
    private static async Task<int?> GetExistingAsync(MySqlConnection connection, MySqlTransaction transaction, int id)
    {
        await using var command = new MySqlCommand(
            "SELECT Cost_Center_ID FROM Cost_Centers WHERE Cost_Center_ID=@id LIMIT 1;", connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        var result = await command.ExecuteScalarAsync();
        return result is null or DBNull ? null : Convert.ToInt32(result);
    }

    private static async Task<int> GetChildCountAsync(MySqlConnection connection, MySqlTransaction transaction, int id)
    {
        await using var command = new MySqlCommand(
            "SELECT COUNT(*) FROM Cost_Centers WHERE Parent_Cost_Center_ID=@id;", connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        var result = await command.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// One round trip returns a single row of nine counts, one per table that holds a
    /// Cost_Center_ID. Only tables with a nonzero count are added to the list.
    /// </summary>
    private static async Task<List<string>> GetReferencesAsync(MySqlConnection connection, MySqlTransaction transaction, int id)
    {
        await using var command = new MySqlCommand(
            """
            SELECT
                (SELECT COUNT(*) FROM Helpers_Data WHERE Cost_Center_ID=@id) AS HelpersCount,
                (SELECT COUNT(*) FROM Cost_Center_Payments WHERE Cost_Center_ID=@id) AS PaymentsCount,
                (SELECT COUNT(*) FROM Cost_Center_Assets WHERE Cost_Center_ID=@id) AS AssetsCount,
                (SELECT COUNT(*) FROM Cost_Center_Receipts WHERE Cost_Center_ID=@id) AS ReceiptsCount,
                (SELECT COUNT(*) FROM Cost_Center_Items WHERE Cost_Center_ID=@id) AS ItemsCount,
                (SELECT COUNT(*) FROM Agents WHERE Cost_Center_ID=@id) AS AgentsCount,
                (SELECT COUNT(*) FROM Support_Tickets WHERE Cost_Center_ID=@id) AS TicketsCount,
                (SELECT COUNT(*) FROM System_Settings WHERE Cost_Center_ID=@id) AS SettingsCount,
                (SELECT COUNT(*) FROM Petty_Cash_Boxes WHERE Cost_Center_ID=@id) AS PettyCashCount;
            """, connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync();
        var refs = new List<string>();
        // Aggregate-only SELECTs always yield one row; the empty list returned here just guards
        // the read.
        if (!await reader.ReadAsync()) return refs;
        AddRef("HelpersCount", "همیار");
        AddRef("PaymentsCount", "پرداخت");
        AddRef("AssetsCount", "دارایی");
        AddRef("ReceiptsCount", "رسید");
        AddRef("ItemsCount", "سند");
        AddRef("AgentsCount", "عامل");
        AddRef("TicketsCount", "تیکت");
        AddRef("SettingsCount", "تنظیمات");
        AddRef("PettyCashCount", "تنخواه گردان");
        return refs;

        void AddRef(string col, string label)
        {
            // COUNT(*) comes back as a 64-bit integer, hence ToInt64. "#,0" groups thousands using
            // the current culture, so 1234 typically becomes "1,234".
            var count = Convert.ToInt64(reader[col]);
            if (count > 0) refs.Add($"{label}  {count:#,0}");
        }
    }

    private static async Task<int> GetUsageCountAsync(MySqlConnection connection, MySqlTransaction transaction, int id)
    {
        await using var command = new MySqlCommand(
            "SELECT COUNT(*) FROM Helpers_Data WHERE Cost_Center_ID=@id;", connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        var result = await command.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Walks upward from the proposed parent through Parent_Cost_Center_ID links, one query per
    /// level. The walk ends at a root, or at an ID with no row. Example: with 3 under 2 and 2 under
    /// 1, updating 1 to have parent 3 visits 3, then 2, then 1, and throws when it reaches 1.
    /// </summary>
    private static async Task EnsureParentIsNotDescendantAsync(
        MySqlConnection connection, MySqlTransaction transaction, int centerId, int proposedParentId)
    {
        var current = proposedParentId;
        while (true)
        {
            if (current == centerId)
                throw new InvalidOperationException("مرکز والد انتخاب شده در زیرمجموعه همین مرکز هزینه قرار دارد و نمی تواند والد آن باشد.");
            await using var cmd = new MySqlCommand(
                "SELECT Parent_Cost_Center_ID FROM Cost_Centers WHERE Cost_Center_ID=@id LIMIT 1;", connection, transaction);
            cmd.Parameters.AddWithValue("@id", current);
            var next = await cmd.ExecuteScalarAsync();
            // A NULL parent means the walk reached a root without meeting centerId, so the new
            // parent is accepted.
            if (next is null or DBNull) return;
            current = Convert.ToInt32(next);
        }
    }
}
