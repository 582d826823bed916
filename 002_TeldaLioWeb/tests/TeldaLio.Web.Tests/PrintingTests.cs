using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using TeldaLio.Web.Services;

namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class PrintingTests(AppFixture app)
{
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0];

    [Fact]
    public async Task Print_agent_with_a_malformed_key_is_refused()
    {
        var client = app.NewClient();
        client.DefaultRequestHeaders.Add("X-Melrolia-Agent-Key", "short");
        var hello = await client.PostAsJsonAsync("/api/print-agent/hello", new
        {
            machineName = "PC-1", windowsUser = "office", agentVersion = "1.0", defaultPrinter = "Office",
            printers = new[] { new { name = "Office", isDefault = true, papers = new[] { "A4" }, color = false } },
        });
        Assert.Equal(HttpStatusCode.Unauthorized, hello.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/print-agent/jobs/next?wait=1")).StatusCode);
    }

    [Fact]
    public async Task Print_job_goes_from_pages_to_its_own_clients_agent_and_back()
    {
        var queue = app.Services.GetRequiredService<PrintJobQueue>();
        var request = new CreatePrintJobRequest("invoiceSale", "Invoice 7", "Office", "A4", 210, 297, "Landscape", 2, "color", 2, 150);
        Assert.Throws<ArgumentException>(() => queue.Create(1, 5, request with { Copies = 0 }));
        var job = queue.Create(clientId: 1, userId: 5, request);
        await Assert.ThrowsAsync<ArgumentException>(() => queue.PutPageAsync(job.Id, 5, 0, new MemoryStream("not a png"u8.ToArray())));
        await queue.PutPageAsync(job.Id, 5, 0, new MemoryStream(Png));
        Assert.Throws<InvalidOperationException>(() => queue.Submit(job.Id, 5));
        await queue.PutPageAsync(job.Id, 5, 1, new MemoryStream(Png));
        queue.Submit(job.Id, 5);
        Assert.Null(await queue.NextAsync(2, TimeSpan.FromMilliseconds(200), default));
        var taken = await queue.NextAsync(1, TimeSpan.FromSeconds(1), default);
        Assert.Equal(job.Id, taken!.Id);
        Assert.Equal(PrintJobStatus.Printing, queue.Get(job.Id, 5)!.Status);
        Assert.Null(queue.ReadPage(job.Id, 2, 0));
        Assert.Equal(Png, queue.ReadPage(job.Id, 1, 1));
        Assert.True(queue.Complete(job.Id, 1, ok: true, error: null));
        Assert.Equal(PrintJobStatus.Done, queue.Get(job.Id, 5)!.Status);
    }
}
