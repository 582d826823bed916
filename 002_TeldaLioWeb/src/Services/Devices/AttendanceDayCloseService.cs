using TeldaLio.Web.Data;
using Microsoft.Extensions.DependencyInjection;

namespace TeldaLio.Web.Services.Devices;

/// <summary>سرویس پس‌زمینه برای بستن خودکار روزهای حضور و غیاب. پس از آماده شدن برنامه و سی ثانیه
/// درنگ، هر ده دقیقه روزهای سررسیده را می‌بندد و نتیجهٔ هر روزِ بسته‌شده را در لاگ می‌نویسد.</summary>
public sealed class AttendanceDayCloseService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly StartupGate _gate;
    private readonly ILogger<AttendanceDayCloseService> _log;

    public AttendanceDayCloseService(IServiceScopeFactory scopes, StartupGate gate,
        ILogger<AttendanceDayCloseService> log) { _scopes = scopes; _gate = gate; _log = log; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation while waiting for the startup gate ends the service quietly instead of
        // surfacing as a fault.
        try { await _gate.WaitReadyAsync(stoppingToken); } catch (OperationCanceledException) { return; }
        try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); } catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope each pass gives the closer fresh scoped services, so no scoped state
                // is reused across runs.
                using var scope = _scopes.CreateScope();
                var c = scope.ServiceProvider.GetRequiredService<AttendanceDayCloser>();
                // Only closed days are logged; days left open produce no output.
                foreach (var r in (await c.RunDueAsync(stoppingToken)).Where(r => r.Closed))
                    _log.LogInformation("بستن خودکار {D}: جریمه {Dr} غیبت {Ab} بدون بستن {P} ({N}).", r.Date, r.Derived, r.Absent, r.Pending, r.Note);
            }
            catch (Exception e) when (e is not OperationCanceledException) { _log.LogWarning(e, "بستن خودکار حضور و غیاب با خطا مواجه شد."); }
            // Cancellation during the ten-minute wait exits the loop; a failed pass above is only
            // logged, so the next pass still runs.
            try { await Task.Delay(TimeSpan.FromMinutes(10), stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }
}
