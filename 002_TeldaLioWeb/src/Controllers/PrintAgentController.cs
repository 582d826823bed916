/*
 * Serves the local print agent's long-polling protocol. Each call carries the agent key header.
 * Hello only checks the key's format before passing it and the agent's details to the registry,
 * and returns the client's identity and active flag. The other three endpoints turn the key into a
 * client id through the registry and answer 401 when none comes back. Next waits on the queue for
 * that client's next job, Page returns one page of a job as PNG bytes, and Result reports the
 * job's outcome to the queue.
 */
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers;

/// <summary>
/// Endpoints of the local print agent. Not browser-auth: identified by the agent key header.
/// Long-polled by each client PC for print jobs.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/print-agent")]
public sealed class PrintAgentController : ControllerBase
{
    public const string KeyHeader = "X-Melrolia-Agent-Key";
    private readonly PrinterRegistryService m_registry;
    private readonly PrintJobQueue m_queue;

    public PrintAgentController(PrinterRegistryService registry, PrintJobQueue queue)
    {
        m_registry = registry;
        m_queue = queue;
    }

    [HttpPost("hello")]
    public async Task<IActionResult> Hello([FromBody] AgentHello hello)
    {
        var key = Request.Headers[KeyHeader].ToString();
        // Only the key's shape is checked here; unlike the other endpoints, Hello does not look
        // the key up as a known client first.
        if (!PrinterRegistryService.IsWellFormedKey(key))
            return Unauthorized(new { error = "کلید ناقص است" });

        var info = await m_registry.HelloAsync(key, hello);
        return Ok(new { clientID = info.ClientID, displayName = info.DisplayName, isActive = info.IsActive });
    }

    [HttpGet("jobs/next")]
    public async Task<IActionResult> Next([FromQuery] int wait = 25)
    {
        var id = await ClientAsync();
        if (id == null) return Unauthorized(new { error = "کلید نامعتبر" });

        // The requested wait is held to 1–30 seconds, so wait=0 waits 1 s and wait=60 waits 30 s.
        // The request's abort token lets the queue stop waiting when the agent disconnects.
        var job = await m_queue.NextAsync(id.Value,
            TimeSpan.FromSeconds(Math.Clamp(wait, 1, 30)), HttpContext.RequestAborted);
        // 204 means no job arrived within the wait, and the agent is expected to poll again.
        if (job == null) return NoContent();

        return Ok(new
        {
            job.Id,
            job.Title,
            job.DocType,
            job.PrinterName,
            job.PaperName,
            job.WidthMm,
            job.HeightMm,
            job.Orientation,
            job.Copies,
            job.ColorMode,
            job.PageCount,
            job.Dpi,
            job.ShowDialog
        });
    }

    [HttpGet("jobs/{id:guid}/pages/{index:int}")]
    public async Task<IActionResult> Page(Guid id, int index)
    {
        var client = await ClientAsync();
        if (client == null) return Unauthorized();

        // ReadPage receives both the job id and the caller's client id. A null result becomes 404.
        var data = m_queue.ReadPage(id, client.Value, index);
        return data == null ? NotFound() : File(data, Constants.PngContentType);
    }

    [HttpPost("jobs/{id:guid}/result")]
    public async Task<IActionResult> Result(Guid id, [FromBody] ResultRequest req)
    {
        var client = await ClientAsync();
        if (client == null) return Unauthorized();
        // A false result from Complete is reported as 404.
        return m_queue.Complete(id, client.Value, req.Ok, req.Error) ? Ok() : NotFound();
    }

    /// <summary>
    /// A missing header gives an empty string rather than null, and that string goes to the
    /// registry.
    /// </summary>
    private Task<int?> ClientAsync()
        => m_registry.ClientIdFromKeyAsync(Request.Headers[KeyHeader].ToString());

    public sealed record ResultRequest(bool Ok, string? Error);
}
