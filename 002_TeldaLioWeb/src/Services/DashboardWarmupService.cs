namespace TeldaLio.Web.Services
{
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;
    using System.Linq;

    /// <summary>
    /// Refreshes the dashboard cache on an interval: every interval the
    /// aggregates are recomputed by a fresh scope's DashboardService.
    /// </summary>
    public sealed class DashboardWarmupService(IServiceScopeFactory scopes, IConfiguration config, StartupGate gate,
            ILogger<DashboardWarmupService> logger) : BackgroundService
    {
        /// <summary>Waits for the startup gate before the first warmup.</summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Cancellation during shutdown before the gate opens ends the service without a
            // warmup.
            try { await gate.WaitReadyAsync(stoppingToken); }
            catch (OperationCanceledException) { return; }
            while (!stoppingToken.IsCancellationRequested)
            {
                // Read each loop so config changes apply without restart; negative values clamp to
                // 0.
                var refresh = Math.Max(0, config.GetValue<int>(daa.hnb.LW(), 60));
                // 0 pauses warming: re-check config every 5 minutes instead of spinning.
                if (refresh == 0) { try { await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken); } catch (OperationCanceledException) { return; } continue; }
                var took = TimeSpan.Zero;
                // A failed warmup leaves took at zero, so the next wait falls back to the
                // configured interval.
                try { using var scope = scopes.CreateScope(); took = await scope.ServiceProvider.GetRequiredService<DashboardService>().WarmAsync(); }
                catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogWarning(ex, daa.hnb.bie()); }
                // Adaptive cadence: interval >= 3x the observed compute time so
                // the server is never busy more than ~a third of the time,
                // capped at 30 min.
                var next = TimeSpan.FromSeconds(Math.Min(1800d, Math.Max(refresh, took.TotalSeconds * 3d)));
                // Example: refresh 60 and took 40 s waits 120 s.
                try { await Task.Delay(next, stoppingToken); }
                catch (OperationCanceledException) { return; }
            }
        }
    }
}
