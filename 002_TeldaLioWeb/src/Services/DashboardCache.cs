namespace TeldaLio.Web.Services;

using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// In-memory cache for dashboard aggregates. _gate protects both slots and is
/// held only long enough to copy values.
/// </summary>
public sealed class DashboardCache
{
    private readonly object _gate = new();
    private DashboardResponse? _school;
    private BusinessDashData? _business;
    private DateTime _schoolAt = DateTime.MinValue;
    private DateTime _businessAt = DateTime.MinValue; // MinValue == never computed

    /// <summary>
    /// Separate from _gate so a Get*/Set* read is never blocked while a
    /// background refresh runs. Limits background refreshes to one at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshing = new(1, 1);

    public TimeSpan LastSchoolDuration { get; private set; }
    public TimeSpan LastBusinessDuration { get; private set; }

    public DashboardResponse? School { get { lock (_gate) return _school; } }
    public BusinessDashData? Business { get { lock (_gate) return _business; } }
    /// <summary>
    /// Read without _gate; after MarkStale or before the first Set this is the span since
    /// DateTime.MinValue, so any TTL check sees it as expired.
    /// </summary>
    public TimeSpan SchoolAge => DateTime.UtcNow - _schoolAt;
    public TimeSpan BusinessAge => DateTime.UtcNow - _businessAt;

    public void SetSchool(DashboardResponse value, TimeSpan took)
    {
        lock (_gate) { _school = value; _schoolAt = DateTime.UtcNow; LastSchoolDuration = took; }
    }

    public void SetBusiness(BusinessDashData value, TimeSpan took)
    {
        lock (_gate) { _business = value; _businessAt = DateTime.UtcNow; LastBusinessDuration = took; }
    }

    /// <summary>
    /// Effective cache lifetime in seconds: the configured value, or 3x the
    /// longer of the last compute times -- whichever is larger -- capped at
    /// 30 min. On first use (no measurement) this is the configured value.
    /// </summary>
    public double EffectiveTtlSeconds(int configured)
    {
        // Uses the slower of the two computations, so one slow slot stretches the lifetime of
        // both.
        var slowest = Math.Max(LastSchoolDuration.TotalSeconds, LastBusinessDuration.TotalSeconds);
        // Example: configured 60 and slowest 50 s gives max(60, 150) = 150 s; slowest 900 s gives
        // 2700, capped to 1800.
        return Math.Min(1800d, Math.Max(configured, slowest * 3d));
    }

    /// <summary>Marks the cached values as stale so the next read falls through to DB.</summary>
    public void MarkStale()
    {
        lock (_gate)
        {
            // Only the timestamps reset; the old values stay readable through School and Business
            // until replaced.
            _schoolAt = DateTime.MinValue;
            _businessAt = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Fires off a background warmup if none is already running. Fire-and-forget
    /// with its own scope: does not block the caller, and does not start a
    /// second computation while one is already running.
    /// </summary>
    public void RefreshInBackground(IServiceScopeFactory scopes)
    {
        // Zero timeout: a second caller returns at once instead of queueing behind the running
        // refresh.
        if (!_refreshing.Wait(0))
            return; // a refresh is already running
        // Discarded task, so exceptions must be caught inside; the finally releases the semaphore
        // even when WarmAsync throws.
        _ = Task.Run(async () =>
        {
            try
            {
                // Own scope, because the caller's request scope may be disposed before this task
                // finishes.
                using var scope = scopes.CreateScope();
                await scope.ServiceProvider.GetRequiredService<DashboardService>().WarmAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(daa.hnb.Dhe() + ex.Message);
            }
            finally { _refreshing.Release(); }
        });
    }
}
