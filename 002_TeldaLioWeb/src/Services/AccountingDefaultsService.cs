using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

/// <summary>
/// Per-user default cash account and cost centre, consumed by every page that has a
/// cash account or cost-centre control on it (the project-wide default-values rule).
/// Also the single authority for *resolving* a posted document's accounts.
///
/// Layers, in order:
///   1. the user's own default (Users.DefaultCashAccountID / DefaultCostCenterID);
///   2. the system-wide defaults — the system cash account and the system cost centre.
/// Zero or missing requests resolve to the stored value or the user's context.
/// </summary>
public sealed partial class AccountingDefaultsService
{
    private readonly MelroliaConnectionFactory _db;
    private readonly PermissionService _permissions;

    /// <summary>Form name under which the change permissions are checked.</summary>
    public const string OverrideForm = "Accounting.UserDefaults";

    /// <summary>RuleKey the system-wide default cash/bank account is keyed under.</summary>
    public const string SystemCashRule = "SCHOOL_DEFAULT_CASH";

    public AccountingDefaultsService(MelroliaConnectionFactory db, PermissionService permissions)
    {
        _db = db;
        _permissions = permissions;
    }

    public const string NoCashMessage =
        "لم يتم تحديد حساب صندوق افتراضي للمستخدم. حدّده له في «إدارة المستخدمين»، أو صندوق النظام في «قواعد الترحيل ← SCHOOL_DEFAULT_CASH».";

    public const string NoCostCenterMessage =
        "لم يتم تحديد مركز كلفة افتراضي للمستخدم. حدّده له في «إدارة المستخدمين»، أو علِّم مركزاً «مقراً رئيسياً» في «مراكز الكلفة».";

    /// <summary>Ids of the accounts in the cash-account catalog.</summary>
    public static async Task<HashSet<int>> EligibleCashAccountIdsAsync(DbConnection conn, DbTransaction? tx = null)
        => (await CashAccountCatalog.ListAsync(conn, tx)).Select(a => a.AccountID).ToHashSet();

    /// <summary>Whether an account is in the cash-account catalog.</summary>
    public static async Task<bool> IsEligibleCashAccountAsync(DbConnection conn, DbTransaction tx, int accountId)
        => (await EligibleCashAccountIdsAsync(conn, tx)).Contains(accountId);

    /// <summary>Whether a cost centre may receive new postings.</summary>
    public static async Task<bool> IsActiveCostCenterAsync(DbConnection conn, DbTransaction tx, int centerId)
    {
        await using var cmd = conn.CreateCommand(SqlCostCenterIsActive, tx);
        cmd.Parameters.AddWithValue(P.CenterID, centerId);
        // Activity is decided purely by whether the query returns a row; a row whose value is
        // DBNull would still be non-null here and count as active.
        return (await cmd.ExecuteScalarAsync()) != null;
    }

    // ---------------------------------------------------------------
    // System-wide defaults
    // ---------------------------------------------------------------

    /// <summary>
    /// System-wide cash account and cost centre — the fallback applied when a user has
    /// none. Either part is null when its source is unset.
    /// </summary>
    public static async Task<SystemAccountingDefaults> GetSystemDefaultsAsync(DbConnection conn, DbTransaction? tx = null)
    {
        // The account keyed under the system cash rule; nothing when it is unset.
        int? cashId = null; string? cashCode = null, cashName = null;
        // When several rows match the rule key, only the first row the reader returns is used.
        await using (var cmd = conn.CreateCommand(SqlSystemDefaultCash, tx))
        {
            cmd.Parameters.AddWithValue(P.PostingRuleKey, SystemCashRule);
            await using (var r = await cmd.ExecuteReaderAsync())
                if (await r.ReadAsync()) { cashId = Convert.ToInt32(r.GetValue(0)); cashCode = r.GetString(1); cashName = r.GetString(2); }
        }

        int? centerId = null; string? centerName = null;
        await using (var cmd = conn.CreateCommand(SqlSystemCostCenter, tx))
        await using (var r = await cmd.ExecuteReaderAsync())
            if (await r.ReadAsync()) { centerId = Convert.ToInt32(r.GetValue(0)); centerName = r.GetString(1); }

        // Cash and centre are read independently, so either may be null while the other is set.
        return new SystemAccountingDefaults(cashId, cashCode, cashName, centerId, centerName);
    }

    /// <inheritdoc cref="GetSystemDefaultsAsync(DbConnection, DbTransaction?)"/>
    public async Task<SystemAccountingDefaults> GetSystemDefaultsAsync()
    {
        await using var conn = _db.CreateConnection(); await conn.OpenAsync();
        return await GetSystemDefaultsAsync(conn);
    }

    // ---------------------------------------------------------------
    // Read — what a page opens with
    // ---------------------------------------------------------------

    /// <summary>
    /// The cost centre configured in the settings for a document kind — the purchase key
    /// for purchase invoices, the general one otherwise. Null when the value is missing,
    /// non-numeric, not positive or not an active cost centre.
    /// </summary>
    private static async Task<int?> DocKindCenterAsync(DbConnection conn, DbTransaction? tx, AccountingDocKind kind)
    {
        // Every kind other than PurchaseInvoice reads the general key, so only purchase invoices
        // can have a centre of their own here.
        var key = kind == AccountingDocKind.PurchaseInvoice
            ? KvPayRest.PurchaseCostCenter : KvPayRest.DefaultCostCenter;
        await using var cmd = conn.CreateCommand(SqlSettingValue, tx);
        cmd.Parameters.AddWithValue(P.RuleKey, key);
        // A missing row gives null, which fails the parse; a value such as "0" or "-3" parses but
        // is rejected by the positive check, so no database call is made for it.
        return int.TryParse((await cmd.ExecuteScalarAsync())?.ToString(), out var id) && id > 0
            && await IsActiveCostCenterAsync(conn, tx, id)
            ? id : null;
    }

    /// <summary>
    /// The user's accounting context, together with their rights to change the cash
    /// account and the cost centre. Mid-posting sites that already hold the transaction
    /// pass it straight to
    /// <see cref="ResolveAsync(DbConnection, DbTransaction?, int, AccountingDocKind, bool, bool)"/>.
    /// </summary>
    public async Task<UserAccountingContext> GetContextAsync(int userId, AccountingDocKind kind = AccountingDocKind.General)
    {
        // The two rights are checked independently.
        var canCash = await _permissions.HasPermissionAsync(userId, OverrideForm, CostCenter.PermChangeCashAccount);
        // Both rights are read before the connection is opened, so the connection is not held open
        // during the permission checks.
        var canCenter = await _permissions.HasPermissionAsync(userId, OverrideForm, CostCenter.PermChangeCostCenter);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // A null transaction is passed: this read runs outside any posting transaction.
        return await ResolveAsync(conn, null, userId, kind, canCash, canCenter);
    }

    /// <summary>
    /// Shared resolution, given an already-open connection/transaction (a posting pass
    /// that has the transaction in hand should use this and pass it along).
    /// </summary>
    public static async Task<UserAccountingContext> ResolveAsync(DbConnection conn, DbTransaction? tx, int userId, AccountingDocKind kind = AccountingDocKind.General, bool canChangeCash = false, bool canChangeCenter = false)
    {
        // The user's own defaults (Users.DefaultCashAccountID / DefaultCostCenterID).
        int? ownCash = null, ownCenter = null;
        // A zero or negative user id skips the user lookup, so such a context resolves from the
        // system and catalog layers only.
        if (userId > 0)
        {
            await using var cmd = conn.CreateCommand(SqlUserDefaultAccounts, tx);
            cmd.Parameters.AddWithValue(P.UserID, userId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                // Either column may be NULL independently; a user can have a cash default without
                // a centre default.
                ownCash   = r.IsDBNull(0) ? null : Convert.ToInt32(r.GetValue(0));
                ownCenter = r.IsDBNull(1) ? null : Convert.ToInt32(r.GetValue(1));
            }
        }

        // System defaults and the catalog are read on every resolution, in the caller's
        // transaction when one is passed, so they see uncommitted changes made earlier in that
        // transaction.
        var sys = await GetSystemDefaultsAsync(conn, tx);

        var accounts = await CashAccountCatalog.ListAsync(conn, tx);
        var eligible = accounts.Select(a => a.AccountID).ToHashSet();

        // cash-source: user's own default -> system default -> the catalog's only account
        int? cash; string cashSource;
        // A user default outside the catalog is ignored rather than reported, and resolution falls
        // to the system account.
        if (ownCash is int oc && eligible.Contains(oc))
        {
            cash = oc; cashSource = RuleConstants.CashSourceUser;
        }
        else if (sys.CashAccountID is int sc && eligible.Contains(sc))
        {
            cash = sc; cashSource = RuleConstants.CashSourceDefault;
        }
        else if (accounts.Count == 1)
        {
            cash = accounts[0].AccountID; cashSource = RuleConstants.CashSourceAutoOnly; // exactly one account — nothing to choose
        }
        else
        {
            cash = null; cashSource = CashSourceNone;
        }
        // First cannot fail here, since every non-null cash value came from an id present in
        // accounts.
        var cashAccount = cash == null ? null : accounts.First(a => a.AccountID == cash);

        // center: user's own default -> the document kind's centre -> system centre
        int? center = null; string cs = CashSourceNone;
        // Each layer is tested for activity before it is taken, so an inactive user default falls
        // through to the document-kind centre rather than leaving the document with no centre.
        if (ownCenter is int ou && await IsActiveCostCenterAsync(conn, tx, ou))
        {
            center = ou; cs = RuleConstants.CashSourceUser;
        }
        else if (kind != AccountingDocKind.General && await DocKindCenterAsync(conn, tx, kind) is int dk)
        {
            center = dk; cs = RuleConstants.CenterSourceDocKind;
        }
        else if (sys.CostCenterID is int sx && await IsActiveCostCenterAsync(conn, tx, sx))
        {
            center = sx; cs = RuleConstants.CashSourceDefault;
        }

        string? centerName = null;
        if (center != null)
        {
            await using var cmd = conn.CreateCommand(SqlCostCenterName, tx);
            cmd.Parameters.AddWithValue(P.CostCenterID, center);
            centerName = (await cmd.ExecuteScalarAsync())?.ToString();
        }

        // The permission flags are passed through unchanged; ResolveAsync does not check them
        // itself, so callers that skip GetContextAsync get no change rights by default.
        return new UserAccountingContext(userId, cash, cashSource, cashAccount?.AccountCode, cashAccount?.AccountName,
            center, cs, centerName, canChangeCash, canChangeCenter);
    }


    // ---------------------------------------------------------------
    // Apply — "when a value exists we use it, otherwise we take the next"
    // ---------------------------------------------------------------

    /// <summary>
    /// The cash account a mutation will actually post against, from the document's
    /// requested account, the account it stores today and the user's context.
    /// Without a request the stored account, else the user's, is used; when none
    /// resolves it throws if one is required and returns null otherwise.
    /// </summary>
    public static async Task<int?> ApplyCashAsync(DbConnection conn, DbTransaction tx,
        UserAccountingContext ctx, int? requested, int? stored = null, bool required = true)
    {
        // Zero/negative request = the form's "-- اختر --" sentinel = nothing requested.
        var req = requested is int r && r > 0 ? r : (int?)null;
        // With nothing requested no right is needed; the stored value wins over the user's
        // context, so editing an existing document keeps its account.
        if (req == null)
        {
            var resolved = stored ?? ctx.CashAccountID;
            // When required is false a null result is returned to the caller instead of throwing.
            if (resolved == null && required)
                throw new InvalidOperationException(NoCashMessage);
            return resolved;
        }
        // Keeping the stored account is always accepted without any right or catalog check, so a
        // document can be re-saved even after its account has left the catalog or the user lost
        // the right.
        if (req == stored)
            return req;

        // Moving to an account other than the stored one or the user's own requires the
        // cash-account change right.
        if (req != ctx.CashAccountID && !ctx.CanChangeCashAccount)
            throw new UnauthorizedAccessException("لا يملك مستخدمك صلاحية تغيير حساب الصندوق"
                + (ctx.CashAccountName == null ? "" : $" «{ctx.CashAccountName}»"));
        // Membership is checked only once the rights check has passed, so a user without the
        // change right gets the permission error even for an account outside the catalog. The
        // stored account and the user's own account still go through this catalog check.
        if (!await IsEligibleCashAccountAsync(conn, tx, req!.Value))
            throw new InvalidOperationException(NoCashPriceMessage);
        return req;
    }

    /// <summary>
    /// The cost centre a mutation will actually post against. Without a request the
    /// stored centre, else the user's, is used; when none resolves it throws if one is
    /// required and returns null otherwise. A requested centre other than the stored one
    /// or the user's own requires the centre-change permission, and must be active.
    /// </summary>
    public static async Task<int?> ApplyCostCenterAsync(DbConnection conn, DbTransaction tx,
        UserAccountingContext ctx, int? requested, int? stored = null, bool required = true)
    {
        // Zero/negative request = the form's "-- اختر --" sentinel = nothing requested.
        var req = requested is int r && r > 0 ? r : (int?)null;
        // As with cash, the stored centre takes precedence over the user's context.
        if (req == null)
        {
            var resolved = stored ?? ctx.CostCenterID;
            if (resolved == null && required)
                throw new InvalidOperationException(NoCostCenterMessage);
            return resolved;
        }
        // Re-submitting the stored centre returns before the activity check, so editing a document
        // whose centre has since become inactive does not fail.
        if (req == stored)
            return req;
        // The user's own resolved centre needs no change right; it is checked for activity below
        // like any other request.
        if (req != ctx.CostCenterID && !ctx.CanChangeCostCenter)
            throw new UnauthorizedAccessException("لا يملك مستخدمك صلاحية تغيير مركز الكلفة"
                + (ctx.CostCenterName == null ? "" : $" «{ctx.CostCenterName}»"));
        // A centre that is absent or soft-deleted never takes a posting.
        if (!await IsActiveCostCenterAsync(conn, tx, req!.Value))
            throw new InvalidOperationException(CostCenterService.NoCenterPriceMessage);
        return req;
    }

}

public sealed class JournalLinePosting
{
    public int AccountID { get; set; }
    public decimal DebitBC { get; set; }
    public decimal CreditBC { get; set; }
    public decimal? DebitFC { get; set; }
    public decimal? CreditFC { get; set; }
    public int? CostCenterID { get; set; }
    public string? Notes { get; set; }
}
