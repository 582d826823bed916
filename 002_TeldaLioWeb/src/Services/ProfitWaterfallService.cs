/*
 * Declares immutable records holding profit waterfall lines and per-partner distribution figures;
 * they carry data only.
 */
namespace TeldaLio.Web.Services;

/// <summary>Single line in the profit waterfall.</summary>
public sealed record WaterfallStep(
    string Key,
    string Label,
    string Rate,
    decimal Delta,
    decimal Running,
    bool IsSubtotal,
    string Explain);

/// <summary>
/// AccountID and AccountCode are nullable, so a row can exist without a linked account.
/// </summary>
public sealed record PartnerDistributionRow(
    int PartnerID,
    string PartnerName,
    decimal SharePercent,
    decimal Amount,
    int? AccountID,
    string? AccountCode,
    decimal Paid,
    decimal Outstanding,
    decimal TotalDue);
