using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TeldaLio.Web.Services.Devices;

namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class AttendanceTests(AppFixture app)
{
    private const string Devices = "/api/school/attendance-devices";
    private static Task<HttpClient>? _admin;

    /// <summary>One signed-in admin client for the staff and attendance tests: sign-in is limited to
    /// ten a minute.</summary>
    internal static Task<HttpClient> Admin(AppFixture app) => _admin ??= app.AdminAsync();

    [Fact]
    public async Task Device_connection_is_tested_and_registered_once_per_address()
    {
        var client = await Admin(app);
        using var device = StandIn.Device("pw-1");
        var test = await PostJson(client, $"{Devices}/test", DeviceBody(device, "pw-1"));
        Assert.True(test.GetProperty("success").GetBoolean(), test.ToString());
        Assert.Equal(device.Serial, test.GetProperty("identity").GetProperty("serialNo").GetString());
        Assert.All(test.GetProperty("steps").EnumerateArray(), s => Assert.True(s.GetProperty("ok").GetBoolean(), s.ToString()));

        var wrong = await PostJson(client, $"{Devices}/test", DeviceBody(device, "not-it"));
        Assert.False(wrong.GetProperty("success").GetBoolean());
        // Over HTTPS the device must show a certificate this machine trusts; a self-signed one is refused.
        var front = SelfSignedFront(device.Port);
        var https = await PostJson(client, $"{Devices}/test", new { host = "127.0.0.1", port = ((IPEndPoint)front.LocalEndpoint).Port, useHttps = true, userName = StandIn.User, password = "pw-1" });
        front.Stop();
        Assert.False(https.GetProperty("success").GetBoolean(), https.ToString());

        var id = await RegisterAsync(client, device);
        var listed = await client.GetFromJsonAsync<JsonElement>(Devices);
        Assert.Contains(listed.EnumerateArray(), d => d.GetProperty("deviceID").GetInt32() == id);
        Assert.False((await client.PostAsJsonAsync(Devices, DeviceBody(device, "pw-1"))).IsSuccessStatusCode);
    }

    /// <summary>The routes that reach the device themselves, without the device worker (which waits for the
    /// start-up gate, shut by the hidden version check): read and set its clock, read its event log.</summary>
    [Fact]
    public async Task Device_clock_is_set_and_its_punches_are_read_back_from_its_log()
    {
        var client = await Admin(app);
        using var device = StandIn.Device("pw-2", clockAheadSeconds: 600);
        var staffId = await StaffTests.AddStaffAsync(client, "Punching Teacher");
        var deviceId = await RegisterAsync(client, device);
        await PostJson(client, $"{Devices}/{deviceId}/staff/enroll", new { staffIds = new[] { staffId } });
        var card = "C" + Random.Shared.Next(100000, 999999);
        await PostJson(client, $"{Devices}/{deviceId}/staff/{staffId}/card", new { cardNo = card });
        var user = (await device.StateAsync()).GetProperty("users").EnumerateArray().Single(u => u.GetProperty("employeeNo").GetString() == staffId.ToString());
        Assert.Equal("Punching Teacher", user.GetProperty("name").GetString());
        var enrolled = (await client.GetFromJsonAsync<JsonElement>($"{Devices}/{deviceId}/staff")).GetProperty("staff").EnumerateArray().Single(r => r.GetProperty("staffID").GetInt32() == staffId);
        Assert.Equal(("Punching Teacher", "TEACHER", staffId.ToString(), card), (enrolled.GetProperty("fullName").GetString(), enrolled.GetProperty("staffType").GetString(),
            enrolled.GetProperty("employeeNo").GetString(), enrolled.GetProperty("cardNo").GetString()));

        await device.PostAsync("stub/punch", new { employeeNo = staffId.ToString() });
        var test = await PostJson(client, $"{Devices}/test", new { deviceID = deviceId, host = "127.0.0.1" });
        Assert.InRange(test.GetProperty("clockDriftSeconds").GetDouble(), 590, 610);
        var log = test.GetProperty("steps").EnumerateArray().Single(s => s.TryGetProperty("breakdown", out _)).GetProperty("breakdown");
        Assert.Contains(log.EnumerateArray(), e => e.GetProperty("major").GetInt32() == 5 && e.GetProperty("minor").GetInt32() == 75
            && e.GetProperty("hasStaff").GetInt32() == 1 && e.GetProperty("recorded").GetBoolean());

        await PostJson(client, $"{Devices}/{deviceId}/clock", null);
        var clock = DateTime.Parse((await device.StateAsync()).GetProperty("clock").GetString()!);
        Assert.InRange((clock - DateTime.Now).TotalSeconds, -5, 5);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Devices}/{deviceId}/import-history", new { from = DateTime.Today.AddDays(1) })).StatusCode);
    }

    [Fact]
    public async Task Card_and_face_are_captured_at_the_device_for_an_enrolled_staff_member()
    {
        var client = await Admin(app);
        using var device = StandIn.Device("pw-3");
        var staffId = await StaffTests.AddStaffAsync(client, "Card Holder");
        var deviceId = await RegisterAsync(client, device);
        await PostJson(client, $"{Devices}/{deviceId}/staff/enroll", new { staffIds = new[] { staffId } });
        // The background push (when the device worker runs) is let finish first; capture pushes the person itself otherwise.
        await Eventually(async () => (await client.GetFromJsonAsync<JsonElement>($"{Devices}/{deviceId}/staff")).GetProperty("staff").EnumerateArray()
            .FirstOrDefault(r => r.GetProperty("staffID").GetInt32() == staffId && r.GetRawText().Contains("\"synced\"")), seconds: 10, required: false);

        var card = "C" + Random.Shared.Next(100000, 999999);
        await device.PostAsync("stub/present", new { kind = "card", data = card });
        var captured = await PostJson(client, $"{Devices}/{deviceId}/staff/{staffId}/capture-card", null);
        Assert.Equal(card, captured.GetProperty("cardNo").GetString());

        await device.PostAsync("stub/present", new { kind = "face", data = Convert.ToBase64String(StaffTests.Jpeg) });
        var face = await PostJson(client, $"{Devices}/{deviceId}/staff/{staffId}/capture-face", new { savePhoto = false });
        Assert.StartsWith("data:image/jpeg;base64,", face.GetProperty("photoDataUrl").GetString());

        var state = await device.StateAsync();
        Assert.Equal(staffId.ToString(), state.GetProperty("cards").GetProperty(card).GetString());
        var refreshed = await PostJson(client, $"{Devices}/{deviceId}/staff/refresh", null);
        Assert.Equal("روی دستگاه 1 کاربر ثبت است. 1 کاربر فقط روی دستگاه ثبت است.", refreshed.GetProperty("message").GetString());
        // The next read links the recorded user to the enrolled staff member; after it none is only on the device.
        await PostJson(client, $"{Devices}/{deviceId}/staff/refresh", null);
        Assert.Equal("روی دستگاه 1 کاربر ثبت است.", (await PostJson(client, $"{Devices}/{deviceId}/staff/refresh", null)).GetProperty("message").GetString());
        var row = (await client.GetFromJsonAsync<JsonElement>($"{Devices}/{deviceId}/staff")).GetProperty("staff").EnumerateArray().Single(r => r.GetProperty("staffID").GetInt32() == staffId);
        Assert.Equal((true, 0, 1), (row.GetProperty("hasFace").GetBoolean(), row.GetProperty("fingerCount").GetInt32(), row.GetProperty("cardCount").GetInt32()));
        Assert.Contains(state.GetProperty("faces").EnumerateArray(), f => f.GetString() == staffId.ToString());
        Assert.False((await client.PostAsJsonAsync($"{Devices}/{deviceId}/staff/{staffId}/card", new { cardNo = "not a card!" })).IsSuccessStatusCode);
        // A replaced reader is given its roster again, the captured face with it.
        using var scope = app.Services.CreateScope();
        var repush = scope.ServiceProvider.GetRequiredService<DeviceEnrollmentService>();
        var (persons, _, faces, _, _) = await repush.QueueReplacementRepushAsync(deviceId);
        Assert.Equal((1, 1), (persons, faces));
        // The new reader holds nobody yet: the push writes the person back, then the card and face.
        using (var reader = (await scope.ServiceProvider.GetRequiredService<DeviceRegistryService>().OpenAdapterAsync(deviceId)).Adapter)
        {
            await reader.DeleteUserAsync(staffId.ToString(), default);
            Assert.Equal(0, await repush.DrainPendingAsync(deviceId, reader, default));
        }
        Assert.Equal(staffId.ToString(), (await device.StateAsync()).GetProperty("cards").GetProperty(card).GetString());
        // A member with no photo has no face missing.
        await PostJson(client, $"{Devices}/{deviceId}/staff/enroll", new { staffIds = new[] { await StaffTests.AddStaffAsync(client, "No Photo") } });
        Assert.Equal(0, (await repush.QueueReplacementRepushAsync(deviceId)).FacesMissing);
    }

    [Fact]
    public async Task Shifts_are_assigned_and_holidays_and_hour_permissions_kept()
    {
        var client = await Admin(app);
        const string policy = "/api/school/attendance-policy";
        var staffId = await StaffTests.AddStaffAsync(client, "Shift Worker");
        var name = "Morning " + Guid.NewGuid().ToString("N")[..6];
        var shift = await PostJson(client, $"{policy}/shifts", new
        {
            shiftName = name, startTime = "08:00", endTime = "14:00", workDays = new[] { 0, 1, 2, 3, 4 },
            isFlexible = false, graceMinutes = 10, earlyGraceMinutes = 5, isDefault = false,
        });
        var shiftId = shift.GetProperty("id").GetInt32();
        Assert.False((await client.PostAsJsonAsync($"{policy}/shifts", new { shiftName = "Night", startTime = "22:00", endTime = "06:00", workDays = new[] { 1 } })).IsSuccessStatusCode);

        await PostJson(client, $"{policy}/assignments", new { staffIds = new[] { staffId }, shiftID = shiftId, fromDate = DateTime.Today.AddDays(-3), toDate = (DateTime?)null, notes = "gate" });
        var assignments = await client.GetFromJsonAsync<JsonElement>($"{policy}/assignments?all=true");
        Assert.Contains(assignments.EnumerateArray(), a => a.GetProperty("staffID").GetInt32() == staffId && a.GetProperty("shiftName").GetString() == name);
        var sheet = await client.GetFromJsonAsync<JsonElement>($"{policy}/reports/timesheet?staffId={staffId}&from={DateTime.Today:yyyy-MM-dd}&to={DateTime.Today:yyyy-MM-dd}");
        Assert.Equal(name, Assert.Single(sheet.GetProperty("days").EnumerateArray()).GetProperty("shiftName").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{policy}/reports/timesheet?staffId={staffId}&from=2026-01-01&to=2026-12-31")).StatusCode);

        var holiday = await PostJson(client, $"{policy}/holidays", new { holidayName = name + " day", fromDate = DateTime.Today.AddDays(10), toDate = DateTime.Today.AddDays(11), holidayType = "Official", isRecurring = false });
        var holidays = await client.GetFromJsonAsync<JsonElement>($"{policy}/holidays");
        Assert.Contains(holidays.EnumerateArray(), h => h.GetProperty("holidayID").GetInt32() == holiday.GetProperty("id").GetInt32());
        // A yearly holiday entered with last year's date is a holiday this year too.
        var yearly = new DateTime(DateTime.Today.Year, 1, 20);
        await PostJson(client, $"{policy}/holidays", new { holidayName = name + " yearly", fromDate = yearly.AddYears(-1), toDate = yearly.AddYears(-1), holidayType = "Official", isRecurring = true });
        var board = (await client.GetFromJsonAsync<JsonElement>($"/api/school/staff-attendance-live/day?date={yearly:yyyy-MM-dd}")).GetProperty("board");
        Assert.Equal(name + " yearly", board.GetProperty("holiday").GetString());

        await PostJson(client, $"{policy}/time-permissions", new { staffID = staffId, permDate = DateTime.Today, fromTime = "09:00", toTime = "10:30", reason = "clinic" });
        var permissions = await client.GetFromJsonAsync<JsonElement>($"{policy}/time-permissions?staffId={staffId}");
        var permission = permissions.EnumerateArray().Single();
        Assert.Equal(("09:00", "approved"), (permission.GetProperty("fromTime").GetString(), permission.GetProperty("status").GetString()));
        Assert.False((await client.PostAsJsonAsync($"{policy}/time-permissions", new { staffID = staffId, permDate = DateTime.Today, fromTime = "11:00", toTime = "10:00", reason = "x" })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Day_board_shows_the_staff_under_the_day_shift_and_a_bad_date_is_refused()
    {
        var client = await Admin(app);
        const string live = "/api/school/staff-attendance-live";
        var staffId = await StaffTests.AddStaffAsync(client, "Board Teacher");
        await PostJson(client, "/api/school/attendance-policy/shifts", new
        {
            shiftName = "Board " + Guid.NewGuid().ToString("N")[..6], startTime = "07:30", endTime = "13:30", workDays = new[] { 0, 1, 2, 3, 4, 5, 6 },
            isFlexible = false, graceMinutes = 5, earlyGraceMinutes = 5, isDefault = false,
        });
        var board = (await client.GetFromJsonAsync<JsonElement>($"{live}/day?date={DateTime.Today:yyyy-MM-dd}")).GetProperty("board");
        Assert.Matches(@"^\d\d:\d\d$", board.GetProperty("shift").GetProperty("start").GetString());
        var row = board.GetProperty("staff").EnumerateArray().Single(s => s.GetProperty("staffID").GetInt32() == staffId);
        Assert.Equal(("Board Teacher", "TEACHER"), (row.GetProperty("fullName").GetString(), row.GetProperty("staffType").GetString()));
        Assert.StartsWith("S-", row.GetProperty("staffCode").GetString());
        Assert.Equal(0, (await client.GetFromJsonAsync<JsonElement>($"{live}/punches?staffId={staffId}")).GetProperty("total").GetInt32());

        // Device punches as the device worker stores them (it waits on the start-up gate): one matched, one unknown.
        var stranger = Random.Shared.Next(100000, 999999).ToString();
        await InventorySeed.ScalarAsync(app, """
            INSERT INTO attendance (StaffID, device_id, punch_at, manufacturer_id, MessageType, last_employee_no, major_code, minor_code, device_name,
                source, matched_by_employee_no, major_event_type, list_name, match_reason, received_at)
            VALUES (@s, '7', @at, 55, 0, @s, 5, 75, 'Main gate', 'isapi', 1, 'face', 'Board T', 'device_staff', NOW()),
                   (NULL, '7', @at, 55, 0, @e, 5, 75, 'Main gate', 'isapi', 0, 'card', 'Visitor', 'employee-no-unknown', NOW())
            """, ("@s", staffId), ("@at", DateTime.Today.AddHours(7.5)), ("@e", stranger));
        var punch = (await client.GetFromJsonAsync<JsonElement>($"{live}/punches?staffId={staffId}")).GetProperty("data").EnumerateArray().Single();
        Assert.Equal((7, "Main gate", staffId.ToString(), "Board Teacher", row.GetProperty("staffCode").GetString(), "Board T", "face", true),
            (punch.GetProperty("deviceID").GetInt32(), punch.GetProperty("deviceName").GetString(), punch.GetProperty("employeeNo").GetString(), punch.GetProperty("staffName").GetString(),
             punch.GetProperty("staffCode").GetString(), punch.GetProperty("nameOnDevice").GetString(), punch.GetProperty("verifyMethod").GetString(), punch.GetProperty("isAttendance").GetBoolean()));
        var queued = (await client.GetFromJsonAsync<JsonElement>($"{live}/unmatched")).EnumerateArray().Single(g => g.GetProperty("employeeNo").GetString() == stranger);
        Assert.Equal((7, "Main gate", "Visitor", 1), (queued.GetProperty("deviceID").GetInt32(), queued.GetProperty("deviceName").GetString(),
            queued.GetProperty("nameOnDevice").GetString(), queued.GetProperty("count").GetInt32()));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{live}/day?date=2026-13-45")).StatusCode);
    }

    private static object DeviceBody(StandIn device, string password) => new
    {
        deviceName = "Gate " + device.Port, location = "Main gate", host = "127.0.0.1", port = device.Port, useHttps = false,
        userName = StandIn.User, password, isEnabled = true, autoSyncClock = true, pollMinutes = 1,
    };

    /// <summary>A TLS front with a fresh self-signed certificate that passes each connection on to the stand-in.</summary>
    private static TcpListener SelfSignedFront(int port)
    {
        var cert = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var inbound = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var tls = new SslStream(inbound.GetStream());
                    using var outbound = new TcpClient();
                    try
                    {
                        await tls.AuthenticateAsServerAsync(cert);
                        await outbound.ConnectAsync(IPAddress.Loopback, port);
                        await Task.WhenAny(tls.CopyToAsync(outbound.GetStream()), outbound.GetStream().CopyToAsync(tls));
                    }
                    catch (Exception) { }
                });
            }
        });
        return listener;
    }

    private static async Task<int> RegisterAsync(HttpClient client, StandIn device)
        => (await PostJson(client, Devices, DeviceBody(device, device.Password))).GetProperty("deviceID").GetInt32();

    internal static async Task<JsonElement> PostJson(HttpClient client, string url, object? body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Polls until the probe yields a value (the device worker runs in the background).</summary>
    internal static async Task<JsonElement> Eventually(Func<Task<JsonElement>> probe, int seconds = 90, bool required = true)
    {
        for (var i = 0; i < seconds; i++)
        {
            var value = await probe();
            if (value.ValueKind != JsonValueKind.Undefined) return value;
            await Task.Delay(1000);
        }
        return required ? throw new TimeoutException($"nothing arrived in {seconds} s") : default;
    }
}

/// <summary>Starts a stand-in from the repository's stubs/ folder on free local ports.</summary>
internal sealed class StandIn : IDisposable
{
    public const string User = "admin";
    private readonly Process _process;
    private readonly HttpClient _http;

    private StandIn(Process process, int port, int port2, string password)
    {
        _process = process; Port = port; Port2 = port2; Password = password;
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{(port2 > 0 ? port2 : port)}/") };
    }

    public int Port { get; }
    public string Serial => $"DS-K1T{Port}STANDIN";
    public int Port2 { get; }
    public string Password { get; }

    public static StandIn Device(string password, int clockAheadSeconds = 0)
    {
        var port = FreePort();
        return Start(["stubs/AttendanceDevice/device.py", "--port", port.ToString(), "--user", User, "--password", password, "--serial", $"DS-K1T{port}STANDIN",
            "--clock-offset", clockAheadSeconds.ToString()], port, 0, password);
    }

    public static StandIn Gateway()
    {
        int smtp = FreePort(), http = FreePort();
        return Start(["stubs/MessageGateway/gateway.py", "--smtp-port", smtp.ToString(), "--http-port", http.ToString()], smtp, http, "");
    }

    public async Task<JsonElement> StateAsync() => await _http.GetFromJsonAsync<JsonElement>(Port2 > 0 ? "messages" : "stub/state");

    /// <summary>Posts JSON with a length (the stand-ins read no chunked bodies).</summary>
    public Task PostAsync(string path, object body)
        => _http.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"));

    private static StandIn Start(string[] args, int port, int port2, string password)
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var start = new ProcessStartInfo("python3") { WorkingDirectory = root, RedirectStandardOutput = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        var process = Process.Start(start)!;
        process.StandardOutput.ReadLine();   // the line it prints once it listens
        return new StandIn(process, port, port2, password);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _http.Dispose();
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
