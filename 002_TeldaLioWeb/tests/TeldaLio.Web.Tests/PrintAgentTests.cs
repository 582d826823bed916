using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Tests;

/// <summary>
/// The print agent (001_ValroDor, `xvfb-run mono ValroDor.exe --agent --server=URL`) against the real
/// program listening on Kestrel, with the CUPS queue "PDF" (printer-driver-cups-pdf) on this machine.
/// The chain stops on the server after the hello's write: the printer registry's read-back and the
/// key lookup that jobs/next and api/print/jobs need are hidden in daa.hnb.
/// </summary>
[Collection("app")]
public sealed class PrintAgentTests
{
    [Fact]
    public async Task Agent_says_hello_with_its_printers()
    {
        await using var api = StartApi(0);
        using var agent = StartAgent(api.CreateClient().BaseAddress!.ToString());

        var (machine, printers) = await WaitForHelloAsync(api, agent);
        Assert.Equal(Environment.MachineName, machine);
        Assert.Contains("\"PDF\"", printers);
    }

    [Fact]
    public async Task Agent_started_before_the_server_connects_once_it_listens()
    {
        var port = FreePort();
        using var agent = StartAgent($"http://127.0.0.1:{port}/");
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.Contains("WebException", await File.ReadAllTextAsync(agent.LogFile));

        await using var api = StartApi(port);
        await WaitForHelloAsync(api, agent);
    }

    [Fact]
    public async Task Server_alone_remembers_it_and_starts_a_detached_agent()
    {
        await using var api = StartApi(0);
        var url = api.CreateClient().BaseAddress!.ToString();
        using var agent = StartAgent(url, detached: true);

        await WaitForHelloAsync(api, agent);
        Assert.Equal(url, agent.Key("Server"));
    }

    /// <summary>The server's four agent routes answered here, since its hello read-back is hidden text.</summary>
    [Fact]
    public async Task Agent_greys_a_mono_job()
    {
        var port = FreePort();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        using var agent = StartAgent($"http://127.0.0.1:{port}");
        const string id = "0b9e4a52-5c1e-4d8e-9f55-3f1d2b7a6c10";
        var job = $$"""{"id":"{{id}}","title":"t","printerName":"PDF","paperName":"A4","widthMm":210,"heightMm":297,"orientation":"Portrait","copies":1,"colorMode":"mono","pageCount":1}""";
        // One red pixel.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGO4IycHAALyARlzRAvLAAAAAElFTkSuQmCC");

        string? result = null;
        while (result == null)
        {
            var ctx = await server.GetContextAsync().WaitAsync(TimeSpan.FromMinutes(1));
            var path = ctx.Request.Url!.AbsolutePath;
            if (path.EndsWith("/result")) result = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            ctx.Response.Close(path.EndsWith("/jobs/next") ? Encoding.UTF8.GetBytes(job) : path.Contains("/pages/") ? png : [], false);
        }
        Assert.Contains("\"ok\":true", result);
        var ps = await File.ReadAllTextAsync(Path.Combine(agent.Home, id + ".out"));
        Assert.Contains("/DeviceGray", ps);
        Assert.DoesNotContain("/DeviceRGB", ps);
    }

    /// <summary>The program on Kestrel, since the agent is another process; the print-agent endpoints need no sign-in.</summary>
    private static WebApplicationFactory<Program> StartApi(int port)
    {
        var api = new WebApplicationFactory<Program>();
        api.UseKestrel(port);
        api.StartServer();
        return api;
    }

    /// <summary>Waits a minute at most for the agent's key and then for its row in print_clients.</summary>
    private static async Task<(string Machine, string Printers)> WaitForHelloAsync(WebApplicationFactory<Program> api, Agent agent)
    {
        var until = DateTime.UtcNow.AddMinutes(1);
        for (; DateTime.UtcNow < until; await Task.Delay(500))
        {
            if (agent.Process.HasExited) Assert.Fail("the agent stopped: " + agent.Process.StandardError.ReadToEnd());
            var key = agent.Key();
            if (key == null) continue;
            await using var conn = api.Services.GetRequiredService<MelroliaConnectionFactory>().CreateConnection();
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(
                "SELECT MachineName, PrintersJson FROM print_clients WHERE AgentKeyHash = @hash", conn);
            // The registry keeps the key's SHA-256, in lower-case hex.
            cmd.Parameters.AddWithValue("@hash", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant());
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync()) return (r.GetString(0), r.GetString(1));
        }
        throw new TimeoutException("no hello from the agent; its log: " + (File.Exists(agent.LogFile) ? File.ReadAllText(agent.LogFile) : "none"));
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>`--agent --server=URL`, or with <paramref name="detached"/> `--server=URL` alone, its display kept open.
    /// Printed jobs go to files in the agent's home.</summary>
    private static Agent StartAgent(string server, bool detached = false)
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "001_ValroDor"))) root = Path.GetDirectoryName(root)!;
        var project = Path.Combine(root, "001_ValroDor");
        using (var build = Process.Start(new ProcessStartInfo("dotnet", ["build", project, "-v", "q", "-nologo"]) { RedirectStandardOutput = true })!)
        {
            var output = build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            Assert.True(build.ExitCode == 0, output);
        }

        var home = Directory.CreateTempSubdirectory("valrodor-").FullName;
        var exe = Path.Combine(project, "bin", "Debug", "net48", "ValroDor.exe");
        // Its own session, so that the detached agent is ended with it.
        var start = new ProcessStartInfo("setsid", detached
            ? ["xvfb-run", "-a", "sh", "-c", $"mono {exe} --server={server} && sleep 600"]
            : ["xvfb-run", "-a", "mono", exe, "--agent", "--server=" + server])
        { RedirectStandardError = true };
        start.Environment["HOME"] = home;
        start.Environment["MELROLIA_AGENT_PRINT_TO_DIR"] = home;
        start.Environment.Remove("XDG_DATA_HOME");
        return new Agent(Process.Start(start)!, home);
    }

    private sealed record Agent(Process Process, string Home) : IDisposable
    {
        public string LogFile => Path.Combine(Home, ".local", "share", "Melrolia", "print-agent.log");

        /// <summary>The key (or remembered server) that the agent keeps in HKCU, which Mono stores under ~/.mono/registry.</summary>
        public string? Key(string name = "Key")
        {
            var file = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "melrolia software solution",
                "melrolia school erp", "printagent", "values.xml");
            try { return XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value; }
            catch (IOException) { return null; }
            catch (System.Xml.XmlException) { return null; }
        }

        public void Dispose()
        {
            Process.Start("kill", ["-KILL", "--", "-" + Process.Id])!.WaitForExit();
            Process.WaitForExit();
            Process.Dispose();
            Directory.Delete(Home, true);
        }
    }
}
