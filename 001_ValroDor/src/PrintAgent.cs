using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ValroDor
{
    /// <summary>
    /// وكيل الطباعة:  <c>ValroDor.exe --agent --server=http://school-server.example:5289</c>.
    /// يسأل الخادم عن المهمّة التالية (بانتظار طويل) فيسحبها ويطبعها
    /// بـ PrintDocument على الطابعة المسمّاة، مع حوار ويندوز إن طلبته المهمّة.
    /// المفتاح يُخزَّن في HKCU ويُنشأ مرّة واحدة.
    /// </summary>
    internal static class PrintAgent
    {
        private const string RegPath = @"Software\Melrolia Software Solution\Melrolia School ERP\PrintAgent";
        private const string MutexName = @"Local\TeldaLioPrintAgent";

        // ------------------------------------------------ المفتاح والخادم المعروف

        internal static string GetOrCreateKey()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                var existing = key.GetValue("Key") as string;
                if (!string.IsNullOrEmpty(existing) && existing.Length >= 32) return existing;
                var bytes = new byte[32];
                using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
                existing = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                key.SetValue("Key", existing);
                return existing;
            }
        }

        internal static void RememberServer(string url)
        {
            try { using (var key = Registry.CurrentUser.CreateSubKey(RegPath)) key.SetValue("Server", url); }
            catch { }
        }

        internal static string RememberedServer()
        {
            try { using (var key = Registry.CurrentUser.OpenSubKey(RegPath)) return key == null ? null : key.GetValue("Server") as string; }
            catch { return null; }
        }

        // ------------------------------------------------ تشغيل الوكيل

        internal static bool IsRunning()
        {
            try
            {
                // Local\ = في هذه الجلسة فقط: على جهاز متعدّد المستخدمين كلٌّ وطابعاتُه
                var m = Mutex.OpenExisting(MutexName);
                m.Dispose();
                return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;   // الوكيل لا يعمل
            }
            catch (UnauthorizedAccessException)
            {
                return true;    // موجود لكن ليس لنا حقّ فتحه — رايته مرفوعة
            }
        }

        internal static void StartDetached(string serverUrl)
        {
            try
            {
                var safeUrl = (serverUrl ?? "").Replace("\"", "").TrimEnd('\\');
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--agent --server=\"" + safeUrl + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true
                });
            }
            catch { }
        }

        internal static int Run(string serverUrl)
        {
            bool createdNew;
            using (var mutex = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew) return 0; // وكيل آخر في هذه الجلسة — ينسحب
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = RememberedServer();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = "http://localhost:5289";

                Application.EnableVisualStyles();
                Log("بدأ الوكيل " + AgentVersion() + " — الخادم " + serverUrl);
                using (var ctx = new AgentContext(serverUrl.TrimEnd('/'), GetOrCreateKey()))
                    Application.Run(ctx);
                return 0;
            }
        }

        internal static void Log(string line)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melrolia");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "print-agent.log");
                if (File.Exists(file) && new FileInfo(file).Length > 1024 * 1024) File.Delete(file);
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        internal static string AgentVersion()
        {
            var attr = typeof(PrintAgent).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
            return attr.Length > 0 ? ((System.Reflection.AssemblyInformationalVersionAttribute)attr[0]).InformationalVersion : "0";
        }

        // ------------------------------------------------ الحلقة نفسها

        private sealed class AgentContext : ApplicationContext
        {
            private readonly string _server;
            private readonly string _key;
            private readonly NotifyIcon _tray;
            private readonly Thread _worker;
            private volatile bool _stop;
            private volatile string _status = "جاري الاتصال…";
            private DateTime _lastHello = DateTime.MinValue;
            private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
            // قدرات كل طابعة، تُقرأ في خيط خلفيّ وتبقى بين جولات الإبلاغ
            private readonly Dictionary<string, KeyValuePair<List<string>, bool>> _caps =
                new Dictionary<string, KeyValuePair<List<string>, bool>>(StringComparer.OrdinalIgnoreCase);
            private DateTime _capsAt = DateTime.MinValue;
            private volatile bool _capsBusy;

            public AgentContext(string server, string key)
            {
                _server = server; _key = key;

                var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
                var statusItem = new ToolStripMenuItem(_status) { Enabled = false };
                menu.Items.Add(statusItem);
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("إعادة إبلاغ الطابعات", null, delegate { _lastHello = DateTime.MinValue; });
                menu.Items.Add("إيقاف وكيل الطباعة", null, delegate { ExitThread(); });
                menu.Opening += delegate { statusItem.Text = "وكيل طباعة دقيق — " + _status; };

                _tray = new NotifyIcon
                {
                    Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? System.Drawing.SystemIcons.Application,
                    Text = "وكيل طباعة دقيق",
                    ContextMenuStrip = menu,
                    Visible = true
                };

                _worker = new Thread(Loop) { IsBackground = true };
                _worker.Start();
            }

            protected override void ExitThreadCore()
            {
                _stop = true;
                _tray.Visible = false;
                _tray.Dispose();
                base.ExitThreadCore();
            }

            private void Loop()
            {
                int failDelay = 2;
                while (!_stop)
                {
                    try
                    {
                        // الإبلاغ عن الطابعات لا يتكرّر إلا بعد دقيقة — فالسؤال عن المهمّات متكرّر
                        if ((DateTime.UtcNow - _lastHello).TotalSeconds >= 60) Hello();

                        var job = NextJob();
                        if (job != null) Process(job);
                        failDelay = 2;
                    }
                    catch (Exception ex)
                    {
                        PrintAgent.Log("خطأ: " + ex.GetType().Name + ": " + ex.Message);
                        _status = "غير متّصل (" + Short(ex.Message) + ")";
                        // تراجع أسيّ حتى دقيقة
                        Thread.Sleep(TimeSpan.FromSeconds(failDelay));
                        failDelay = Math.Min(failDelay * 2, 60);
                        _lastHello = DateTime.MinValue;
                    }
                }
            }

            // ------------------------------------------------ التبليغ عن الطابعات

            /// <summary>
            /// قدرات الطابعة تُقرأ من التعريف في خيط خلفيّ، لكلّ طابعة مهلة 4
            /// ثوانٍ على أكثر، وتبقى في <see cref="_caps"/> بين جولتَي إبلاغ.
            /// أيّ طابعة لم تجب تُبلَّغ باسمها وحده.
            /// </summary>
            private void RefreshCapsAsync()
            {
                if (_capsBusy || (DateTime.UtcNow - _capsAt).TotalMinutes < 10) return;
                _capsBusy = true;
                new Thread(() =>
                {
                    try
                    {
                        foreach (string name in PrinterSettings.InstalledPrinters)
                        {
                            var papers = new List<string>();
                            bool color = false;
                            string n0 = name;
                            var pt = new Thread(() => { try
                            {
                                var ps = new PrinterSettings { PrinterName = n0 };
                                int c = 0;
                                foreach (PaperSize z in ps.PaperSizes) { if (c++ >= 40) break; papers.Add(z.PaperName); }
                                color = ps.SupportsColor;
                            } catch { } });
                            pt.IsBackground = true; pt.Start();
                            if (!pt.Join(4000)) PrintAgent.Log("قدرات الطابعة «" + name + "» لم تُقرأ خلال 4 ثوانٍ — تُبلَّغ بالاسم وحده.");
                            lock (_caps) _caps[name] = new KeyValuePair<List<string>, bool>(new List<string>(papers), color);
                        }
                        _capsAt = DateTime.UtcNow;
                        _lastHello = DateTime.MinValue; // أبلغ من جديد بالقدرات المكتملة
                    }
                    finally { _capsBusy = false; }
                }) { IsBackground = true }.Start();
            }

            private void Hello()
            {
                var printers = new List<object>();
                string def = null;
                try { def = new PrinterSettings().PrinterName; } catch { }

                foreach (string name in PrinterSettings.InstalledPrinters)
                {
                    KeyValuePair<List<string>, bool> caps;
                    bool have;
                    lock (_caps) have = _caps.TryGetValue(name, out caps);
                    printers.Add(new Dictionary<string, object>
                    {
                        ["name"] = name,
                        ["isDefault"] = string.Equals(name, def, StringComparison.OrdinalIgnoreCase),
                        ["papers"] = have ? caps.Key : new List<string>(),
                        ["color"] = have && caps.Value
                    });
                }

                var payload = new Dictionary<string, object>
                {
                    ["machineName"] = Environment.MachineName,
                    ["windowsUser"] = Environment.UserName,
                    ["agentVersion"] = PrintAgent.AgentVersion(),
                    ["defaultPrinter"] = def,
                    ["printers"] = printers
                };
                Request("POST", "/api/print-agent/hello", Encoding.UTF8.GetBytes(_json.Serialize(payload)), "application/json", 20000);
                _lastHello = DateTime.UtcNow;
                _status = "متّصل — " + printers.Count + " طابعة";
                PrintAgent.Log("أُبلغ الخادم " + _server + " بـ" + printers.Count + " طابعة.");
                RefreshCapsAsync(); // خيط خلفيّ
            }

            // ------------------------------------------------ سحب المهمّات والطباعة

            private Dictionary<string, object> NextJob()
            {
                int status; var body = Request("GET", "/api/print-agent/jobs/next?wait=25", null, null, 40000, out status);
                if (status == 204 || body == null || body.Length == 0) return null; // لا شيء — يسأل ثانية فوراً
                return _json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
            }

            private void Process(Dictionary<string, object> job)
            {
                string id = Convert.ToString(job["id"]);
                string error = null;
                var pages = new List<Image>();
                try
                {
                    int n = Convert.ToInt32(job["pageCount"]);
                    for (int i = 0; i < n; i++)
                    {
                        var png = Request("GET", "/api/print-agent/jobs/" + id + "/pages/" + i, null, null, 60000);
                        pages.Add(Image.FromStream(new MemoryStream(png)));
                    }
                    _status = "يطبع: " + Convert.ToString(job["title"]);
                    PrintPages(job, pages);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    PrintAgent.Log("فشلت المهمّة " + id + ": " + ex.Message);
                }
                finally { foreach (var p in pages) p.Dispose(); }

                if (error == null) PrintAgent.Log("طُبعت المهمّة " + id + " على «" + Convert.ToString(job["printerName"]) + "» (" + Convert.ToString(job["pageCount"]) + " صفحة).");
                var result = new Dictionary<string, object> { ["ok"] = error == null, ["error"] = error };
                try { Request("POST", "/api/print-agent/jobs/" + id + "/result", Encoding.UTF8.GetBytes(_json.Serialize(result)), "application/json", 20000); }
                catch { } // لا تعلّق هنا
                _status = error == null ? "متّصل — آخر طباعة ناجحة" : "فشلت آخر طباعة: " + Short(error);
                if (error != null) _tray.ShowBalloonTip(6000, "تعذّرت الطباعة", Short(error), ToolTipIcon.Error);
            }

            private void PrintPages(Dictionary<string, object> job, List<Image> pages)
            {
                string printerName = Convert.ToString(job["printerName"]);
                decimal wMm = Convert.ToDecimal(job["widthMm"]), hMm = Convert.ToDecimal(job["heightMm"]);
                bool landscape = Convert.ToString(job["orientation"]) == "Landscape";
                string colorMode = Convert.ToString(job["colorMode"]);
                string paperName = Convert.ToString(job["paperName"]);
                int copies = Convert.ToInt32(job["copies"]);
                bool showDialog = job.ContainsKey("showDialog") && Convert.ToBoolean(job["showDialog"]);

                var pd = new PrintDocument();
                pd.PrinterSettings.PrinterName = printerName;
                if (!pd.PrinterSettings.IsValid) throw new InvalidOperationException("الطابعة «" + printerName + "» غير موجودة على هذا الجهاز.");
                pd.DocumentName = "دقيق — " + Convert.ToString(job["title"]);
                pd.PrinterSettings.Copies = (short)Math.Max(1, Math.Min(copies, 99));
                // تجميع النسخ: صفحتان، ٣ نسخ = الصفحة ١ الصفحة ٢ الصفحة ١ الصفحة ٢ الصفحة ١ الصفحة ٢.
                pd.PrinterSettings.Collate = true;
                if (showDialog)
                {
                    pd.PrinterSettings.MinimumPage = 1; pd.PrinterSettings.MaximumPage = pages.Count;
                    pd.PrinterSettings.FromPage = 1; pd.PrinterSettings.ToPage = pages.Count;
                    if (!ShowWindowsDialog(pd)) throw new OperationCanceledException("أُلغيت الطباعة من حوار الطباعة في ويندوز.");
                }

                // الصورة جاءت من الخادم بحجم الورق — فلا هوامش ولا تصغير
                pd.OriginAtMargins = false;
                pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                pd.DefaultPageSettings.Color = colorMode == "color" && pd.PrinterSettings.SupportsColor;

                var dir = Environment.GetEnvironmentVariable("MELROLIA_AGENT_PRINT_TO_DIR");
                if (!string.IsNullOrEmpty(dir)) { pd.PrinterSettings.PrintToFile = true; pd.PrinterSettings.PrintFileName = Path.Combine(dir, Convert.ToString(job["id"]) + ".out"); }

                // اختيار حجم ورق معروف لدى الطابعة (A4/A5/A3/Letter) — وإلا يبقى الحجم المولَّد بالضبط
                decimal wSmall = Math.Min(wMm, hMm), wBig = Math.Max(wMm, hMm);
                PaperSize match = null;
                foreach (PaperSize ps in pd.PrinterSettings.PaperSizes)
                {
                    decimal pw = ps.Width * 0.254m, ph = ps.Height * 0.254m;
                    if (Math.Abs(Math.Min(pw, ph) - wSmall) < 2 && Math.Abs(Math.Max(pw, ph) - wBig) < 2) { match = ps; break; }
                }
                if (match != null && (paperName == "A4" || paperName == "A5" || paperName == "A3" || paperName == "Letter"))
                {
                    pd.DefaultPageSettings.PaperSize = match; pd.DefaultPageSettings.Landscape = landscape || (wMm > hMm);
                }
                else
                {
                    // حجم مخصّص: العرض/الطول بالمقياس (1/100 إنش)
                    pd.DefaultPageSettings.PaperSize = new PaperSize("Melrolia " + wMm + "x" + hMm, (int)Math.Round(wMm / 25.4m * 100), (int)Math.Round(hMm / 25.4m * 100));
                    pd.DefaultPageSettings.Landscape = false; // الصورة مهيّأة للصفحة بالدوران المناسب
                }

                int idx = 0, last = pages.Count - 1;
                if (pd.PrinterSettings.PrintRange == PrintRange.SomePages)
                {
                    idx = Math.Max(0, Math.Min(pages.Count - 1, pd.PrinterSettings.FromPage - 1));
                    last = Math.Max(idx, Math.Min(pages.Count - 1, pd.PrinterSettings.ToPage - 1));
                }
                pd.PrintPage += delegate (object sender, PrintPageEventArgs e)
                {
                    var img = pages[idx];
                    // الرسم من حافّة الورق الفعليّة لا من بداية المساحة القابلة للطباعة
                    var g = e.Graphics;
                    g.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
                    var rect = new Rectangle(0, 0, e.PageBounds.Width, e.PageBounds.Height);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    if (colorMode == "mono" || colorMode == "gray" || colorMode == "bw")
                    {
                        using (var ia = new ImageAttributes())
                        {
                            ia.SetColorMatrix(new ColorMatrix(new[] { new[] { .299f, .299f, .299f, 0f, 0f }, new[] { .587f, .587f, .587f, 0f, 0f }, new[] { .114f, .114f, .114f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f }, new[] { 0f, 0f, 0f, 0f, 1f } }));
                            if (colorMode == "bw") ia.SetThreshold(.6f);
                            g.DrawImage(img, rect, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
                        }
                    }
                    else g.DrawImage(img, rect);
                    idx++;
                    e.HasMorePages = idx <= last;
                };
                pd.Print();
            }

            // حوار ويندوز: نافذة مالكة خفيّة في خيط STA، مع السماح بنطاق الصفحات (من/إلى).
            private static bool ShowWindowsDialog(PrintDocument pd)
            {
                bool ok = false; Exception err = null;
                var t = new Thread(() =>
                {
                    try
                    {
                        using (var owner = new Form { ShowInTaskbar = false, TopMost = true, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, Size = new Size(1, 1), Opacity = 0 })
                        {
                            owner.Show(); owner.Activate();
                            using (var dlg = new PrintDialog { Document = pd, UseEXDialog = true, AllowSomePages = true, AllowSelection = false, AllowCurrentPage = false })
                                ok = dlg.ShowDialog(owner) == DialogResult.OK;
                        }
                    }
                    catch (Exception ex) { err = ex; }
                });
                t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start(); t.Join();
                if (err != null) throw new InvalidOperationException("تعذّر فتح حوار الطباعة: " + err.Message);
                return ok;
            }

            // ------------------------------------------------ HTTP بمفتاح الوكيل

            private byte[] Request(string method, string path, byte[] body, string contentType, int timeoutMs)
            {
                int status; var bytes = Request(method, path, body, contentType, timeoutMs, out status);
                if (status >= 400) throw new WebException("HTTP " + status);
                return bytes;
            }

            private byte[] Request(string method, string path, byte[] body, string contentType, int timeoutMs, out int code)
            {
                var req = (HttpWebRequest)WebRequest.Create(_server + path);
                req.Method = method;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Headers["X-Melrolia-Agent-Key"] = _key;
                req.UserAgent = "MelroliaPrintAgent/" + PrintAgent.AgentVersion();
                if (body != null)
                {
                    req.ContentType = contentType;
                    req.ContentLength = body.Length;
                    using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                try
                {
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        code = (int)resp.StatusCode;
                        return ReadAll(resp.GetResponseStream());
                    }
                }
                catch (WebException ex)
                {
                    var resp = ex.Response as HttpWebResponse;
                    if (resp == null) throw;
                    code = (int)resp.StatusCode;
                    using (resp) return ReadAll(resp.GetResponseStream());
                }
            }

            private static byte[] ReadAll(Stream s)
            {
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }

            private static string Short(string s) { return string.IsNullOrEmpty(s) ? "" : (s.Length > 90 ? s.Substring(0, 90) + "…" : s); }
        }
    }
}
