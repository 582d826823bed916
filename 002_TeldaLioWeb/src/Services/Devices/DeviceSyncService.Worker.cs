using Microsoft.Extensions.Logging;

namespace TeldaLio.Web.Services.Devices;

public sealed partial class DeviceSyncService
{
    private sealed partial class Worker
    {
        private static readonly TimeSpan RetryMin = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan RetryMax = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Keeps one session with the device alive: a failed session is recorded on the device and
        /// retried with a growing pause (a kick retries at once). Refused credentials block the device
        /// until it is saved again; another unit behind the address parks the worker until a kick.
        /// </summary>
        private async Task RunAsync(CancellationToken ct)
        {
            var pause = RetryMin;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await ConnectedSessionAsync(ct);
                    pause = RetryMin;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (IdentityMismatchException ex)
                {
                    _host.SetState(_deviceId, _rt, DeviceState.Replaced, ex.Message);
                    await WithRegistry(r => r.SetErrorAsync(_deviceId, ex.Message, authBlocked: false));
                    await WaitAsync(Timeout.InfiniteTimeSpan, ct);
                    continue;
                }
                catch (DeviceException ex) when (ex.Kind is DeviceErrorKind.AuthFailed or DeviceErrorKind.Locked)
                {
                    _host.SetState(_deviceId, _rt, DeviceRuntime.Unauthorised, ex.Message);
                    await WithRegistry(r => r.SetErrorAsync(_deviceId, ex.Message, authBlocked: true));
                    _host.Reload();
                    await WaitAsync(Timeout.InfiniteTimeSpan, ct);
                    continue;
                }
                catch (Exception ex)
                {
                    _host.Log.LogWarning(ex, "Device {DeviceId}: session ended.", _deviceId);
                    _host.SetState(_deviceId, _rt, DeviceState.Offline, ex.Message);
                    await WithRegistry(r => r.SetErrorAsync(_deviceId, ex.Message, authBlocked: false));
                }
                await WaitAsync(pause, ct);
                pause = pause * 2 > RetryMax ? RetryMax : pause * 2;
            }
        }

        /// <summary>Waits for the pause or a kick, whichever comes first.</summary>
        private async Task WaitAsync(TimeSpan pause, CancellationToken ct)
        {
            try { await _kick.WaitAsync(pause, ct); }
            catch (OperationCanceledException) { }
        }
    }
}
