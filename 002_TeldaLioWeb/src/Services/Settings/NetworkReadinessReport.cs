/*
 * Immutable records that carry one network readiness run: each named check with its outcome and
 * remedy, the LAN addresses found, and the totals.
 */
namespace TeldaLio.Web.Services.Settings
{
    public sealed record NetCheck(string Code, string Title, string Why, bool Passed, string Detail, string Fix);

    public sealed record NetAddress(string Interface, string IPAddress, string Url, bool IsPrimary);

    public sealed record NetworkReadinessReport(DateTime CheckedAt, bool IsReady, int Passed, int Total, int Port, string? RecommendedUrl, IReadOnlyList<NetAddress> Addresses, IReadOnlyList<NetCheck> Checks);
}
