/*
 * Immutable record types carry fiscal-year closing data: a year summary with closed and
 * closing-entry flags, per-account preview lines with net, debit and credit amounts, and partner
 * shares.
 */
namespace TeldaLio.Web.Services;

public sealed record FiscalYearClosingSummary(
    int    FiscalYearID,
    string Name,
    DateTime StartDate,
    DateTime EndDate,
    bool IsClosed,
    bool HasClosingEntry);

public sealed record ClosingPreviewLine(
    int     AccountID,
    string  AccountCode,
    string  AccountName,
    string  AccountType,
    int     DmType,
    decimal NetBalance,
    decimal DrAmount,
    decimal CrAmount);

/// <summary>
/// AccountID is nullable, so a partner share can exist without a linked account.
/// </summary>
public sealed record PartnerShareLine(
    int     PartnerID,
    string  PartnerName,
    decimal SharePercent,
    decimal Amount,
    int?    AccountID);
