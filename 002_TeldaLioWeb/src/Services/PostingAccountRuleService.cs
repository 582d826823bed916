/*
 * Manages posting account rules stored in MySQL. It lists rules through the
 * v_posting_account_rule_resolution view, creates and updates rows in posting_account_rule_master,
 * and resets or removes rules. Every write follows one order: static request checks, then a
 * transaction that checks the referenced accounts and cost centers, then the write, the commit,
 * and a re-read of the saved row on a fresh connection through GetRuleByIdAsync. Account checks
 * depend on whether the rule key marks a parent rule. Parent rules need group accounts or accounts
 * with children, and other rules need leaf accounts. Any exception inside a transaction rolls it
 * back and is rethrown to the caller.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed class PostingAccountRuleService
{
    /// <summary>
    /// The service keeps no other state, so each public method creates, opens and disposes its own
    /// connection from this factory.
    /// </summary>
    private readonly MelroliaConnectionFactory connectionFactory;

    public PostingAccountRuleService(MelroliaConnectionFactory db)
    {
        connectionFactory = db;
    }

    public async Task<IReadOnlyList<PostingAccountRuleListItem>> GetRulesAsync(
        string? module,
        string? q,
        bool? enabled)
    {
        await using MySqlConnection connection = connectionFactory.CreateConnection();
        await connection.OpenAsync();

        await using MySqlCommand command = new MySqlCommand(
            """
            SELECT
                PostingAccountRuleMasterID,
                RuleKey,
                ModuleCode,
                CategoryName,
                RuleName,
                DefaultAccountID,
                DefaultAccountCode,
                DefaultAccountTitle,
                DefaultCostCenterID,
                DefaultCostCenterCode,
                DefaultCostCenterName,
                OverrideAccountID,
                OverrideAccountCode,
                OverrideAccountTitle,
                OverrideCostCenterID,
                OverrideCostCenterCode,
                OverrideCostCenterName,
                Notes,
                IsRequired,
                IsEnabled,
                SortOrder
            FROM v_posting_account_rule_resolution
            WHERE
                (@module IS NULL OR ModuleCode = @module)
                AND (
                    @q IS NULL
                    OR RuleKey LIKE @q
                    OR CategoryName LIKE @q
                    OR RuleName LIKE @q
                    OR DefaultAccountTitle LIKE @q
                    OR OverrideAccountTitle LIKE @q
                )
                AND (@enabled IS NULL OR IsEnabled = @enabled)
            ORDER BY
                ModuleCode,
                SortOrder,
                RuleKey;
            """,
            connection);

        // The module filter is an exact match on the trimmed value, so " AP " matches rows whose
        // ModuleCode is "AP".
        command.Parameters.AddWithValue("@module", string.IsNullOrWhiteSpace(module) ? DBNull.Value : module.Trim());
        // The search text is trimmed and wrapped for a substring LIKE. For example, " cash "
        // becomes "%cash%" and matches any key, category, rule name or account title containing
        // "cash".
        command.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : "%" + q.Trim() + "%");
        // The bool maps to the 0/1 column values: true gives 1, false gives 0, and null gives
        // DBNull, which removes the filter.
        command.Parameters.AddWithValue("@enabled", enabled.HasValue ? (enabled.Value ? 1 : 0) : DBNull.Value);

        await using MySqlDataReader reader = await command.ExecuteReaderAsync();

        var rules = new List<PostingAccountRuleListItem>();

        while (await reader.ReadAsync())
        {
            rules.Add(ReadRule(reader));
        }

        return rules;
    }

    /// <summary>
    /// Rejects incomplete requests before any connection is opened. It then checks the referenced
    /// accounts and cost centers and inserts the row in one transaction, and returns the stored
    /// rule as read back from the resolution view.
    /// </summary>
    public async Task<PostingAccountRuleListItem> CreateRuleAsync(SavePostingAccountRuleRequest request)
    {
        Validate(request);

        await using MySqlConnection connection = connectionFactory.CreateConnection();
        await connection.OpenAsync();

        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // These checks run before the INSERT, so a missing account, a wrongly shaped account
            // or a missing cost center throws before any row is written.
            await ValidateAccountsAsync(connection, transaction, request);
            await ValidateCostCentersAsync(connection, transaction, request);

            await using MySqlCommand insert = new MySqlCommand(
                """
                INSERT INTO posting_account_rule_master
                (
                    RuleKey,
                    ModuleCode,
                    CategoryName,
                    RuleName,
                    DefaultAccountID,
                    DefaultAccountCode,
                    DefaultCostCenterID,
                    OverrideAccountID,
                    OverrideCostCenterID,
                    Notes,
                    IsRequired,
                    IsEnabled,
                    SortOrder
                )
                VALUES
                (
                    @ruleKey,
                    @moduleCode,
                    @categoryName,
                    @ruleName,
                    @defaultAccountId,
                    @defaultAccountCode,
                    @defaultCostCenterId,
                    @overrideAccountId,
                    @overrideCostCenterId,
                    @notes,
                    @isRequired,
                    @isEnabled,
                    @sortOrder
                );

                SELECT LAST_INSERT_ID();
                """,
                connection,
                transaction);

            FillParameters(insert, request);

            // The INSERT produces no result set, so the scalar is the value of LAST_INSERT_ID()
            // from the following SELECT on this same connection, which is the new row's ID.
            int id = Convert.ToInt32(await insert.ExecuteScalarAsync());

            // The commit must come before the re-read, because GetRuleByIdAsync opens a separate
            // connection that could not see the uncommitted row.
            await transaction.CommitAsync();

            return await GetRuleByIdAsync(id);
        }
        catch
        {
            // Undoes any partial work, such as an insert whose commit failed, and then rethrows
            // the original exception unchanged.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns null when no row has this id. Otherwise it checks the request like CreateRuleAsync
    /// does, overwrites every editable column, and returns the row as read back from the resolution
    /// view.
    /// </summary>
    public async Task<PostingAccountRuleListItem?> UpdateRuleAsync(
        int id,
        SavePostingAccountRuleRequest request)
    {
        Validate(request);

        await using MySqlConnection connection = connectionFactory.CreateConnection();
        await connection.OpenAsync();

        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // The existence check runs before the account checks, so an unknown id yields null
            // rather than an account or cost center error.
            if (!await RuleExistsAsync(connection, transaction, id))
            {
                return null;
            }

            await ValidateAccountsAsync(connection, transaction, request);
            await ValidateCostCentersAsync(connection, transaction, request);

            await using MySqlCommand update = new MySqlCommand(
                """
                UPDATE posting_account_rule_master
                SET
                    RuleKey = @ruleKey,
                    ModuleCode = @moduleCode,
                    CategoryName = @categoryName,
                    RuleName = @ruleName,
                    DefaultAccountID = @defaultAccountId,
                    DefaultAccountCode = @defaultAccountCode,
                    DefaultCostCenterID = @defaultCostCenterId,
                    OverrideAccountID = @overrideAccountId,
                    OverrideCostCenterID = @overrideCostCenterId,
                    Notes = @notes,
                    IsRequired = @isRequired,
                    IsEnabled = @isEnabled,
                    SortOrder = @sortOrder
                WHERE PostingAccountRuleMasterID = @id;
                """,
                connection,
                transaction);

            // FillParameters sets only the request fields, so the WHERE key is added here
            // separately.
            update.Parameters.AddWithValue("@id", id);

            FillParameters(update, request);

            // The affected-row count is not checked, because the row's existence was already
            // confirmed inside this same transaction.
            await update.ExecuteNonQueryAsync();

            await transaction.CommitAsync();

            return await GetRuleByIdAsync(id);
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// The outcome depends on the row's IsRequired flag. A required rule is deleted outright, while
    /// any other rule keeps its row and loses only its override account and override cost center.
    /// The result code tells the caller which of the two happened.
    /// </summary>
    public async Task<DeletePostingAccountRuleResult> DeleteRuleAsync(int id)
    {
        await using MySqlConnection connection = connectionFactory.CreateConnection();
        await connection.OpenAsync();

        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // Returns null when no row exists, which leads to the not-found exception below.
            // Otherwise it returns true or false from the stored flag.
            bool? isRequired = await IsRequiredRuleAsync(connection, transaction, id);

            if (!isRequired.HasValue)
            {
                throw new InvalidOperationException("شناسه سند یافت نشد.");
            }

            // When IsRequired is 1, the whole row is removed and the result code is
            // SEED_RULE_RESET.
            if (isRequired.Value)
            {
                await using MySqlCommand delete = new MySqlCommand(
                    """
                    DELETE FROM posting_account_rule_master
                    WHERE PostingAccountRuleMasterID = @id;
                    """,
                    connection,
                    transaction);

                delete.Parameters.AddWithValue("@id", id);
                await delete.ExecuteNonQueryAsync();
                await transaction.CommitAsync();

                return new DeletePostingAccountRuleResult(
                    "SEED_RULE_RESET",
                    "سند پایه حذف شد؛ با ورود به ماژول مربوطه با قالب پیش‌فرض دوباره ایجاد می‌شود.");
            }

            // For rules that are not required, only the two override columns are set to NULL. The
            // default account, default cost center and all other columns stay as stored, and the
            // result code is CUSTOM_RULE_OVERRIDE_RESET.
            await using MySqlCommand update = new MySqlCommand(
                """
                UPDATE posting_account_rule_master
                SET
                    OverrideAccountID = NULL,
                    OverrideCostCenterID = NULL
                WHERE PostingAccountRuleMasterID = @id;
                """,
                connection,
                transaction);

            update.Parameters.AddWithValue("@id", id);
            await update.ExecuteNonQueryAsync();
            await transaction.CommitAsync();

            return new DeletePostingAccountRuleResult(
                "CUSTOM_RULE_OVERRIDE_RESET",
                "سند سفارشی ریست شد و به سند پایه پیش‌فرض و مرکز هزینه پیش‌فرض بازگشت.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Reads one rule from the resolution view on its own connection, without a transaction, so it
    /// only sees committed data. It throws InvalidOperationException when the id has no row, even
    /// right after a successful write.
    /// </summary>
    private async Task<PostingAccountRuleListItem> GetRuleByIdAsync(int id)
    {
        await using MySqlConnection connection = connectionFactory.CreateConnection();
        await connection.OpenAsync();

        await using MySqlCommand command = new MySqlCommand(
            """
            SELECT
                PostingAccountRuleMasterID,
                RuleKey,
                ModuleCode,
                CategoryName,
                RuleName,
                DefaultAccountID,
                DefaultAccountCode,
                DefaultAccountTitle,
                DefaultCostCenterID,
                DefaultCostCenterCode,
                DefaultCostCenterName,
                OverrideAccountID,
                OverrideAccountCode,
                OverrideAccountTitle,
                OverrideCostCenterID,
                OverrideCostCenterCode,
                OverrideCostCenterName,
                Notes,
                IsRequired,
                IsEnabled,
                SortOrder
            FROM v_posting_account_rule_resolution
            WHERE PostingAccountRuleMasterID = @id;
            """,
            connection);

        command.Parameters.AddWithValue("@id", id);

        await using MySqlDataReader reader = await command.ExecuteReaderAsync();

        if (!await reader.ReadAsync())
        {
            throw new InvalidOperationException("شناسه سند یافت نشد.");
        }

        return ReadRule(reader);
    }

    /// <summary>
    /// Maps the current reader row to a list item. The four ID columns may be NULL and are checked
    /// with IsDBNull before conversion. All other columns go straight through DbRows.
    /// </summary>
    private static PostingAccountRuleListItem ReadRule(MySqlDataReader reader)
    {
        // A rule may have no default account ID, for example when only a default account code or
        // an override account was given, so this column can be NULL.
        int? defaultAccountId = reader.IsDBNull(reader.GetOrdinal("DefaultAccountID"))
            ? null
            : DbRows.Int(reader, "DefaultAccountID");

        int? defaultCostCenterId = reader.IsDBNull(reader.GetOrdinal("DefaultCostCenterID"))
            ? null
            : DbRows.Int(reader, "DefaultCostCenterID");

        int? overrideAccountId = reader.IsDBNull(reader.GetOrdinal("OverrideAccountID"))
            ? null
            : DbRows.Int(reader, "OverrideAccountID");

        int? overrideCostCenterId = reader.IsDBNull(reader.GetOrdinal("OverrideCostCenterID"))
            ? null
            : DbRows.Int(reader, "OverrideCostCenterID");

        // The two flags become true only when the column holds exactly 1. Any other value maps to
        // false.
        return new PostingAccountRuleListItem(
            DbRows.Int(reader, "PostingAccountRuleMasterID"),
            DbRows.Text(reader, "RuleKey"),
            DbRows.Text(reader, "ModuleCode"),
            DbRows.Text(reader, "CategoryName"),
            DbRows.Text(reader, "RuleName"),
            defaultAccountId,
            DbRows.Text(reader, "DefaultAccountCode"),
            DbRows.Text(reader, "DefaultAccountTitle"),
            defaultCostCenterId,
            DbRows.Text(reader, "DefaultCostCenterName"),
            overrideAccountId,
            DbRows.Text(reader, "OverrideAccountCode"),
            DbRows.Text(reader, "OverrideAccountTitle"),
            overrideCostCenterId,
            DbRows.Text(reader, "OverrideCostCenterName"),
            DbRows.Text(reader, "Notes"),
            DbRows.Int(reader, "IsRequired") == 1,
            DbRows.Int(reader, "IsEnabled") == 1,
            DbRows.Int(reader, "SortOrder"));
    }

    /// <summary>
    /// Runs only in-memory checks and throws on the first failure, in this order: rule key, module
    /// code, category name, rule name, then the account requirement.
    /// </summary>
    private static void Validate(SavePostingAccountRuleRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.RuleKey))
        {
            throw new InvalidOperationException("کلید قاعده الزامی است.");
        }

        if (string.IsNullOrWhiteSpace(request.ModuleCode))
        {
            throw new InvalidOperationException("کد ماژول الزامی است.");
        }

        if (string.IsNullOrWhiteSpace(request.CategoryName))
        {
            throw new InvalidOperationException("نام دسته الزامی است.");
        }

        if (string.IsNullOrWhiteSpace(request.RuleName))
        {
            throw new InvalidOperationException("نام قاعده الزامی است.");
        }

        // At least one account source is required. For example, a request with only
        // DefaultAccountCode set passes, while a request with no default ID, a blank code and no
        // override ID fails.
        if (!request.DefaultAccountID.HasValue
            && string.IsNullOrWhiteSpace(request.DefaultAccountCode)
            && !request.OverrideAccountID.HasValue)
        {
            throw new InvalidOperationException("حساب پیش‌فرض یا حساب جایگزین باید مشخص شود.");
        }
    }

    /// <summary>
    /// Binds all request fields shared by the INSERT and the UPDATE. The four required text fields
    /// are trimmed, and Validate has already rejected null or blank values for them, so Trim cannot
    /// fail here.
    /// </summary>
    private static void FillParameters(MySqlCommand command, SavePostingAccountRuleRequest request)
    {
        command.Parameters.AddWithValue("@ruleKey", request.RuleKey.Trim());
        command.Parameters.AddWithValue("@moduleCode", request.ModuleCode.Trim());
        command.Parameters.AddWithValue("@categoryName", request.CategoryName.Trim());
        command.Parameters.AddWithValue("@ruleName", request.RuleName.Trim());
        command.Parameters.AddWithValue("@defaultAccountId", request.DefaultAccountID.HasValue ? request.DefaultAccountID.Value : DBNull.Value);
        // Blank optional text is stored as NULL rather than an empty string, and the same holds
        // for notes below.
        command.Parameters.AddWithValue("@defaultAccountCode", string.IsNullOrWhiteSpace(request.DefaultAccountCode) ? DBNull.Value : request.DefaultAccountCode.Trim());
        command.Parameters.AddWithValue("@defaultCostCenterId", request.DefaultCostCenterID.HasValue ? request.DefaultCostCenterID.Value : DBNull.Value);
        command.Parameters.AddWithValue("@overrideAccountId", request.OverrideAccountID.HasValue ? request.OverrideAccountID.Value : DBNull.Value);
        command.Parameters.AddWithValue("@overrideCostCenterId", request.OverrideCostCenterID.HasValue ? request.OverrideCostCenterID.Value : DBNull.Value);
        command.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim());
        // The booleans are stored as 1/0, which matches how ReadRule maps them back with "== 1".
        command.Parameters.AddWithValue("@isRequired", request.IsRequired ? 1 : 0);
        command.Parameters.AddWithValue("@isEnabled", request.IsEnabled ? 1 : 0);
        command.Parameters.AddWithValue("@sortOrder", request.SortOrder);
    }

    /// <summary>
    /// Whether the rule is a parent rule is decided once from its key. The same mode then applies
    /// to both the default and the override account, and each of them is checked only when its ID
    /// is set.
    /// </summary>
    private static async Task ValidateAccountsAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        SavePostingAccountRuleRequest request)
    {
        bool parentRule = IsParentRule(request.RuleKey);

        if (request.DefaultAccountID.HasValue)
        {
            await EnsurePostableAccountAsync(connection, transaction, request.DefaultAccountID.Value, "حساب پیش‌فرض", parentRule);
        }

        if (request.OverrideAccountID.HasValue)
        {
            await EnsurePostableAccountAsync(connection, transaction, request.OverrideAccountID.Value, "حساب جایگزین", parentRule);
        }
    }

    /// <summary>
    /// True when the key, after trailing whitespace is removed, ends with "_PARENT" in any letter
    /// case. For example, "sales_parent " gives true, "SALES_PARENT_X" gives false, and null gives
    /// false.
    /// </summary>
    public static bool IsParentRule(string? ruleKey)
    {
        return ruleKey?.TrimEnd().EndsWith("_PARENT", StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// Loads the account's group flag and its count of direct children, then applies one of two
    /// opposite rules depending on parentRule. The label is put at the start of each error message
    /// so the user can tell which account failed.
    /// </summary>
    private static async Task EnsurePostableAccountAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        int accountId,
        string label,
        bool parentRule = false)
    {
        // ChildCount counts only accounts whose ParentAccountID is this account, so it covers
        // direct children and not deeper levels.
        await using MySqlCommand command = new MySqlCommand(
            """
            SELECT
                a.IsGroup,
                (SELECT COUNT(*) FROM accounts c WHERE c.ParentAccountID = a.AccountID) AS ChildCount,
                a.AccountCode,
                a.AccountTitle
            FROM accounts a
            WHERE a.AccountID = @accountId;
            """,
            connection,
            transaction);

        command.Parameters.AddWithValue("@accountId", accountId);

        await using MySqlDataReader reader = await command.ExecuteReaderAsync();

        if (!await reader.ReadAsync())
        {
            throw new InvalidOperationException(label + " یافت نشد.");
        }

        bool isGroup = DbRows.Int(reader, "IsGroup") == 1;
        int childCount = Convert.ToInt32(reader["ChildCount"]);
        string code = DbRows.Text(reader, "AccountCode");
        string title = DbRows.Text(reader, "AccountTitle");

        // Parent rules need an account that can hold children. An account with IsGroup 0 and
        // ChildCount 3 passes, and only an account that is neither a group nor has children is
        // rejected.
        if (parentRule)
        {
            if (!isGroup && childCount == 0)
            {
                throw new InvalidOperationException(
                    $"{label} «{code} - {title}» باید حساب گروه یا دارای زیرحساب باشد.");
            }

            return;
        }

        // Non-parent rules need a leaf account. The same account with IsGroup 0 and ChildCount 3
        // is rejected here, and only IsGroup 0 with ChildCount 0 passes.
        if (isGroup || childCount > 0)
        {
            throw new InvalidOperationException(
                $"امکان ثبت روی {label} «{code} - {title}» وجود ندارد؛ این حساب گروه است یا زیرحساب دارد.");
        }
    }

    /// <summary>
    /// Each cost center is checked only when its ID is set. A null ID needs no lookup and is stored
    /// as NULL by FillParameters.
    /// </summary>
    private static async Task ValidateCostCentersAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        SavePostingAccountRuleRequest request)
    {
        if (request.DefaultCostCenterID.HasValue)
        {
            await EnsureCostCenterExistsAsync(connection, transaction, request.DefaultCostCenterID.Value, "مرکز هزینه پیش‌فرض");
        }

        if (request.OverrideCostCenterID.HasValue)
        {
            await EnsureCostCenterExistsAsync(connection, transaction, request.OverrideCostCenterID.Value, "مرکز هزینه جایگزین");
        }
    }

    /// <summary>
    /// Checks only that a row with this ID exists in cost_centers. It throws with the given label
    /// when the count is zero.
    /// </summary>
    private static async Task EnsureCostCenterExistsAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        int centerId,
        string label)
    {
        await using MySqlCommand command = new MySqlCommand(
            """
            SELECT COUNT(*)
            FROM cost_centers
            WHERE CostCenterID = @centerId;
            """,
            connection,
            transaction);

        command.Parameters.AddWithValue("@centerId", centerId);

        if (Convert.ToInt32(await command.ExecuteScalarAsync()) == 0)
        {
            throw new InvalidOperationException(label + " یافت نشد.");
        }
    }

    /// <summary>
    /// Runs inside the caller's transaction so the check and the following UPDATE see the same
    /// state. Any count above zero means the rule exists.
    /// </summary>
    private static async Task<bool> RuleExistsAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        int id)
    {
        await using MySqlCommand command = new MySqlCommand(
            """
            SELECT COUNT(*)
            FROM posting_account_rule_master
            WHERE PostingAccountRuleMasterID = @id;
            """,
            connection,
            transaction);

        command.Parameters.AddWithValue("@id", id);

        object? result = await command.ExecuteScalarAsync();

        return Convert.ToInt32(result) > 0;
    }

    /// <summary>
    /// Returns a three-state answer: null when no row exists, true when IsRequired is 1, and false
    /// for any other stored value.
    /// </summary>
    private static async Task<bool?> IsRequiredRuleAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        int id)
    {
        await using MySqlCommand command = new MySqlCommand(
            """
            SELECT IsRequired
            FROM posting_account_rule_master
            WHERE PostingAccountRuleMasterID = @id;
            """,
            connection,
            transaction);

        command.Parameters.AddWithValue("@id", id);

        object? result = await command.ExecuteScalarAsync();

        // ExecuteScalarAsync returns null when the query finds no row. DBNull would mean the row
        // exists but the column holds NULL, and both cases are reported as a missing rule.
        if (result is null || result is DBNull)
        {
            return null;
        }

        return Convert.ToInt32(result) == 1;
    }
}
