/*
 * Exposes the print registry over HTTP: which client the calling browser is, administration of
 * clients and logical printers, and printer assignments per scope. Client and printer
 * administration is checked per action against the PrintPrinters form, while listing printers
 * needs only authentication. Assignment reads and writes go through ScopeAsync, which checks the
 * permission for the scope and resolves the id the assignment is keyed by; the registry is then
 * called with that scope and id pair.
 */
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

[ApiController]
[Route("api/print")]
public sealed class PrintersController : ControllerBase
{
    private readonly PrinterRegistryService _registry;
    private readonly PermissionService      _permissions;
    /// <summary>
    /// Permission form for client and printer administration; the second argument of each check
    /// names the right the action needs.
    /// </summary>
    private const string RegistryForm = "PrintPrinters";

    public PrintersController( PrinterRegistryService registry, PermissionService permissions )
    {
        _registry    = registry;
        _permissions = permissions;
    }

    // GET /api/print/clients/current — which registered client this browser belongs to, if any.
    [HttpGet( "clients/current" )]
    public async Task<IActionResult> CurrentClient()
    {
        _permissions.EnsureAuthenticated( HttpContext );
        int? id   = await _registry.ClientIdFromKeyAsync( Request.Headers[PrintSettingsController.AgentHeader].ToString() );
        // A browser whose key maps to no client gets a normal 200 with registered false, not an
        // error.
        if( id is null ) return Ok( new { registered = false } );
        var client = await _registry.GetClientAsync( id.Value );
        // registered is also false when the key resolves to an id but no client record comes back.
        return Ok( new { registered = client != null, client } );
    }

    // ----- Registry administration --------------------------------------

    [HttpGet( "clients" )]
    public async Task<IActionResult> Clients()
    {
        await EnsureAsync( RegistryForm, "AllowRead" );
        var list = await _registry.ListClientsAsync();
        return Ok( list );
    }

    [HttpPut( "clients/{id:int}" )]
    public async Task<IActionResult> UpdateClient( int id, [FromBody] UpdateClientRequest req )
    {
        await EnsureAsync( RegistryForm, "InsertOrUpdate" );
        await _registry.UpdateClientAsync( id, req.DisplayName, req.IsActive );
        // The client is read back after the update so the response shows the stored state.
        var client = await _registry.GetClientAsync( id );
        return Ok( client );
    }

    [HttpDelete( "clients/{id:int}" )]
    public async Task<IActionResult> DeleteClient( int id )
    {
        await EnsureAsync( RegistryForm, "Delete" );
        await _registry.DeleteClientAsync( id );
        return Ok( new { id } );
    }

    [HttpGet( "printers" )]
    public async Task<IActionResult> Printers()
    {
        // Any authenticated user may read the logical printer list.
        _permissions.EnsureAuthenticated( HttpContext );
        var list = await _registry.ListPrintersAsync();
        return Ok( list );
    }

    [HttpPost( "printers" )]
    public async Task<IActionResult> SavePrinter( [FromBody] SavePrinterRequest req )
    {
        // A positive PrinterID edits an existing printer and needs InsertOrUpdate; zero or less
        // creates one and needs New.
        await EnsureAsync( RegistryForm, req.PrinterID > 0 ? "InsertOrUpdate" : "New" );
        int id = await _registry.SavePrinterAsync( req, CurrentUserId() );
        return Ok( new { printerId = id } );
    }

    [HttpDelete( "printers/{id:int}" )]
    public async Task<IActionResult> DeletePrinter( int id )
    {
        await EnsureAsync( RegistryForm, "Delete" );
        await _registry.DeletePrinterAsync( id );
        return Ok( new { id } );
    }

    // ----- Assignments ---------------------------------------------------

    [HttpGet( "assignments" )]
    public async Task<IActionResult> Assignments( [FromQuery] string scope, [FromQuery] int? clientId )
    {
        var (type, id) = await ScopeAsync( scope, clientId, write: false );
        var list = await _registry.ListAssignmentsAsync( type, id );
        return Ok( list );
    }

    [HttpPut( "assignments" )]
    public async Task<IActionResult> Assign( [FromBody] AssignRequest req )
    {
        var (type, id) = await ScopeAsync( req.Scope, req.ClientId, write: true );
        // A positive PrinterID sets the assignment for TargetKey, while null, zero or negative
        // clears it; either way the refreshed list for the scope is returned.
        if( req.PrinterID is > 0 )
            await _registry.SetAssignmentAsync( type, id, req.TargetKey, req.PrinterID.Value, CurrentUserId() );
        else
            await _registry.ClearAssignmentAsync( type, id, req.TargetKey );
        var list = await _registry.ListAssignmentsAsync( type, id );
        return Ok( list );
    }

    // Scope → (scope type, assigned id), with the caller's precedence
    // permission checked. Global scope has no id, client scope is keyed by
    // the given or the calling browser's client, any other scope by the
    // current user.
    private async Task<(string scope, int id)> ScopeAsync( string? scope, int? clientId, bool write )
    {
        // An unrecognised scope becomes an ArgumentException before any permission check runs.
        string type = PrinterRegistryService.NormalizeScope( scope )
            ?? throw new ArgumentException( "invalid scope" );

        if( type == PrinterRegistryService.ScopeGlobal )
        {
            await EnsureAsync( "PrintAssign", write ? "InsertOrUpdate" : "AllowRead" );
            // Global assignments are stored under id 0.
            return (type, 0);
        }

        if( type == PrinterRegistryService.ScopeClient )
        {
            // Reads need PrintAssign even for the browser's own client; writes are checked further
            // down, once the target client is known.
            if( !write )
                await EnsureAsync( "PrintAssign", "AllowRead" );
            int? own      = await _registry.ClientIdFromKeyAsync( Request.Headers[PrintSettingsController.AgentHeader].ToString() );
            // A positive clientId from the caller overrides the browser's own client.
            int? resolved = clientId is > 0 ? clientId : own;
            if( write )
                await EnsureAsync( resolved is > 0 && resolved == own ? "PrintMine" : "PrintAssign", "InsertOrUpdate" );
            if( resolved is null or <= 0 )
                throw new ArgumentException( "this browser is not a registered print client — pass clientId" );
            return (type, resolved.Value);
        }

        // Every other normalised scope is treated as personal, keyed by the current user and
        // checked against PrintPersonal.
        await EnsureAsync( "PrintPersonal", write ? "InsertOrUpdate" : "AllowRead" );
        return (type, CurrentUserId());
    }

    private int CurrentUserId() => _permissions.GetUserId( HttpContext );

    /// <summary>
    /// Each form check runs for the current user's id.
    /// </summary>
    private Task EnsureAsync( string form, string col )
        => _permissions.EnsureAsync( CurrentUserId(), form, col );

    public sealed record UpdateClientRequest( string DisplayName, bool IsActive );
    public sealed record AssignRequest( string? Scope, int? ClientId, string TargetKey, int? PrinterID );
}
