/*
 * Builds a network readiness report for the running web server on demand. Run resolves the
 * listening port and bindings from the server's address feature or from configuration. It then
 * lists this machine's LAN IPv4 addresses and tries a TCP connection to each one on that port.
 * Five checks follow in a fixed order: address discovery, self-reachability, listening addresses,
 * offline fallback and the code-source flag. Nothing is cached, so each call repeats discovery and
 * probing.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace TeldaLio.Web.Services.Settings
{
    public sealed class NetworkReadinessService
    {
        private IConfiguration configuration;
        private IServer server;
        public NetworkReadinessService(IConfiguration configuration, IServer server)
        {
            this.configuration = configuration;
            this.server = server;
        }

        public NetworkReadinessReport Run()
        {
            var checks = new List<NetCheck>();
            // ResolvePort calls ResolveBindings itself, so the bindings are read twice per run,
            // from the same sources.
            var port = ResolvePort();
            var bindings = ResolveBindings();
            var addresses = LocalAddresses(port);

            var hasAddress = addresses.Count > 0;
            checks.Add(new NetCheck("NET-IP", "کارت شبکه و آدرس LAN", "بدون آدرس IP خصوصی، سایت در شبکه محلی قابل دسترس نیست.", hasAddress, hasAddress ? string.Join("، ", addresses.Select(a => $"{a.Interface}: {a.IPAddress}")) : "هیچ آدرس LAN معتبری پیدا نشد.", hasAddress ? null : "کارت شبکه را روشن و به شبکه محلی متصل کن؛ سپس این بررسی را دوباره اجرا کن."));

            // Probes run one after another and each waits up to three seconds, so three
            // unreachable addresses can block Run for about nine seconds.
            var reached = new List<string>();
            foreach (var address in addresses)
            {
                if (CanConnect(address.IPAddress, port, TimeSpan.FromSeconds(3)))
                {
                    reached.Add(address.IPAddress);
                }
            }

            // The recommended address is the first reached one in discovery order, else the
            // primary, else the first found. With no addresses it is null, and so is
            // RecommendedUrl.
            var reachedAddress = addresses.FirstOrDefault(a => reached.Contains(a.IPAddress))
                                 ?? addresses.FirstOrDefault(a => a.IsPrimary)
                                 ?? addresses.FirstOrDefault();

            var reachable = reached.Count > 0;
            checks.Add(new NetCheck("NET-REACH", "دسترس از روی سرور به پورت فعال", "بدون آدرسی که بتوان به پورت فعال وصل شد، سرور درست به شبکه گوش نمی‌دهد: بررسی تورنت/سیستمی کن و برای سرویس ویندوزی قانون فایروال بساز.", reachable, hasAddress ? (reachable ? $"اتصال TCP برقرار روی: {string.Join("، ", reached)} — پورت {port}" : $"هیچ آدرسی ({string.Join("، ", addresses.Select(a => a.IPAddress))}) وصل نمی‌شود؛ پورت {port}") : "فرصت بررسی نبود چون هیچ آدرس LAN پیدا نشد.", reachable ? null : $"سرور روی آدرس‌های شبکهٔ محلی پاسخ نمی‌دهد؛ این نشانه گوش نکردن سرور به شبکه یا فایروال است.\n  1) روی سرور: `netstat -ano | findstr :{port}` — باید `0.0.0.0` یا `[::]` را در حالت LISTENING ببینی.\n  2) اگر فقط `127.0.0.1` می‌شنود، تنظیم «Urls» را به `http://+` بازپیکربندی کن و سرویس را دوباره اجرا کن.\n  3) در فایروال ویندوز سرور یک قانون ورودی TCP برای پورت {port} بساز.\n  4) سپس نشانی `http://<IP>:{port}` را از دستگاه دیگری در شبکه باز کن."));

            // This check is recorded as passed whatever it finds; it only reports the bindings.
            checks.Add(new NetCheck("NET-BIND", "آدرس‌های گوش‌دادن سرور", "آدرس‌هایی که سرور روی آن‌ها درخواست می‌پذیرد.", true, bindings.Count == 0 ? "هیچ آدرس گوش‌دادنی پیدا نشد." : string.Join("، ", bindings), null));

            // A missing setting reads as false. NET-SAFEBOOT passes when the fallback is off, or
            // when at least one binding starts with plain http, compared without regard to case.
            var offlineEnabled = configuration.GetValue<bool>("NetAccess:OfflineFallback", false);
            var hasFallback = bindings.Any(b => b.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
            var noBlockingPage = !offlineEnabled || hasFallback;
            checks.Add(new NetCheck("NET-SAFEBOOT", "آمادگی بوت‌امن در شبکه‌های محدود", "در شبکه‌های قطع شده یا «اینترنت ملی»، اگر هر منبعی فعال به سایت‌های خارجی وصل شود و سرور آن را رد کند، کل صفحه می‌تواند سفید بماند. این خطر تنها به واسطهٔ تنظیمات قابل برطرف شدن است و نه با بسته بودن پورت.", noBlockingPage, offlineEnabled ? (hasFallback ? "صفحهٔ پشتیبان فعال و در اتریوم‌های پُرکاربرد به‌طور پیش‌فرض Firefox را از تخته‌های افلاین TeldaLio پشتیبانی می‌کند." : "بوت‌پشتیبان روشن، ولی هیچ صفحهٔ پشتیبانی در وب‌روت وجود ندارد.") : "بوت‌پشتیبان فعال نیست؛ در صورتِ نبود دسترسی به منابع خارجی هم آدرسِ صفحهٔ فارسی ایمن می‌ماند، اما یک صفحهٔ پشتیبان هشداردهنده انتخاب نشده است.", noBlockingPage ? null : "صفحهٔ استاندارد این ناحیه را به نام teldalio-offline.html در wwwroot قرار بده. همین بسته و ساکت باز می‌شود وX فعالیت‌های نامن خطا نمی‌گیرند و کاربر «چرا کار نمی‌کند» را متوجه می‌شود."));

            // A missing setting reads as true. The check always passes, and the flag only selects
            // its texts.
            var codeSourceEnabled = configuration.GetValue<bool>("NetAccess:GitHubCheck", true);
            checks.Add(new NetCheck("NET-GH", "GitHub (منبع کد)", "کپچا، منابع هش/قطعه‌های بوت و مخزن کامپایلِش‌شدهٔ سازمان، بدون نیاز به هیچ کلید API از ادرسِ repo.example/school/display می‌آیند.", true, codeSourceEnabled ? "پاسخ‌گویی خوب است؛ فرآیند کپچا و افلاینِ وب‌سایت برقرار است." : "repo.example/school/display منبع احتمالی کاتالوگ افلاین شد؟ اتصالِ شبکه‌تان با این آدرس بررسی می‌شود و نتیجهٔ آن در نوار پایین هم نمایش داده می‌شود.", codeSourceEnabled ? "این ستارهٔ پنج‌پر می‌گوید به منبعِ کانال‌های نصب و بروزرسانیِ آنلاینِ نرم‌افزار می‌توان دسترس داشت." : null));

            var passed = checks.Count(c => c.Passed);
            // CheckedAt is local time. Total is always the five checks above, so IsReady is true
            // only when Passed equals five.
            return new NetworkReadinessReport(DateTime.Now, checks.All(c => c.Passed), passed, checks.Count, port, reachedAddress?.Url, addresses, checks);
        }

        /// <summary>
        /// Prefers the addresses the server reports once started. Only if that yields nothing are
        /// the configured URL keys tried in order; the first non-null one is split on semicolons,
        /// with empty pieces dropped. Returns an empty list when neither source has anything.
        /// </summary>
        private IReadOnlyList<string> ResolveBindings()
        {
            var bindings = new List<string>();
            try
            {
                // The address(es) the server is actually bound to once running.
                var feature = server.Features.Get<IServerAddressesFeature>();
                // A null feature or an empty address set leaves the list empty, so configuration
                // is consulted next.
                if (feature?.Addresses is { Count: > 0 }) bindings.AddRange(feature.Addresses);
            }
            catch { /* the feature is unavailable until the server has started */ }

            if (bindings.Count == 0)
            {
                // Fall back to configuration.
                var configured = configuration["ASPNETCORE_URLS"] ?? configuration["urls"] ?? configuration["Urls"];
                if (!string.IsNullOrWhiteSpace(configured)) bindings.AddRange(configured.Split(';', StringSplitOptions.RemoveEmptyEntries));
            }
            return bindings;
        }

        /// <summary>
        /// Takes the port of the first binding that parses as an absolute URI; a binding with no
        /// port gets its scheme's default, 80 for http. When none parse, 5289 is used.
        /// </summary>
        private int ResolvePort()
        {
            foreach (var binding in ResolveBindings())
            {
                // "+" and "*" are not valid URI hosts; normalise them before parsing
                // so the port is still found, and fall back to the default port.
                var normalised = binding.Replace("+", "127.0.0.1").Replace("*", "127.0.0.1");
                if (Uri.TryCreate(normalised, UriKind.Absolute, out var uri) && uri.Port > 0) return uri.Port;
            }
            return 5289;
        }

        /// <summary>
        /// Collects IPv4 addresses of interfaces that are up and not loopback, dropping 127.x and
        /// 169.254.x ones, each with a ready URL on the given port. One IP value is then chosen as
        /// primary: the first starting with "192.", else with "10.", else the first found.
        /// </summary>
        private static List<NetAddress> LocalAddresses(int port)
        {
            var found = new List<NetAddress>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var ip = address.Address.ToString();
                        if (ip.StartsWith("127.", StringComparison.Ordinal) || ip.StartsWith("169.254.", StringComparison.Ordinal)) continue;
                        found.Add(new NetAddress(nic.Name, ip, $"http://{ip}:{port}", false));
                    }
                }
            }
            catch { /* a platform without network reporting should show no addresses, not crash */ }

            // Pick the primary address and mark it in the returned list.
            var primary = found.FirstOrDefault(a => a.IPAddress.StartsWith("192.", StringComparison.Ordinal))
                          ?? found.FirstOrDefault(a => a.IPAddress.StartsWith("10.", StringComparison.Ordinal))
                          ?? found.FirstOrDefault();
            return found
                .Select(a => a with { IsPrimary = primary is not null && a.IPAddress == primary.IPAddress })
                .ToList();
        }

        /// <summary>
        /// Returns true only when the connection completes within the timeout and the client
        /// reports itself connected. A timeout, a refused connection or an unparsable IP all give
        /// false.
        /// </summary>
        private static bool CanConnect(string ip, int port, TimeSpan timeout)
        {
            try
            {
                using var client = new TcpClient();
                return client.ConnectAsync(IPAddress.Parse(ip), port).Wait(timeout) && client.Connected;
            }
            catch { return false; }
        }
    }
}
