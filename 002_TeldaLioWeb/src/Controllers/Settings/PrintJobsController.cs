/*
 * Drives a print job through HTTP endpoints: Create binds a new job to the calling browser's
 * registered client, PutPage streams each page body into the queue by index, Submit marks the job
 * queued, and Status reports its progress. Each action first requires an authenticated caller and
 * passes that caller's user id to the queue together with the job id.
 */
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

// Print jobs: a JSON job description, then the page images one request
// each, then the submit that queues the job for the browser's client.
[ApiController]
[Route("api/print/jobs")]
public sealed class PrintJobsController : ControllerBase
{
    private readonly PrintJobQueue        _queue;
    private readonly PrinterRegistryService _registry;
    private readonly PermissionService    _permissions;

    public PrintJobsController( PrintJobQueue queue, PrinterRegistryService registry,
                                PermissionService permissions )
    {
        _queue       = queue;
        _registry    = registry;
        _permissions = permissions;
    }

    [HttpPost]
    public async Task<IActionResult> Create( [FromBody] CreatePrintJobRequest req )
    {
        _permissions.EnsureAuthenticated( HttpContext );
        // The client is looked up from the agent key header, so a job is tied to the browser
        // sending the request and not to an id supplied in the body.
        int? clientId = await _registry.ClientIdFromKeyAsync(
            Request.Headers[PrintSettingsController.AgentHeader].ToString() );
        if( clientId is null )
            return BadRequest( new { error = "This browser is not a registered print client." } );
        var client = await _registry.GetClientAsync( clientId.Value );
        // An unknown or offline client is refused before any job is created; the offline flag lets
        // the caller tell this case apart from an unregistered browser.
        if( client is null || !client.Online )
            return BadRequest( new { error = "The print client is not online.", offline = true } );

        var job = _queue.Create( clientId.Value, UserId(), req );
        return Ok( new { jobId = job.Id } );
    }

    [HttpPut( "{id:guid}/pages/{index:int}" )]
    [RequestSizeLimit( 8 * 1024 * 1024 + 64 * 1024 )]
    public async Task<IActionResult> PutPage( Guid id, int index )
    {
        _permissions.EnsureAuthenticated( HttpContext );
        await _queue.PutPageAsync( id, UserId(), index, Request.Body );
        return NoContent();
    }

    [HttpPost( "{id:guid}/submit" )]
    public IActionResult Submit( Guid id )
    {
        _permissions.EnsureAuthenticated( HttpContext );
        _queue.Submit( id, UserId() );
        // The reported status is the constant Queued, not a value read back from the job.
        return Ok( new { status = PrintJobStatus.Queued } );
    }

    [HttpGet( "{id:guid}" )]
    public IActionResult Status( Guid id )
    {
        _permissions.EnsureAuthenticated( HttpContext );
        // The user id is passed along with the job id, and a null result becomes a 404.
        var job = _queue.Get( id, UserId() );
        return job is null
            ? NotFound( new { error = "No such print job." } )
            : Ok( new
            {
                status      = job.Status,
                error       = job.Error,
                printerName = job.PrinterName,
                pageCount   = job.PageCount,
            } );
    }

    private int UserId() => _permissions.GetUserId( HttpContext );
}
