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
