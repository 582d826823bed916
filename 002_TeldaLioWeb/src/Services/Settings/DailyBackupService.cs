/*
 * Runs an automatic daily backup at a configured local time of day. Each loop pass computes the
 * wait, sleeps, then resolves BackupService in a fresh scope and creates a daily backup.
 * Cancellation during the wait ends the loop, while a failed backup is only logged.
 */
namespace TeldaLio.Web.Services.Settings;

using Microsoft.Extensions.Hosting;

/// <summary>
/// اجرای خودکار بکاپ هر روز در یک ساعت مشخص (از <c>Backup:AutoDailyAt</c>، پیش‌فرض ۰۲:۰۰).
/// </summary>
public sealed class DailyBackupService : BackgroundService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly IConfiguration config;
    private readonly ILogger<DailyBackupService> logger;

    public DailyBackupService(IServiceScopeFactory scopeFactory, IConfiguration config, ILogger<DailyBackupService> logger)
    {
        this.scopeFactory = scopeFactory;
        this.config = config;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var delay = ComputeDelayUntilNextRun();
            this.logger.LogInformation("Next automatic backup in {Minutes:F0} minutes.", delay.TotalMinutes);

            // A cancellation during the wait ends the loop, and the check below also catches one
            // that arrives just as the wait completes.
            try { await Task.Delay(delay, stoppingToken); }
            catch (OperationCanceledException) { break; }
            if (stoppingToken.IsCancellationRequested) break;

            try
            {
                // Each run gets its own scope, which is disposed after that backup.
                using var scope = this.scopeFactory.CreateScope();
                var backup = scope.ServiceProvider.GetRequiredService<BackupService>();

                var file = await backup.CreateBackupAsync(BackupService.KindDaily);
                this.logger.LogInformation("Automatic backup created: {File}", file);
            }
            catch (Exception ex)
            {
                // Errors are swallowed so that the loop goes on and schedules the next day's run.
                this.logger.LogError(ex, "Automatic backup failed.");
            }
        }
    }

    /// <summary>
    /// مدت زمان تا اجرای بعدی بر اساس ساعت هدف (تنظیم‌پذیر). حداقل ۱ دقیقه و حداکثر ~۲۵ ساعت.
    /// </summary>
    private TimeSpan ComputeDelayUntilNextRun()
    {
        var section = this.config.GetSection(BackupService.BackupConfigSection);
        var raw = section[BackupService.KeyAutoDailyAt] ?? BackupService.DefaultAutoDailyAt;

        // A missing key uses DefaultAutoDailyAt, and an unparseable value uses 02:00.
        if (!TimeOnly.TryParse(raw, out var target))
            target = new TimeOnly(2, 0);

        var now = DateTime.Now;
        var next = now.Date.Add(target.ToTimeSpan());
        // For a target of 02:00 at 03:00 now, the run moves to tomorrow at 02:00, a 23-hour delay.
        // An exact match also moves to tomorrow.
        if (next <= now) next = next.AddDays(1);

        var delay = next - now;
        // The result is clamped to 1 minute through 25 hours.
        if (delay < TimeSpan.FromMinutes(1)) return TimeSpan.FromMinutes(1);
        if (delay > TimeSpan.FromHours(25)) return TimeSpan.FromHours(25);
        return delay;
    }
}
