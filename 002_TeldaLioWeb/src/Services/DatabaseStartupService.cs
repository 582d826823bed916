/*
 * Runs database initialization as a hosted background task and reports its progress and outcome
 * through the shared StartupGate. ExecuteAsync calls PrepareAsync, which calls
 * DatabaseInstallerService.InitializeAsync in a loop with a three-second pause between attempts.
 * Engine-not-ready errors are retried until shutdown, and on some of those attempts the method
 * tries to start the engine's Windows services. A schema version mismatch fails at once, and other
 * errors get a limited number of retries before the gate is marked failed. Only after a successful
 * initialization is the gate marked ready; two read-only checks then print their results to the
 * console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// تهيئة قاعدة البيانات في الخلفية مع انتظار إقلاع محرّك قاعدة البيانات عند
/// بدء تشغيل الويندوز، وإعادة المحاولة حتى يصبح جاهزاً.
/// </summary>
public sealed class DatabaseStartupService : BackgroundService
{
    /// <summary>
    /// Pause between attempts. It also sets how often the waiting status text on the gate is
    /// refreshed.
    /// </summary>
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(3);
    private readonly IServiceProvider _services;
    private readonly StartupGate _gate;
    private readonly ILogger<DatabaseStartupService> _log;

    public DatabaseStartupService(
        IServiceProvider services,
        StartupGate gate,
        ILogger<DatabaseStartupService> log)
    {
        _services = services;
        _gate = gate;
        _log = log;
    }

    /// <summary>
    /// Catches any exception that escapes PrepareAsync outside its retry handlers, such as failing
    /// to resolve the installer, and marks the gate failed so the background task does not fault.
    /// Cancellation is let through so that shutdown stays quiet.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await PrepareAsync(stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _gate.MarkFailed("فشل إعداد قاعدة البيانات: " + ex.Message);
            _log.LogCritical(ex, "فشل إعداد قاعدة البيانات");
        }
    }

    private async Task PrepareAsync(CancellationToken stoppingToken)
    {
        // The installer is resolved once from the root provider and reused for every attempt. The
        // stopwatch measures the total wait, which is used in the status text and in the final
        // delay warning.
        var installer = _services.GetRequiredService<DatabaseInstallerService>();
        var clock = Stopwatch.StartNew();
        var attempt = 0;

        // The loop ends in one of three ways: by break after a successful InitializeAsync, by
        // return on an unrecoverable error or a cancelled delay, or by this condition when
        // shutdown is requested.
        while (!stoppingToken.IsCancellationRequested)
        {
            attempt++;
            try
            {
                await installer.InitializeAsync();
                break; // تم التهيئة
            }
            catch (Exception ex) when (IsEngineNotReady(ex))
            {
                // المحرّك لم يعلُ بعد (إقلاع الويندوز بطيء). نعيد المحاولة
                // حتى إقلاعه فلا يعمل الموقع بدون قاعدة بيانات أبداً.
                if (attempt == 1 || attempt % 5 == 0)
                {
                    // Service start is tried only on attempts 1, 5, 10, 15 and so on, not on every
                    // retry, because each call can block for several seconds.
                    TryWakeUpEngineService(attempt);
                }

                _gate.Status =
                    $"قاعدة البيانات تقلع للمرة الأولى منذ {(int)clock.Elapsed.TotalSeconds} ثانية، يُرجى الانتظار...";
                // Warnings are logged on attempt 1 and then on every 20th attempt, so a long boot
                // wait does not flood the log. The gate status is still updated on each round.
                if (attempt == 1 || attempt % 20 == 0)
                {
                    _log.LogWarning(
                        "قاعدة البيانات لم تعلُ بعد (محاولة {Attempt}): {Message}",
                        attempt, ex.Message);
                }

                // A shutdown during the pause ends the method without marking the gate either
                // ready or failed.
                try { await Task.Delay(RetryEvery, stoppingToken); }
                catch (OperationCanceledException) { return; }
            }
            catch (DatabaseSchemaMismatchException mismatch)
            {
                // إصدار الكود لا يوافق إصدار قاعدة البيانات: الانتظار لا يصلحه.
                _gate.MarkFailed(mismatch.Message);
                // The mismatch is also printed to the console, so the required upgrade step can be
                // seen where the service runs and not only through the gate and the log.
                Console.WriteLine("================================================================");
                Console.WriteLine(mismatch.Message);
                Console.WriteLine("الحل المختصر: php melrolia.php upgrade (أو php melrolia.php install) ثم أعد تشغيل الخدمة.");
                Console.WriteLine("================================================================");
                _log.LogCritical("عدم توافق الإصدار: القاعدة {Installed} / الكود {Required}",
                    mismatch.InstalledVersion, mismatch.RequiredVersion);
                return;
            }
            catch (Exception ex) when (attempt < 10)
            {
                // خطأ آخر مؤقت: نعيد المحاولة بالمهلة القليلة نفسها.
                _gate.Status = $"تعذّر تهيئة قاعدة البيانات (محاولة {attempt})، إعادة المحاولة...";
                // Any other error is retried only while attempt is below 10, and earlier
                // engine-not-ready attempts count toward that limit. For example, after nine
                // not-ready rounds, a different error on attempt 10 goes straight to the final
                // handler below.
                _log.LogWarning(ex, "فشل تهيئة قاعدة البيانات (محاولة {Attempt})", attempt);

                try { await Task.Delay(RetryEvery, stoppingToken); }
                catch (OperationCanceledException) { return; }
            }
            catch (Exception ex)
            {
                // This handler is reached on attempt 10 or later for errors that are neither
                // engine-not-ready nor a schema mismatch. The gate message carries the repair
                // instruction so that it reaches whatever reads the gate.
                var detail = "تعذّر تهيئة قاعدة البيانات: " + ex.Message;
                _gate.MarkFailed(detail + " — شغّل: php melrolia.php repair ثم أعد تشغيل الخدمة.");
                Console.WriteLine("================================================================");
                Console.WriteLine(detail);
                Console.WriteLine("الحل: php melrolia.php repair ثم أعد تشغيل الخدمة.");
                Console.WriteLine("================================================================");
                _log.LogCritical(ex, "فشل تهيئة قاعدة البيانات، يلزم تدخل يدوي");
                return;
            }
        }

        // The loop also exits when shutdown is requested before any attempt succeeds. This check
        // keeps that case from being reported as ready.
        if (stoppingToken.IsCancellationRequested)
        {
            return;
        }

        _gate.MarkReady();

        // An attempt count above 1 means at least one retry happened, so the total wait is logged
        // once.
        if (attempt > 1)
        {
            _log.LogWarning(
                "تأخر إقلاع قاعدة البيانات أول مرة {Seconds:F0} ثانية — تم الانتظار تلقائياً.",
                clock.Elapsed.TotalSeconds);
        }

        // Both checks run only after MarkReady and catch their own exceptions, so their outcome
        // never changes the gate state.
        await CheckScreenAliasesAsync();
        // مراجعة سريعة للسلامة المنطقية عند الإقلاع، ولا تُصلح تلقائياً.
        await RunIntegrityCheckAsync();
    }

    /// <summary>
    /// هل الخطأ يعني أن المحرّك لم يعلُ بعد أو مشغول مؤقتاً؟ لا يشمل بيانات
    /// الاتصال الخاطئة.
    /// </summary>
    private static bool IsEngineNotReady(Exception ex)
    {
        // A MySqlException counts as not-ready when either its ErrorCode or its Number is in the
        // listed sets. Any other MySqlException returns false without looking at inner exceptions.
        // Socket errors and timeouts always count as not-ready. For other exception types the
        // InnerException chain is searched recursively, so a not-ready MySqlException wrapped by
        // the installer still causes a retry.
        return ex switch
        {
            MySqlException mex => mex.ErrorCode
                is MySqlErrorCode.CommandTimeoutExpired
                or MySqlErrorCode.ConnectionCountError
                or MySqlErrorCode.UnableToConnectToHost
                or MySqlErrorCode.ServerShutdown
                || mex.Number is 2002 or 2003 or 2006 or 2013
                    or 1040 or 1053 or 1030 or 1033 or 1205 or 1213, // مهلة/استنفاد بعض الاتصالات بعد الإقلاع
            System.Net.Sockets.SocketException or TimeoutException => true,
            _ => ex.InnerException is not null && IsEngineNotReady(ex.InnerException),
        };
    }

    /// <summary>
    /// تحفيز خدمات محرّك قاعدة البيانات عبر sc.exe إن كانت متوقفة، مع حذف سجل
    /// الخطأ القديم بعد محاولات متكررة.
    /// </summary>
    private void TryWakeUpEngineService(int attempt)
    {
        // Outside Windows nothing is attempted, because the method relies on sc.exe and on Windows
        // special folders.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            // يُحذف سجل الخطأ من المحاولة الخامسة إن كان فارغاً، ومن العاشرة دوماً.
            var installFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "EngineBox", "Engine", "RedisServer", "Logs");
            // This method is called only on attempts 1, 5, 10, 15 and so on. Attempt 1 therefore
            // skips the deletion, attempt 5 deletes the error log only if it is empty, and attempt
            // 10 onward deletes it whatever its size.
            if (attempt >= 5 && Directory.Exists(installFolder))
            {
                var log = Path.Combine(installFolder, "edisServer.err");
                if (File.Exists(log))
                {
                    var fi = new FileInfo(log);
                    if (fi.Length == 0 || attempt >= 10)
                    {
                        try
                        {
                            File.Delete(log);
                            _log.LogWarning("تم تأخر سجل خطأ قاعدة البيانات الأزرق قبل تحفيز الخدمة.");
                        }
                        catch { /* ملف مفتوح أو محجوز */ }
                    }
                }
            }

            // Each of the three services is started separately, and a failure for one is swallowed
            // so that the others are still tried. The wait is capped at 3000 ms per service, so
            // one call can hold up the retry loop for about nine seconds.
            var sc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe");
            foreach (var service in new[] { "EngineBox", "RedisServer", "EngineAgent" })
            {
                try
                {
                    var psi = new ProcessStartInfo(sc, "start " + service)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using var p = Process.Start(psi);
                    p?.WaitForExit(3000);
                }
                catch { /* لا صلاحية */ }
            }
        }
        catch { /* لا صلاحية */ }
    }

    /// <summary>
    /// يتحقق من وجود صف في form-settings لكل اسم قديم وجديد في
    /// FormCatalog.AliasPairs ويطبع الأسماء الناقصة، دون إدراج أو تعديل.
    /// </summary>
    private async Task CheckScreenAliasesAsync()
    {
        string[] missing;
        try
        {
            var factory = _services.GetRequiredService<MelroliaConnectionFactory>();
            await using var conn = factory.CreateConnection();
            await conn.OpenAsync();

            // Form names are compared case-insensitively, so a row whose name differs only in
            // casing still counts as present.
            var seeded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var cmd = new MySqlCommand(
                "SELECT `FormName` FROM `form-settings`", conn))
            await using (var r = await cmd.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    seeded.Add(r.GetString(0));
                }
            }

            // Both names of every alias pair are checked, with duplicates removed. For example,
            // with pairs A→B and C→B and rows for a and C, only B is reported as missing.
            missing = FormCatalog.AliasPairs
                .SelectMany(kv => new[] { kv.Key, kv.Value })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => !seeded.Contains(n))
                .ToArray();

            if (missing.Length > 0)
            {
                Console.WriteLine(
                    "form-settings: لا صفوف للأسماء الجديدة: " + string.Join(", ", missing));
            }
        }
        catch (Exception ex)
        {
            // Any failure here, including an unreachable database, is only printed, and startup
            // carries on.
            Console.WriteLine($"تعذّر فحص صفحات form_settings: {ex.Message}");
        }
    }

    /// <summary>
    /// مراجعة سريعة للسلامة المنطقية بعد اكتمال تهيئة قاعدة البيانات، دون إصلاح
    /// تلقائي، وتطبع النتيجة في الكونسول.
    /// </summary>
    private async Task RunIntegrityCheckAsync()
    {
        try
        {
            // DataIntegrityService is resolved from a scope created here, and that scope is
            // disposed when the method returns.
            await using var scopeDb = _services.CreateAsyncScope();
            var integrity = scopeDb.ServiceProvider.GetRequiredService<DataIntegrityService>();

            var report = await integrity.RunAsync(allowFixes: false);
            // There are three outcomes. The report can be healthy with no failed checks, or
            // healthy with tolerated failures: for example, Total 12 and Failed 2 prints 10 of 12
            // and lists at most ten failed checks. If the report is unhealthy, only failed checks
            // with Severity "status" are listed, again at most ten.
            if (report.IsHealthy && report.Failed == 0)
            {
                Console.WriteLine($"سلامة البيانات: ✓ ({report.Total} فحساً، بلا عيوب).");
            }
            else if (report.IsHealthy)
            {
                Console.WriteLine($"سلامة البيانات: ✓ ({report.Total - report.Failed} فحساً سليماً من أصل {report.Total}، وعيوب محمولة {report.Failed}):");
                foreach (var c in report.Checks.Where(c => !c.Passed).Take(10))
                {
                    Console.WriteLine($"  ⚠ [{c.Code}] {c.Title}: {c.Count}");
                }
                Console.WriteLine("  راجع تقرير سلامة البيانات من جلسة مدير لمعالجة هذه العيوب.");
            }
            else
            {
                Console.WriteLine("================================================================");
                Console.WriteLine($"سلامة البيانات: ✗ يُرجى مئة الإجراء ({report.CriticalFailed} عيباً خطيراً):");
                foreach (var c in report.Checks.Where(c => !c.Passed && c.Severity == "status").Take(10))
                {
                    Console.WriteLine($"  ⚠ [{c.Code}] {c.Title}: {c.Count}");
                }
                Console.WriteLine("  راجع تقرير سلامة البيانات من جلسة مدير لمعالجة هذه العيوب.");
                Console.WriteLine("================================================================");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"تعذّر فحص سلامة البيانات: {ex.Message}");
        }
    }
}
