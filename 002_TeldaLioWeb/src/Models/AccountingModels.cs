namespace TeldaLio.Web.Models;

public sealed record FiscalYearInfo(int FiscalYearID, string Name, DateTime StartDate, DateTime EndDate, bool IsClosed);
public sealed record ExchangeRateInfo(long RateID, decimal Rate, DateTime RateDate, string RateType, string? Source);
public sealed record JournalValidationError(string Code, string Message, bool IsWarning = false);
public sealed record JournalValidationResult(bool IsValid, IReadOnlyList<JournalValidationError> Errors)
{
    /// <summary>
    /// Ok has an empty Errors list, never null.
    /// </summary>
    public static JournalValidationResult Ok() => new(true, Array.Empty<JournalValidationError>());
    /// <summary>
    /// Fail returns exactly one error, never a warning, with IsValid false.
    /// </summary>
    public static JournalValidationResult Fail(string code, string message)
        => new(false, [new JournalValidationError(code, message)]);
    /// <summary>
    /// A warning still counts as valid: IsValid is true and the single error carries IsWarning, so
    /// callers must check Errors even when IsValid holds.
    /// </summary>
    public static JournalValidationResult Warn(string code, string message)
        => new(true, [new JournalValidationError(code, message, IsWarning: true)]);
}
public sealed record JournalDeleteResult(string Action, string Message);
public sealed record ChangeStatusRequest(string? NewStatus);

/// <summary>One account of the chart of accounts, as the account tree lists it.</summary>
public sealed record AccountListItem(
    int AccountID, string AccountCode, string AccountName, int? ParentAccountID, string Level, int AccLevel,
    string AccountType, int DMType, int? AccountCatID, bool IsMainAccount, bool IsSystemAccount,
    decimal OpeningBalance, string Notes, string CurrencyPolicy, int? CurrencyID, string CurrencyCode,
    string CurrencyName, bool IsMonetary, bool AllowRevaluation, int ChildCount, int LowLedgerChildCount,
    decimal? CreditLimit, string Phone, string Email, string Address, string PriceLevel);

/// <summary>An account as the chart-of-accounts form saves it; type and side count only for roots.</summary>
public sealed record SaveAccountRequest(
    string AccountName, int? ParentAccountID, string AccountType, int DMType, string? Notes,
    bool IsMainAccount, decimal? OpeningBalance, string? CurrencyPolicy, int? DefaultCurrencyID,
    bool IsMonetary, bool AllowRevaluation, decimal? CreditLimit, string? Phone, string? Email,
    string? Address, string? PriceLevel);

/// <summary>How many digits a root code and each child level add.</summary>
public sealed record AccountCodeSettings(int RootCodeDigits, int ChildCodeDigits);

public sealed record DeleteAccountResult(string Action, string Message);

/// <summary>Root account types: asset, liability, equity (Q), revenue (M) and expense.</summary>
public enum GLAccountType { A, L, Q, M, E }

/// <summary>How an account takes currencies.</summary>
public enum AccountCurrencyPolicyType { Free, FollowSegment, Single }
