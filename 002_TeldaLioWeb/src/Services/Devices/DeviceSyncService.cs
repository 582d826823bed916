/*
 * Runs a background supervisor that waits for the startup gate, then reconciles the device
 * registry against a set of per-device workers every 30 seconds, or sooner when Reload releases
 * its semaphore. A worker's connected session verifies the unit's serial, checks its clock,
 * catches up missed events and drains staged enrolment changes. It then loops, waking on a live
 * signal stream, a UI kick or a poll timer. Per-device status lives in DeviceRuntime objects that
 * the supervisor and workers share, and it is published to the live feed whenever the state or
 * message changes. A worker is replaced when the device's ModifiedAt, Host or Port changes, or
 * when its task has ended.
 */
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// One worker per enabled device + a small supervisor that reconciles the active set with the registry.
/// Each worker keeps a live link to its device — the native alarm channel or a periodic sweep,
/// whichever the device gives — and runs:
///   stream    access events as they happen (or every poll interval)
///   catch-up  from LastEventTime minus an overlap window
///   clock     advisory drift, optional correct
///   outbox    push person changes staged from the UI
/// </summary>
public sealed partial class DeviceSyncService : BackgroundService
{
    /// <summary>
    /// Upper bound on the wait between supervisor passes; a Reload permit ends the wait early.
    /// </summary>
    private static readonly TimeSpan ReconcileEvery = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Catch-up starts this far before the last stored event time, so events near that boundary are
    /// fetched again and passed to the ingestor.
    /// </summary>
    private static readonly TimeSpan CatchUpOverlap = TimeSpan.FromMinutes(5);
    /// <summary>
    /// At most this often, catch-up widens its start back to midnight today.
    /// </summary>
    private static readonly TimeSpan FullDaySweepEvery = TimeSpan.FromHours(1);
    /// <summary>
    /// Non-forced clock checks, including the identity re-read, run at most this often.
    /// </summary>
    private static readonly TimeSpan ClockCheckEvery = TimeSpan.FromHours(1);
    /// <summary>
    /// Drift within ±60 seconds is only recorded, never corrected; FormatDrift also uses it as the
    /// seconds-to-minutes boundary and divisor.
    /// </summary>
    private const double ClockToleranceSeconds = 60;

    private readonly IServiceScopeFactory _scopes;
    private readonly StartupGate _gate;
    private readonly AttendanceLiveFeed _feed;
    private readonly ILogger<DeviceSyncService> _log;

    /// <summary>
    /// Keyed by DeviceID; only ReconcileAsync adds or removes entries, while Kick and KickAll only
    /// read them.
    /// </summary>
    private readonly ConcurrentDictionary<int, Worker> _workers = new();
    /// <summary>
    /// One runtime per device, created with GetOrAdd so a replacement worker and the UI see the
    /// same object; it is removed only when the device leaves the registry.
    /// </summary>
    private readonly ConcurrentDictionary<int, DeviceRuntime> _runtime = new();
    /// <summary>
    /// Starts at zero; each Reload adds one permit and each supervisor wait consumes one, so
    /// several Reloads before a pass give that many back-to-back passes.
    /// </summary>
    private readonly SemaphoreSlim _reconcile = new(0);

    public DeviceSyncService(IServiceScopeFactory scopes, StartupGate gate, AttendanceLiveFeed feed,
        ILogger<DeviceSyncService> log)
    {
        _scopes = scopes;
        _gate = gate;
        _feed = feed;
        _log = log;
    }

    private ILogger Log => _log;
    private IServiceScopeFactory Scopes => _scopes;

    /// <summary>
    /// Returns null for a device the supervisor has not seen yet or has dropped.
    /// </summary>
    public DeviceRuntime? GetRuntime(int deviceId) => _runtime.GetValueOrDefault(deviceId);

    /// <summary>Supervisor pass on the next tick — settings just changed.</summary>
    public void Reload() => _reconcile.Release();

    /// <summary>Wake one device now (UI "check now", or after an enrolment change).</summary>
    public void Kick(int deviceId)
    {
        // An id with no worker triggers a supervisor pass instead, which creates a worker if the
        // device now qualifies.
        if (_workers.TryGetValue(deviceId, out var w)) w.Kick();
        else Reload();
    }

    public void KickAll()
    {
        foreach (var w in _workers.Values) w.Kick();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Shutdown during the gate wait ends the service without running any pass.
        try { await _gate.WaitReadyAsync(stoppingToken); } catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Failures other than cancellation are logged and the loop carries on to the next
            // wait.
            try { await ReconcileAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.LogWarning(ex, "Device supervisor pass failed.");
            }

            // Returns after 30 seconds or as soon as a Reload permit is available; which one
            // happened is ignored.
            try { await _reconcile.WaitAsync(ReconcileEvery, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        // Workers are stopped one after another, each bounded by the 10-second wait in StopAsync.
        foreach (var w in _workers.Values) await w.StopAsync();
    }

    private async Task ReconcileAsync(CancellationToken ct)
    {
        // A fresh scope per pass, so the registry service is not held between passes.
        using var scope = Scopes.CreateScope();
        var registry = scope.ServiceProvider.GetRequiredService<DeviceRegistryService>();

        var devices = await registry.ListAsync();
        var wanted = new HashSet<int>();

        foreach (var d in devices)
        {
            // Runtime entries are created even for devices that will not sync, so the UI can show
            // the reason.
            var rt = _runtime.GetOrAdd(d.DeviceID, _ => new DeviceRuntime());

            // The checks run in order (disabled, then auth blocked, then no password) and the
            // first match wins; such devices never enter wanted, so any worker they had is stopped
            // below.
            if (!d.IsEnabled)
            {
                SetState(d.DeviceID, rt, DeviceRuntime.Disabled, Ui.DeviceSyncDisabled);
                continue;
            }
            if (d.AuthBlocked)
            {
                // Waiting for a human to fix the login. Saving the device again lets us try again;
                // never retried behind their back.
                SetState(d.DeviceID, rt, DeviceRuntime.Unauthorised, d.LastError ?? Ui.DeviceSyncUnauthorised);
                continue;
            }
            if (!d.HasPassword)
            {
                SetState(d.DeviceID, rt, DeviceRuntime.Unconfigured, Ui.DeviceSyncNoPassword);
                continue;
            }

            wanted.Add(d.DeviceID);
            // Changes whenever ModifiedAt, Host or Port changes; the round-trip "O" format keeps
            // fractional seconds, so two edits within the same second still give different stamps.
            var stamp = $"{d.ModifiedAt:O}|{d.Host}|{d.Port}";
            if (_workers.TryGetValue(d.DeviceID, out var existing))
            {
                // A running worker with the same stamp is kept; one whose task has ended is
                // replaced even with an unchanged stamp.
                if (existing.Stamp == stamp && !existing.Finished) continue;
                // The old worker is stopped (waiting up to 10 seconds) before its replacement is
                // created.
                await existing.StopAsync();
                _workers.TryRemove(d.DeviceID, out _);
            }
            var w = new Worker(this, d.DeviceID, stamp, rt);
            _workers[d.DeviceID] = w;
            w.Start(ct);
        }

        // Stops workers for devices that are disabled, blocked, lacking a password or gone from
        // the registry.
        foreach (var id in _workers.Keys.Where(id => !wanted.Contains(id)).ToList())
            if (_workers.TryRemove(id, out var w)) await w.StopAsync();

        // Runtime entries are dropped only for devices no longer listed at all.
        foreach (var id in _runtime.Keys.Where(id => devices.All(d => d.DeviceID != id)).ToList())
            _runtime.TryRemove(id, out _);
    }

    private void SetState(int deviceId, DeviceRuntime rt, string state, string? message)
    {
        // Publishing only on a change keeps repeated passes over an unchanged device from flooding
        // the feed.
        var changed = rt.State != state || rt.Message != message;
        rt.State = state;
        rt.Message = message;
        // Any state other than Connected also clears the live-channel flag.
        if (state != DeviceRuntime.Connected) rt.LiveChannel = false;
        if (changed) _feed.Publish(new LiveDeviceState(deviceId, state, message, DateTime.Now));
    }

    // ------------------------------------------------------------------
    private sealed partial class Worker
    {
        private readonly DeviceSyncService _host;
        private readonly int _deviceId;
        private readonly string _stamp;
        private readonly DeviceRuntime _rt;
        /// <summary>
        /// Cancelled by StopAsync; Start links it with the host's stopping token.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Released by Kick and consumed in LiveLoopAsync, which drains surplus permits so several
        /// kicks give one cycle.
        /// </summary>
        private readonly SemaphoreSlim _kick = new(0);
        /// <summary>
        /// Completed until Start runs, so Finished reads true for a worker that was never started.
        /// </summary>
        private Task _task = Task.CompletedTask;

        /// <summary>
        /// MinValue makes the first non-forced clock check and the first full sweep due at once.
        /// </summary>
        private DateTime _lastClockCheck = DateTime.MinValue;
        private DateTime _lastFullSweep = DateTime.MinValue;
        /// <summary>
        /// Set at each session start; later identity checks compare against it, not against the
        /// stored row.
        /// </summary>
        private string? _expectedSerial;

        public Worker(DeviceSyncService host, int deviceId, string stamp, DeviceRuntime rt)
        {
            _host = host; _deviceId = deviceId; _stamp = stamp; _rt = rt;
        }

        public string Stamp => _stamp;
        public bool Finished => _task.IsCompleted;

        public void Start(CancellationToken stopping)
        {
            // The worker's token fires on host shutdown or on StopAsync, whichever comes first.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping, _cts.Token);
            _task = Task.Run(() => RunAsync(linked.Token));
        }

        public void Kick() => _kick.Release();

        public async Task StopAsync()
        {
            _cts.Cancel();
            // A timeout or any fault from the task is swallowed, so the supervisor waits at most
            // 10 seconds per worker.
            try { await _task.WaitAsync(TimeSpan.FromSeconds(10)); } catch { }
        }

        private async Task ConnectedSessionAsync(CancellationToken ct)
        {
            // This generic overload lets exceptions escape, so a failed load ends the session with
            // an error.
            var (conn, row, offline) = await WithRegistry(r => r.LoadConnectionAsync(_deviceId));
            if (conn == null || row == null)
            {
                // Disabled or password cleared mid-run; the supervisor will retire this worker.
                _host.SetState(_deviceId, _rt, DeviceRuntime.Unconfigured, offline);
                // Parks until cancelled, rather than returning and looping straight back into
                // another load.
                await Task.Delay(Timeout.Infinite, ct);
                return;
            }

            // Disposed however the session ends.
            using var adapter = DeviceRegistryService.CreateAdapter(conn);

            // A session started while the state is still Connected keeps it instead of briefly
            // showing Connecting.
            if (_rt.State != DeviceRuntime.Connected) _host.SetState(_deviceId, _rt, DeviceRuntime.Connecting, Ui.DeviceSyncConnecting);

            var identity = await adapter.GetIdentityAsync(ct);
            // Checked against the stored serial before the identity is saved, so a different
            // unit's identity never overwrites the row.
            EnsureSameDevice(row, row.SerialNo, identity);

            // This overload only logs a failed save; the session carries on.
            await WithRegistry(r => r.SaveIdentityAsync(_deviceId, identity));

            _rt.LastContactAt = DateTime.Now;
            // When the row has no serial, the serial first reported becomes the expected one for
            // the rest of the session.
            _expectedSerial = string.IsNullOrWhiteSpace(row.SerialNo) ? identity.SerialNo : row.SerialNo;

            // Forced: it ignores the hourly limit and skips the identity re-read that was just
            // done.
            await ClockCheckAsync(adapter, row, ct, force: true);

            // Catch-up before the link, so there is no gap between "since we were last here" and "from now".
            _lastFullSweep = DateTime.MinValue; // first pass sweeps the whole day
            await CatchUpAsync(adapter, row, ct);
            await DrainOutboxAsync(adapter, ct);

            // Connected is published only after the clock check, catch-up and outbox drain have
            // all succeeded.
            _host.SetState(_deviceId, _rt, DeviceRuntime.Connected, null);

            await LiveLoopAsync(adapter, row, ct);
        }

        /// <summary>
        /// Same address can be re-pointed at another unit; re-check on every session so ingest never uses the
        /// wrong serial. An empty serial on either side skips the check.
        /// </summary>
        private static void EnsureSameDevice(DeviceRow row, string? expected, DeviceIdentity identity)
        {
            // The comparison ignores case, so a unit reporting "ab12" matches a stored "AB12".
            if (!string.IsNullOrWhiteSpace(expected) && !string.IsNullOrWhiteSpace(identity.SerialNo)
                && !expected.Equals(identity.SerialNo, StringComparison.OrdinalIgnoreCase))
                throw new IdentityMismatchException(Ui.DeviceSyncIdentityMismatch + row.Host +
                    ": reports " + identity.SerialNo + ", expected " + expected + ". Stopping here.");
        }

        private async Task LiveLoopAsync(IAttendanceDeviceAdapter adapter, DeviceRow row, CancellationToken ct)
        {
            // Cancelled in the finally block to stop the stream task when the loop exits for any
            // reason.
            using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = sessionCts.Token;
            var bell = new SemaphoreSlim(0);

            // Counts consecutive stream endings that came less than 15 seconds after the stream
            // started.
            var quickEnds = 0;
            var streamStarted = DateTime.Now;

            Task StartStream()
            {
                streamStarted = DateTime.Now;
                // Without live-channel support the "stream" is an endless delay, so only bell,
                // kick or the poll timer can wake the loop.
                return _rt.LiveChannelSupported ? Task.Run(() => StreamAsync(adapter, bell, token), token) : Task.Delay(Timeout.Infinite, token);
            }

            var stream = StartStream();
            Task? bellWait = null;
            Task? kickWait = null;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // A live channel given up earlier is tried again after 30 minutes.
                    if (!_rt.LiveChannelSupported && DateTime.Now - streamStarted >= TimeSpan.FromMinutes(30))
                    {
                        _rt.LiveChannelSupported = true;
                        quickEnds = 0;
                        stream = StartStream();
                    }

                    // With a live channel the wait is PollMinutes minutes, at least 1 (PollMinutes
                    // 0 gives 1 minute, 5 gives 5); without one it is 20 seconds.
                    var pollIn = _rt.LiveChannel ? TimeSpan.FromMinutes(Math.Max(1, row.PollMinutes)) : TimeSpan.FromSeconds(20);

                    // Keep last cycle's bell/kick wakers live while stream triggers the next catch-up cycle.
                    bellWait ??= bell.WaitAsync(token);
                    // With ??= a pending wait is reused across iterations; a fresh wait each time
                    // would leave older waits that could take a permit without anyone seeing it.
                    kickWait ??= _kick.WaitAsync(token);
                    var tick = await Task.WhenAny(bellWait, kickWait, stream, Task.Delay(pollIn, token));
                    // If the worker token is cancelled, WhenAny completes with a cancelled wait,
                    // and this turns that into an exception that ends the loop.
                    ct.ThrowIfCancellationRequested();

                    if (tick == stream)
                    {
                        _rt.LiveChannel = false;
                        // A clean end or a cancelled stream gives null here.
                        var ended = stream.IsFaulted ? stream.Exception!.GetBaseException() : null;
                        // NotSupported turns the channel off until the 30-minute retry above.
                        if (ended is DeviceException dex && dex.Kind == DeviceErrorKind.NotSupported)
                        {
                            _rt.LiveChannelSupported = false;
                        }
                        else if (ended != null && ended is not DeviceException { Kind: DeviceErrorKind.Unreachable })
                        {
                            throw ended;
                        }
                        else
                        {
                            // After a clean end or Unreachable, the identity is read again, so a
                            // swapped unit is caught before the stream restarts.
                            var identity = await adapter.GetIdentityAsync(ct);
                            EnsureSameDevice(row, _expectedSerial, identity);
                            // For example, three endings in a row, each within 15 seconds of its
                            // start, mark the channel unsupported; otherwise there is a 2-second
                            // pause before restarting.
                            quickEnds = (DateTime.Now - streamStarted) < TimeSpan.FromSeconds(15) ? quickEnds + 1 : 0;
                            if (quickEnds >= 3) _rt.LiveChannelSupported = false;
                            else await Task.Delay(2000, ct);
                        }
                        stream = StartStream();
                    }

                    // Both flags are read on every wake, so a bell and a kick that arrive together
                    // are handled in one cycle; completed waits are cleared so fresh ones are
                    // made.
                    var rang = bellWait.IsCompletedSuccessfully;
                    var kicked = kickWait.IsCompletedSuccessfully;
                    if (rang) bellWait = null;
                    if (kicked) kickWait = null;

                    if (rang)
                    {
                        await Task.Delay(300, ct); // let the event settle before fetching
                        while (bell.CurrentCount > 0) bell.Wait(0);
                    }
                    if (kicked)
                    {
                        while (_kick.CurrentCount > 0) _kick.Wait(0);
                    }

                    // Catch-up runs on every wake: bell, kick, poll timeout or stream end.
                    await CatchUpAsync(adapter, row, ct);

                    // The outbox is drained on kicks and on every wake without a bell, but skipped
                    // when only the bell rang.
                    if (kicked || !rang) await DrainOutboxAsync(adapter, ct);

                    await ClockCheckAsync(adapter, row, ct, force: false);
                }
            }
            finally
            {
                sessionCts.Cancel();
                // Wait for the channel so the next session never runs two listeners.
                try { await stream; } catch { }
                _rt.LiveChannel = false;
            }
        }

        private async Task StreamAsync(IAttendanceDeviceAdapter adapter, SemaphoreSlim bell, CancellationToken ct)
        {
            await foreach (var sig in adapter.WatchAsync(ct))
            {
                // Any signal marks the channel live, but only access events ring the bell.
                _rt.LiveChannel = true;
                _rt.LastContactAt = DateTime.Now;
                if (sig == DeviceSignal.AccessEvent) bell.Release();
            }
        }

        private async Task CatchUpAsync(IAttendanceDeviceAdapter adapter, DeviceRow row, CancellationToken ct)
        {
            DateTime? last = null;
            DateTime created = row.CreatedAt;
            // The row is read again each time because LastEventTime moves on after ingest; a
            // failed read is only logged, leaving last null and created taken from the passed row.
            await WithRegistry(async r =>
            {
                var fresh = await r.GetAsync(_deviceId);
                last = fresh?.LastEventTime;
                created = fresh?.CreatedAt ?? created;
            });

            // For example, a last event at 10:07 gives a start of 10:02; with no event yet, the
            // start is midnight of the creation date.
            var from = last.HasValue ? last.Value - CatchUpOverlap : created.Date;
            var fullSweep = DateTime.Now - _lastFullSweep >= FullDaySweepEvery;
            // This only moves the start earlier: with a last event at 13:55 it goes from 13:50 to
            // 00:00 today, while a start already in an earlier day stays where it is.
            if (fullSweep && DateTime.Today < from) from = DateTime.Today; // a full sweep re-reads the whole day

            // The end of the range lies 10 minutes past server time, so events stamped slightly
            // ahead of it still fall inside the range.
            var to = DateTime.Now.AddMinutes(10);

            var events = await adapter.FetchEventsAsync(from, to, ct);
            // The sweep time is recorded only after the fetch succeeds, so a failed fetch leaves
            // the full sweep due.
            if (fullSweep) _lastFullSweep = DateTime.Now;
            _rt.LastFetchAt = DateTime.Now;
            _rt.LastContactAt = DateTime.Now;
            if (events.Count == 0) return;

            using var scope = _host.Scopes.CreateScope();
            var ingest = scope.ServiceProvider.GetRequiredService<DeviceEventIngestor>();
            var summary = await ingest.IngestDeviceEventsAsync(_deviceId, row.DeviceName,
                HikvisionEventCodes.ParseAccepted(row.AcceptMinors), events, ct);
            // Passes that bring nothing new keep the previous summary.
            if (summary.New > 0) _rt.LastIngest = summary;
        }

        /// <summary>Advisory: read the unit's clock, correct only on request and only past the tolerance.</summary>
        private async Task ClockCheckAsync(IAttendanceDeviceAdapter adapter, DeviceRow row, CancellationToken ct, bool force)
        {
            // A forced check always runs and also restarts the hourly timer.
            if (!force && DateTime.Now - _lastClockCheck < ClockCheckEvery) return;
            _lastClockCheck = DateTime.Now;

            if (!force)
            {
                // Every reconnect already checks identity; hourly checks do it here instead of a separate loop.
                var identity = await adapter.GetIdentityAsync(ct);
                EnsureSameDevice(row, _expectedSerial, identity);
            }

            var clock = await adapter.GetClockAsync(ct);
            // Positive means the unit is ahead; for example, a unit at 10:02:00 against a server
            // at 10:00:00 gives +120 seconds.
            var drift = (clock.WallTime - DateTime.Now).TotalSeconds;
            _rt.ClockDriftSeconds = Math.Round(drift);
            _rt.ClockCheckedAt = DateTime.Now;

            // Correction needs both AutoSyncClock and more than 60 seconds of drift in either
            // direction.
            if (!row.AutoSyncClock || Math.Abs(drift) <= ClockToleranceSeconds) return;

            var now = DateTime.Now;
            // The unit is given server local time together with the local UTC offset at that
            // moment.
            await adapter.SetClockAsync(now, TimeZoneInfo.Local.GetUtcOffset(now), ct);
            _lastFullSweep = DateTime.MinValue; // pull the whole day again next pass
            // For example, +120 seconds is recorded as "fast by" plus "2m".
            _rt.LastClockFix = $"{now:g}, {(drift > 0 ? Ui.DeviceSyncFastBy : Ui.DeviceSyncSlowBy)} {FormatDrift(Math.Abs(drift))}";
            _rt.ClockDriftSeconds = 0;
            _host.Log.LogInformation("Device {DeviceId} clock corrected ({Fix}).", _deviceId, _rt.LastClockFix);
        }

        private async Task DrainOutboxAsync(IAttendanceDeviceAdapter adapter, CancellationToken ct)
        {
            using var scope = _host.Scopes.CreateScope();
            var outbox = scope.ServiceProvider.GetRequiredService<DeviceEnrollmentService>();
            // PendingSync holds whatever DrainPendingAsync returns.
            _rt.PendingSync = await outbox.DrainPendingAsync(_deviceId, adapter, ct);
        }

        /// <summary>
        /// Exceptions from the call reach the caller.
        /// </summary>
        private async Task<T> WithRegistry<T>(Func<DeviceRegistryService, Task<T>> f)
        {
            using var scope = _host.Scopes.CreateScope();
            return await f(scope.ServiceProvider.GetRequiredService<DeviceRegistryService>());
        }

        /// <summary>
        /// Swallows and logs all failures except cancellation, for calls whose failure should not
        /// end a session.
        /// </summary>
        private async Task WithRegistry(Func<DeviceRegistryService, Task> f)
        {
            try
            {
                using var scope = _host.Scopes.CreateScope();
                await f(scope.ServiceProvider.GetRequiredService<DeviceRegistryService>());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _host.Log.LogWarning(ex, "Device {DeviceId}: registry write failed.", _deviceId);
            }
        }

        /// <summary>
        /// For example, 45 gives "45s", 120 gives "2m" and 5400 gives "1.5h".
        /// </summary>
        private static string FormatDrift(double s) => s switch
        {
            < ClockToleranceSeconds => $"{s:F0}s",
            < 3600 => $"{s / ClockToleranceSeconds:F0}m",
            _ => $"{s / 3600:F1}h",
        };
    }

    /// <summary>
    /// Raised by EnsureSameDevice with a message naming the host, the reported serial and the
    /// expected serial.
    /// </summary>
    private sealed class IdentityMismatchException(string message) : Exception(message);
}
