/*
 * Manages the account tree stored in tbl_mg_accmain over MySQL, covering list and search queries,
 * previewing the next account code, and creating and updating accounts. Create and update each
 * open one transaction. They load the parent row and inherit type, DMType, category and level from
 * it, then build a code from the sibling codes, which they lock with FOR UPDATE. Guard checks
 * throw InvalidOperationException with message keys or text, after which the row is written and
 * the transaction committed. The saved account is then re-read on a new connection. The static
 * helpers take the open connection and transaction, so every check and write in one operation sees
 * the same transactional view.
 */
using System.Data;
using System.Text;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed class AccountTreeService
{
    /// <summary>
    /// Case-insensitive set of the GLAccountType member names allowed as a type. Validate checks it
    /// only for root accounts, because a child takes its type from its parent.
    /// </summary>
    private static readonly HashSet<string> AccountTypes = new(StringComparer.OrdinalIgnoreCase)
    { nameof(GLAccountType.A), nameof(GLAccountType.L), nameof(GLAccountType.Q), nameof(GLAccountType.M), nameof(GLAccountType.E) };

    /// <summary>
    /// Currency policy names accepted after NormalizeCurrencyPolicy, matched case-insensitively. A
    /// blank policy has already become Free by then, so it always passes.
    /// </summary>
    private static readonly HashSet<string> CurrencyPolicies = new(StringComparer.OrdinalIgnoreCase)
    { nameof(AccountCurrencyPolicyType.Free), nameof(AccountCurrencyPolicyType.FollowSegment), nameof(AccountCurrencyPolicyType.Single) };

    /// <summary>
    /// Parent columns that a new or moved child inherits: the code becomes the child's code prefix,
    /// AccLevel is incremented, and type, DMType and category are copied.
    /// </summary>
    private sealed record AccountParent(int AccountID, string AccountCode, int AccLevel, string AccountType, int DMType, int? AccountCatID);

    /// <summary>
    /// Snapshot of the stored row that UpdateAccountAsync checks before it changes anything. The
    /// locks on type, parent and main flag are derived from IsSystem, ChildCount and HasPostings.
    /// </summary>
    private sealed record AccountState(
        int AccountID, string AccountCode, int? ParentAccountID, string AccountType, bool IsSystem,
        int ChildCount, int DMType = 0, bool HasPostings = false);

    /// <summary>
    /// Connection factory only; each public method creates and opens its own connection and
    /// disposes it before returning.
    /// </summary>
    private MelroliaConnectionFactory db;

    public AccountTreeService(MelroliaConnectionFactory db) => this.db = db;

    public async Task<IReadOnlyList<AccountListItem>> GetAccountsAsync(string? q, string? type)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        // Every join is LEFT, so an account without a currency, price level, category, partner or
        // user rows is still returned, with those columns null.
        await using var command = new MySqlCommand(@"SELECT a.*, c.CurrencyCode, c.CurrencySymbol, up.PriceLevelNameLst, ct.CatIDNm AS AccountCatName, up2.PersonNameLst AS PartnerPersonName, CONCAT(u2.UserFName,' ',u2.UserLName) AS CreatedBy, CONCAT(u3.UserFName,' ',u3.UserLName) AS ModifiedBy FROM tbl_mg_accmain a LEFT JOIN tbl_mg_currency c ON c.CurrencyID = a.CurrencyID LEFT JOIN tbl_mg_userpricelevels up ON up.PriceLevelID = a.PriceLevelID LEFT JOIN tbl_mg_accmaincat ct ON ct.AccMainCatID = a.AccountCatID LEFT JOIN tbl_mg_userpersons up2 ON up2.PersonID = a.PartnerPersonID LEFT JOIN tbl_mg_users u2 ON u2.UserID = a.CreateUser LEFT JOIN tbl_mg_users u3 ON u3.UserID = a.ModifyUser WHERE (@search IS NULL OR a.AccCode LIKE CONCAT('%', @search, '%') OR a.AccountName LIKE CONCAT('%', @search, '%') OR a.Notes LIKE CONCAT('%', @search, '%')) AND (@type IS NULL OR a.AccountType = @type) ORDER BY a.AccCode", connection);
        command.Parameters.AddWithValue("@search", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        command.Parameters.AddWithValue("@type", string.IsNullOrWhiteSpace(type) ? DBNull.Value : type.Trim());
        await using var reader = await command.ExecuteReaderAsync();
        var accounts = new List<AccountListItem>();
        while (await reader.ReadAsync()) accounts.Add(ReadAccount(reader));
        return accounts;
    }

    /// <summary>
    /// Public entry point that opens its own connection and reads the settings without a
    /// transaction.
    /// </summary>
    public async Task<AccountCodeSettings> GetCodeSettingsAsync()
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        return await GetCodeSettingsAsync(connection, null);
    }

    /// <summary>
    /// The code is generated inside a transaction that is never committed and is disposed on
    /// return. The FOR UPDATE locks are therefore released and nothing is written or reserved, so a
    /// later create may produce a different code if another account is added in between.
    /// </summary>
    public async Task<string> PreviewNextAccountCodeAsync(int? parentAccountId)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        var parent = await GetParentAsync(connection, transaction, parentAccountId);
        return await GenerateAccountCodeAsync(connection, transaction, parent);
    }

    /// <summary>
    /// Validates the request, then does all lookups, guard checks, the parent update, the insert
    /// and the tree-flag refresh in one transaction, so a failure at any step leaves nothing
    /// written.
    /// </summary>
    public async Task<AccountListItem> CreateAccountAsync(SaveAccountRequest request)
    {
        Validate(request);
        // Only a null or zero opening balance is accepted on create, and FillParameters stores
        // whichever of the two was sent.
        if (request.OpeningBalance is not null && request.OpeningBalance != 0)
            throw new InvalidOperationException("account.validation.openingBalance");
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            // With a parent, type, DMType and category come from the parent row and the request's
            // values are ignored. For a root, the request's trimmed type is used and the category
            // comes from AccountTypeToRootCatID. For example, a parent at AccLevel 2 gives level
            // 3, and a root is always level 1.
            var parent = await GetParentAsync(connection, transaction, request.ParentAccountID);
            var accountType = parent?.AccountType ?? request.AccountType.Trim();
            var dmType = parent?.DMType ?? request.DMType;
            var accountCatID = parent?.AccountCatID ?? AccountTypeToRootCatID(accountType);
            var level = parent is null ? 1 : parent.AccLevel + 1;
            // The code is generated before the insert while the sibling rows are locked, so two
            // creates under the same parent in parallel wait for each other instead of reading the
            // same maximum.
            var accountCode = await GenerateAccountCodeAsync(connection, transaction, parent);
            await EnsureCurrencyExistsAsync(connection, transaction, request.DefaultCurrencyID);

            // A parent that gets a child is marked as a main account, but only after
            // EnsureParentHasNoPostingsAsync has refused a parent with postings that is not
            // already main.
            if (request.ParentAccountID is not null)
            {
                await EnsureParentHasNoPostingsAsync(connection, transaction, request.ParentAccountID.Value);
                await using var setParentMain = new MySqlCommand(@"UPDATE tbl_mg_accmain SET IsMainAccount = 1 WHERE AccMainID = @ParentID", connection, transaction);
                setParentMain.Parameters.AddWithValue("@ParentID", request.ParentAccountID.Value);
                await setParentMain.ExecuteNonQueryAsync();
            }

            await using var insert = new MySqlCommand(@"INSERT INTO tbl_mg_accmain (AccCode,AccLevel,AccountName,ParentAccountID,AccountType,DMType,AccountCatID,Notes,IsMainAccount,OpeningBalance,CurrencyPolicy,DefaultCurrencyID,IsMonetary,AllowRevaluation,CreditLimit,Phone,Email,Address,PriceLevel) VALUES (@AccCode,@AccLevel,@AccountName,@ParentAccountID,@AccountType,@DMType,@AccountCatID,@Notes,@IsMainAccount,@OpeningBalance,@CurrencyPolicy,@DefaultCurrencyID,@IsMonetary,@AllowRevaluation,@CreditLimit,@Phone,@Email,@Address,@PriceLevel); SELECT LAST_INSERT_ID();", connection, transaction);
            FillParameters(insert, request, accountCode, accountType, dmType, accountCatID, level);
            // LAST_INSERT_ID runs in the same batch on the same connection, so the scalar result
            // is the new AccMainID.
            var id = Convert.ToInt32(await insert.ExecuteScalarAsync());
            // Runs inside this transaction, so whatever it writes commits or rolls back together
            // with the insert.
            await AccountTreeFlags.RefreshAsync(connection, transaction, request.ParentAccountID);
            await transaction.CommitAsync();
            // Re-read after commit on a fresh connection, so the returned item reflects the
            // committed row including its joined names. It throws notFound if the row cannot be
            // read back.
            return await GetAccountByIdAsync(id);
        }
        catch { await transaction.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Guard order matters: locks for system accounts, then accounts with postings, then accounts
    /// with children, then self-parenting and cycles. Only after all pass are the inherited values
    /// computed and the row updated in the same transaction.
    /// </summary>
    public async Task<AccountListItem> UpdateAccountAsync(int id, SaveAccountRequest request)
    {
        Validate(request);
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            var existing = await GetExistingAccountAsync(connection, transaction, id)
                ?? throw new InvalidOperationException("account.error.notFound");
            // For system accounts, both type and parent must stay unchanged. The type compare is
            // exact and uses the request value without trimming.
            if (existing.IsSystem && existing.AccountType != request.AccountType)
                throw new InvalidOperationException("account.error.systemTypeLocked");
            if (existing.IsSystem && request.ParentAccountID != existing.ParentAccountID)
                throw new InvalidOperationException("account.error.systemParentLocked");
            // For an account with postings, the effective type and DMType (taken from the new
            // parent when there is one, otherwise from the request) must equal the stored ones.
            // The account also cannot be flagged main.
            if (existing.HasPostings)
            {
                var postedParent = await GetParentAsync(connection, transaction, request.ParentAccountID);
                var postedType = postedParent?.AccountType ?? request.AccountType.Trim();
                var postedDmType = postedParent?.DMType ?? request.DMType;
                if (postedType != existing.AccountType)
                    throw new InvalidOperationException($"Account {existing.AccountCode} has postings; its type cannot change from {existing.AccountType} to {postedType}.");
                if (postedDmType != existing.DMType)
                    throw new InvalidOperationException("Account " + existing.AccountCode + " has postings; its debit/credit type cannot change.");
                if (request.IsMainAccount)
                    throw new InvalidOperationException("Account " + existing.AccountCode + " has postings and cannot become a main account.");
            }
            // A root with children cannot change type or DMType, because its descendants inherited
            // those values. A null request type is treated as empty here so the compare cannot
            // throw.
            if (existing.ChildCount > 0 && existing.ParentAccountID is null
                && ((request.AccountType ?? string.Empty).Trim() != existing.AccountType || request.DMType != existing.DMType))
                throw new InvalidOperationException("account.error.childrenRootTypeChange");
            // An account with children must stay main and keep its parent, so the codes of its
            // subtree, which are prefixed by its code, stay consistent.
            if (existing.ChildCount > 0 && !request.IsMainAccount)
                throw new InvalidOperationException("account.error.childrenRequireMain");
            if (existing.ChildCount > 0 && request.ParentAccountID != existing.ParentAccountID)
                throw new InvalidOperationException("account.error.childrenParentLocked");
            // Direct self-parenting is rejected here. EnsureParentIsNotDescendantAsync then walks
            // the proposed ancestors to catch indirect cycles.
            if (request.ParentAccountID == id)
                throw new InvalidOperationException("account.error.selfParent");
            await EnsureParentIsNotDescendantAsync(connection, transaction, id, request.ParentAccountID);

            var parent = await GetParentAsync(connection, transaction, request.ParentAccountID);
            var accountType = parent?.AccountType ?? request.AccountType.Trim();
            var dmType = parent?.DMType ?? request.DMType;
            var accountCatID = parent?.AccountCatID ?? AccountTypeToRootCatID(accountType);
            var level = parent is null ? 1 : parent.AccLevel + 1;
            // The code changes only when the parent changes. Otherwise the stored code is kept,
            // even if the type or other fields change.
            var accountCode = request.ParentAccountID == existing.ParentAccountID
                ? existing.AccountCode
                : await GenerateAccountCodeAsync(connection, transaction, parent);
            await EnsureCurrencyExistsAsync(connection, transaction, request.DefaultCurrencyID);

            await using var update = new MySqlCommand(@"UPDATE tbl_mg_accmain SET AccCode=@AccCode,AccLevel=@AccLevel,AccountName=@AccountName,ParentAccountID=@ParentAccountID,AccountType=@AccountType,DMType=@DMType,AccountCatID=@AccountCatID,Notes=@Notes,IsMainAccount=@IsMainAccount,OpeningBalance=@OpeningBalance,CurrencyPolicy=@CurrencyPolicy,DefaultCurrencyID=@DefaultCurrencyID,IsMonetary=@IsMonetary,AllowRevaluation=@AllowRevaluation,CreditLimit=@CreditLimit,Phone=@Phone,Email=@Email,Address=@Address,PriceLevel=@PriceLevel WHERE AccMainID=@id", connection, transaction);
            // The posting check on the new parent runs after the update command is built but
            // before it executes, so a failure still rolls back cleanly.
            var parentChanged = request.ParentAccountID != existing.ParentAccountID;
            if (parentChanged && request.ParentAccountID is not null)
                await EnsureParentHasNoPostingsAsync(connection, transaction, request.ParentAccountID.Value);
            update.Parameters.AddWithValue("@id", id);
            FillParameters(update, request, accountCode, accountType, dmType, accountCatID, level);
            await update.ExecuteNonQueryAsync();
            // Both the new and the old parent are passed to the refresh, since moving the account
            // changes both of their child sets. A null id is passed when either side is the root.
            if (parentChanged)
            {
                await AccountTreeFlags.RefreshAsync(connection, transaction, request.ParentAccountID);
                await AccountTreeFlags.RefreshAsync(connection, transaction, existing.ParentAccountID);
            }
            await transaction.CommitAsync();
            return await GetAccountByIdAsync(id);
        }
        catch { await transaction.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Same projection as GetAccountsAsync, filtered to one id. It throws notFound when no row
    /// comes back.
    /// </summary>
    private async Task<AccountListItem> GetAccountByIdAsync(int id)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var command = new MySqlCommand(@"SELECT a.*, c.CurrencyCode, c.CurrencySymbol, up.PriceLevelNameLst, ct.CatIDNm AS AccountCatName, up2.PersonNameLst AS PartnerPersonName, CONCAT(u2.UserFName,' ',u2.UserLName) AS CreatedBy, CONCAT(u3.UserFName,' ',u3.UserLName) AS ModifiedBy FROM tbl_mg_accmain a LEFT JOIN tbl_mg_currency c ON c.CurrencyID = a.CurrencyID LEFT JOIN tbl_mg_userpricelevels up ON up.PriceLevelID = a.PriceLevelID LEFT JOIN tbl_mg_accmaincat ct ON ct.AccMainCatID = a.AccountCatID LEFT JOIN tbl_mg_userpersons up2 ON up2.PersonID = a.PartnerPersonID LEFT JOIN tbl_mg_users u2 ON u2.UserID = a.CreateUser LEFT JOIN tbl_mg_users u3 ON u3.UserID = a.ModifyUser WHERE a.AccMainID = @id", connection);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new InvalidOperationException("account.error.notFound");
        return ReadAccount(reader);
    }

    /// <summary>
    /// Maps one joined row by column name through DbRows. Nullable integer and decimal columns are
    /// checked with IsDBNull first so they become null rather than a value. Integer flags become
    /// bools by comparing with 1. The argument order must match the AccountListItem constructor.
    /// </summary>
    private static AccountListItem ReadAccount(MySqlDataReader reader)
    {
    var id = DbRows.Int(reader, "AccountID");
    var code = DbRows.Text(reader, "AccountCode");
    var name = DbRows.Text(reader, "AccountName");
    var parentId = reader.IsDBNull(reader.GetOrdinal("ParentAccountID")) ? (int?)null : DbRows.Int(reader, "ParentAccountID");
    var level = DbRows.Text(reader, "Level");
    var accountLevel = DbRows.Int(reader, "AccLevel");
    var type = DbRows.Text(reader, "AccountType");
    var dmType = DbRows.Int(reader, "DMType");
    var catId = reader.IsDBNull(reader.GetOrdinal("AccountCatID")) ? (int?)null : DbRows.Int(reader, "AccountCatID");
    var main = DbRows.Int(reader, "IsMainAccount") == 1;
    var system = DbRows.Int(reader, "IsSystemAccount") == 1;
    var opening = DbRows.Decimal(reader, "OpeningBalance");
    var notes = DbRows.Text(reader, "Notes");
    var policy = DbRows.Text(reader, "CurrencyPolicy");
    var currencyId = reader.IsDBNull(reader.GetOrdinal("CurrencyID")) ? (int?)null : DbRows.Int(reader, "CurrencyID");
    var currencyCode = DbRows.Text(reader, "CurrencyCode");
    var currencyName = DbRows.Text(reader, "CurrencySymbol");
    var monetary = DbRows.Int(reader, "IsMonetary") == 1;
    var allowReval = DbRows.Int(reader, "AllowRevaluation") == 1;
    var childCount = DbRows.Int(reader, "ChildCount");
    var lowLedgerCount = DbRows.Int(reader, "LowLedgerChildCount");
    var creditLimit = reader.IsDBNull(reader.GetOrdinal("CreditLimit")) ? (decimal?)null : DbRows.Decimal(reader, "CreditLimit");
    var phone = DbRows.Text(reader, "Phone");
    var email = DbRows.Text(reader, "Email");
    var address = DbRows.Text(reader, "Address");
    var priceLevel = DbRows.Text(reader, "PriceLevel");
    return new(id, code, name, parentId, level, accountLevel, type, dmType, catId,
        main, system, opening, notes, policy, currencyId,
        currencyCode, currencyName, monetary, allowReval, childCount, lowLedgerCount, creditLimit,
        phone, email, address, priceLevel);
    }

    /// <summary>
    /// Checks only the request itself and touches no database. Type and DMType are checked only
    /// when there is no parent, since a child's values are taken from the parent later. For roots,
    /// DMType must be 0 or 1.
    /// </summary>
    private static void Validate(SaveAccountRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.AccountName)) throw new InvalidOperationException("account.validation.nameRequired");
        if (request.ParentAccountID is null && !AccountTypes.Contains(request.AccountType)) throw new InvalidOperationException("account.validation.type");
        if (request.ParentAccountID is null && request.DMType is not (0 or 1)) throw new InvalidOperationException("account.validation.dmType");
        var policy = NormalizeCurrencyPolicy(request.CurrencyPolicy);
        if (!CurrencyPolicies.Contains(policy)) throw new InvalidOperationException("account.validation.currencyPolicy");
        // A Single policy needs a default currency. Whether that currency exists is checked later
        // by EnsureCurrencyExistsAsync.
        if (policy == nameof(AccountCurrencyPolicyType.Single) && request.DefaultCurrencyID is null) throw new InvalidOperationException("account.validation.defaultCurrency");
    }

    private static void FillParameters(MySqlCommand command, SaveAccountRequest request, string accountCode, string accountType, int dmType, int? accountCatID, int level)
    {
        command.Parameters.AddWithValue("@AccCode", accountCode);
        command.Parameters.AddWithValue("@AccLevel", level);
        command.Parameters.AddWithValue("@AccountName", request.AccountName.Trim());
        command.Parameters.AddWithValue("@ParentAccountID", request.ParentAccountID is null ? DBNull.Value : request.ParentAccountID);
        command.Parameters.AddWithValue("@AccountType", accountType);
        command.Parameters.AddWithValue("@DMType", dmType);
        command.Parameters.AddWithValue("@AccountCatID", accountCatID is null ? DBNull.Value : accountCatID);
        command.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim());
        command.Parameters.AddWithValue("@IsMainAccount", request.IsMainAccount ? 1 : 0);
        command.Parameters.AddWithValue("@OpeningBalance", request.OpeningBalance is null ? DBNull.Value : request.OpeningBalance);
        command.Parameters.AddWithValue("@CurrencyPolicy", NormalizeCurrencyPolicy(request.CurrencyPolicy));
        command.Parameters.AddWithValue("@DefaultCurrencyID", request.DefaultCurrencyID is null ? DBNull.Value : request.DefaultCurrencyID);
        command.Parameters.AddWithValue("@IsMonetary", request.IsMonetary ? 1 : 0);
        command.Parameters.AddWithValue("@AllowRevaluation", request.AllowRevaluation ? 1 : 0);
        command.Parameters.AddWithValue("@CreditLimit", request.CreditLimit is null ? DBNull.Value : request.CreditLimit);
        command.Parameters.AddWithValue("@Phone", string.IsNullOrWhiteSpace(request.Phone) ? DBNull.Value : request.Phone.Trim());
        command.Parameters.AddWithValue("@Email", string.IsNullOrWhiteSpace(request.Email) ? DBNull.Value : request.Email.Trim());
        command.Parameters.AddWithValue("@Address", string.IsNullOrWhiteSpace(request.Address) ? DBNull.Value : request.Address.Trim());
        command.Parameters.AddWithValue("@PriceLevel", string.IsNullOrWhiteSpace(request.PriceLevel) ? DBNull.Value : request.PriceLevel.Trim());
    }

    /// <summary>
    /// Category used when the parent has none, or for a root. L and Q both map to 2, and an unknown
    /// type maps to null, which is stored as a NULL category.
    /// </summary>
    private static int? AccountTypeToRootCatID(string accountType) => accountType switch
    {
        nameof(GLAccountType.A) => 1,
        nameof(GLAccountType.L) => 2,
        nameof(GLAccountType.Q) => 2,
        nameof(GLAccountType.E) => 3,
        nameof(GLAccountType.M) => 4,
        _ => null
    };

    /// <summary>
    /// Null or whitespace becomes Free; any other value is only trimmed, not case-normalized.
    /// </summary>
    private static string NormalizeCurrencyPolicy(string? policy) => string.IsNullOrWhiteSpace(policy) ? nameof(AccountCurrencyPolicyType.Free) : policy.Trim();

    /// <summary>
    /// Both widths default to 1 when their row is missing or its value is not an integer. Parsed
    /// values are clamped to the range 1 to 8; for example, "12" gives 8 and "0" gives 1.
    /// </summary>
    private static async Task<AccountCodeSettings> GetCodeSettingsAsync(MySqlConnection connection, MySqlTransaction? transaction)
    {
        await using var command = new MySqlCommand("SELECT ParamesInCode,ParamesInDesc FROM tbl_mg_generalparams WHERE ParamesInCode IN ('ACCOUNT_ROOT_CODE_DIGITS','ACCOUNT_CHILD_CODE_DIGITS')", connection, transaction);
        await using var reader = await command.ExecuteReaderAsync();
        var rootDigits = 1;
        var childDigits = 1;
        while (await reader.ReadAsync())
        {
            var key = DbRows.Text(reader, "ParamesInCode");
            if (int.TryParse(DbRows.Text(reader, "ParamesInDesc"), out var value))
            {
                value = Math.Clamp(value, 1, 8);
                if (key.Equals("ACCOUNT_ROOT_CODE_DIGITS", StringComparison.OrdinalIgnoreCase)) rootDigits = value;
                if (key.Equals("ACCOUNT_CHILD_CODE_DIGITS", StringComparison.OrdinalIgnoreCase)) childDigits = value;
            }
        }
        return new AccountCodeSettings(rootDigits, childDigits);
    }

    /// <summary>
    /// Finds the highest numeric suffix among the direct children of the parent, or among the root
    /// accounts, and appends max+1 padded to the configured width. For example, parent "11" with
    /// children "1101", "1105" and "11AB" and a child width of 2 gives "1106", and with no children
    /// it gives "1101". Padding never truncates, so 100 with width 2 stays "100".
    /// </summary>
    private static async Task<string> GenerateAccountCodeAsync(MySqlConnection connection, MySqlTransaction? transaction, AccountParent? parent)
    {
        var settings = await GetCodeSettingsAsync(connection, transaction);
        var parentCode = parent?.AccountCode ?? string.Empty;
        var digits = parent is null ? settings.RootCodeDigits : settings.ChildCodeDigits;
        // With a null @ParentID, only rows with no parent match; otherwise the equality match
        // selects the children. FOR UPDATE locks these rows until the caller's transaction ends.
        await using var command = new MySqlCommand(@"SELECT AccCode FROM tbl_mg_accmain WHERE (@ParentID IS NULL AND ParentAccountID IS NULL) OR ParentAccountID = @ParentID FOR UPDATE", connection, transaction);
        command.Parameters.AddWithValue("@ParentID", parent is null ? DBNull.Value : parent.AccountID);
        await using var reader = await command.ExecuteReaderAsync();
        var max = 0;
        while (await reader.ReadAsync())
        {
            var code = DbRows.Text(reader, "AccCode");
            // For roots the whole code is the number. A child code that does not start with the
            // parent code yields an empty suffix and is skipped.
            var suffix = parent is null ? code : code.StartsWith(parentCode, StringComparison.Ordinal) ? code[parentCode.Length..] : string.Empty;
            // Suffixes with any non-digit, or too large for int, are ignored, so they never raise
            // the maximum.
            if (suffix.Length > 0 && suffix.All(ch => ch is >= '0' and <= '9') && int.TryParse(suffix, out var value) && value > max) max = value;
        }
        var next = (max + 1).ToString().PadLeft(digits, '0');
        var generated = parentCode + next;
        // Deep trees grow the code by the child width at each level, so a generated code longer
        // than 50 characters is refused.
        if (generated.Length > 50) throw new InvalidOperationException("account.error.codeLength");
        return generated;
    }

    /// <summary>
    /// A null id means a root account and returns null. An id with no matching row throws
    /// parentNotFound instead.
    /// </summary>
    private static async Task<AccountParent?> GetParentAsync(MySqlConnection connection, MySqlTransaction? transaction, int? parentId)
    {
        if (parentId is null) return null;
        await using var command = new MySqlCommand(@"SELECT AccMainID, AccCode, AccLevel, AccountType, DMType, AccountCatID FROM tbl_mg_accmain WHERE AccMainID = @id", connection, transaction);
        command.Parameters.AddWithValue("@id", parentId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new InvalidOperationException("account.error.parentNotFound");
        return new AccountParent(DbRows.Int(reader, "AccMainID"), DbRows.Text(reader, "AccCode"), DbRows.Int(reader, "AccLevel"), DbRows.Text(reader, "AccountType"), DbRows.Int(reader, "DMType"), reader.IsDBNull(reader.GetOrdinal("AccountCatID")) ? null : DbRows.Int(reader, "AccountCatID"));
    }

    /// <summary>
    /// Returns null for a missing id, and UpdateAccountAsync turns that into notFound.
    /// IsMainAccount is selected but not read.
    /// </summary>
    private static async Task<AccountState?> GetExistingAccountAsync(MySqlConnection connection, MySqlTransaction? transaction, int id)
    {
        await using var command = new MySqlCommand(@"SELECT AccMainID, AccCode, ParentAccountID, AccountType, IsSystemAccount, DMType, IsMainAccount, HasPostings, ChildCount FROM tbl_mg_accmain WHERE AccMainID = @id", connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        return new AccountState(
            DbRows.Int(reader, "AccMainID"),
            DbRows.Text(reader, "AccCode"),
            reader.IsDBNull(reader.GetOrdinal("ParentAccountID")) ? null : DbRows.Int(reader, "ParentAccountID"),
            DbRows.Text(reader, "AccountType"),
            DbRows.Int(reader, "IsSystemAccount") == 1,
            DbRows.Int(reader, "ChildCount"),
            DbRows.Int(reader, "DMType"),
            DbRows.Int(reader, "HasPostings") == 1);
    }

    /// <summary>
    /// Throws only when the row exists, has postings and is not already a main account. A missing
    /// parent passes here and is caught by GetParentAsync.
    /// </summary>
    private static async Task EnsureParentHasNoPostingsAsync(MySqlConnection connection, MySqlTransaction? transaction, int parentId)
    {
        await using var cmd = new MySqlCommand(
            "SELECT IsMainAccount, HasPostings, AccCode, AccountName FROM tbl_mg_accmain WHERE AccMainID = @pid",
            connection, transaction);
        cmd.Parameters.AddWithValue("@pid", parentId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync() &&
            DbRows.Int(r, "HasPostings") == 1 && DbRows.Int(r, "IsMainAccount") == 0) {
            throw new InvalidOperationException(
                $"Account {DbRows.Text(r, "AccCode")} - {DbRows.Text(r, "AccountName")} has postings" +
                "; it cannot be used as a parent account.");
        }
    }

    /// <summary>
    /// A null currency means none chosen and is allowed. An id with no matching currency row throws
    /// currencyNotFound.
    /// </summary>
    private static async Task EnsureCurrencyExistsAsync(MySqlConnection connection, MySqlTransaction? transaction, int? currencyId)
    {
        if (currencyId is null) return;
        await using var command = new MySqlCommand("SELECT COUNT(*) FROM tbl_mg_currency WHERE CurrencyID=@CurrencyID", connection, transaction);
        command.Parameters.AddWithValue("@CurrencyID", currencyId);
        if (Convert.ToInt32(await command.ExecuteScalarAsync()) == 0) throw new InvalidOperationException("account.validation.currencyNotFound");
    }

    /// <summary>
    /// Walks up the parent chain from the proposed parent and throws if it reaches the account
    /// being moved. For example, with 1→2→3 (3 is a grandchild of 1), putting 1 under 3 visits 3,
    /// then 2, then 1, and throws. The walk ends at a root or at an id with no row, because
    /// ExecuteScalar returns null or DBNull.
    /// </summary>
    private static async Task EnsureParentIsNotDescendantAsync(MySqlConnection connection, MySqlTransaction? transaction, int accountId, int? proposedParentId)
    {
        var currentParentId = proposedParentId;
        while (currentParentId is not null)
        {
            if (currentParentId == accountId) throw new InvalidOperationException("account.error.cycle");
            await using var command = new MySqlCommand("SELECT ParentAccountID FROM tbl_mg_accmain WHERE AccMainID=@id", connection, transaction);
            command.Parameters.AddWithValue("@id", currentParentId);
            var value = await command.ExecuteScalarAsync();
            currentParentId = value is null or DBNull ? null : Convert.ToInt32(value);
        }
    }

    /// <summary>
    /// Returns only non-main accounts, at most limit rows (default 20), ordered by code. The WHERE
    /// clause is built from fixed fragments, and the search text and type go in as parameters, with
    /// the text wrapped in % for a substring match on name or code.
    /// </summary>
    public async Task<IReadOnlyList<AccountSearchItem>> SearchInvoiceAccountsAsync(string? q, int? invoiceType, int limit = 20)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        var where = @"WHERE IsMainAccount = 0";
        if (!string.IsNullOrWhiteSpace(q)) where += " AND (AccountName LIKE @q OR AccCode LIKE @q)";
        if (invoiceType.HasValue) where += " AND AccountType = @AccTp";
        var sql = $"SELECT AccMainID, AccCode, AccountName FROM tbl_mg_accmain {where} ORDER BY AccCode LIMIT @top";
        await using var cmd = new MySqlCommand(sql, conn);
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", $"%{q}%");
        if (invoiceType.HasValue) cmd.Parameters.AddWithValue("@AccTp", invoiceType.Value);
        cmd.Parameters.AddWithValue("@top", limit);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AccountSearchItem>();
        while (await r.ReadAsync())
            list.Add(new AccountSearchItem(r.GetInt32(0), r.GetString(1), r.GetString(2)));
        return list;
    }
}
