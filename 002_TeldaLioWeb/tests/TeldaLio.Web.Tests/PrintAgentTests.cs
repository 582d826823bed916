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

    private static Agent StartAgent(string server)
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
        var start = new ProcessStartInfo("xvfb-run",
            ["-a", "mono", Path.Combine(project, "bin", "Debug", "net48", "ValroDor.exe"), "--agent", "--server=" + server])
        { RedirectStandardError = true };
        start.Environment["HOME"] = home;
        start.Environment.Remove("XDG_DATA_HOME");
        return new Agent(Process.Start(start)!, home);
    }

    private sealed record Agent(Process Process, string Home) : IDisposable
    {
        public string LogFile => Path.Combine(Home, ".local", "share", "Melrolia", "print-agent.log");

        /// <summary>The key that the agent keeps in HKCU, which Mono stores under ~/.mono/registry.</summary>
        public string? Key()
        {
            var file = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "melrolia software solution",
                "melrolia school erp", "printagent", "values.xml");
            try { return XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == "Key")?.Value; }
            catch (IOException) { return null; }
            catch (System.Xml.XmlException) { return null; }
        }

        public void Dispose()
        {
            Process.Kill(entireProcessTree: true);
            Process.WaitForExit();
            Process.Dispose();
            Directory.Delete(Home, true);
        }
    }
}
