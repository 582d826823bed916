namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// نتیجه‌ی یک چک یکپارچگی داده.
/// </summary>
public sealed record IntegrityCheck(
    string Code,
    string Domain,
    string Title,
    string Why,
    long Count,
    string Severity,
    bool Passed,
    string Sample,
    bool Evaluated = true,
    long Ms = 0);

/// <summary>
/// گزارش کلی اسکن یکپارچگی داده.
/// </summary>
public sealed record IntegrityReport(
    DateTime CheckedAt,
    int Total,
    int Failed,
    int CriticalFailed,
    bool IsHealthy,
    IReadOnlyList<IntegrityCheck> Checks,
    int Skipped = 0);
