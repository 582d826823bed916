/*
 * Serves HTTP endpoints that read, resolve, save, reset and copy print settings at system, user
 * and client scope, and that create and delete custom profiles. The scope text in the query goes
 * one of two ways. For reads, ScopeForReadAsync turns it into a nullable (user, client) pair. For
 * writes, ScopeForWriteAsync turns it into a PrintScope target and checks the edit permission for
 * that scope. The write actions then call PrintSettingsService.ResolveAsync again, so the response
 * is the profile that now applies. A client (device) id comes from an explicit clientId or from
 * the agent header, looked up through PrinterRegistryService.
 */
using System.Linq;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

[ApiController]
[Route("api/print-settings")]
public sealed class PrintSettingsController : ControllerBase
{
    private readonly PrintSettingsService _printSettingsService;
    private readonly PrinterRegistryService _registry;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Permission form for the admin print-settings screen; it gates system-scope edits, the saved
    /// list, installed printers and custom-profile create and delete.
    /// </summary>
    private const string FormName = "PrintSettings";
    /// <summary>
    /// Header whose text CurrentClientAsync hands to ClientIdFromKeyAsync to find the calling
    /// device when no clientId is supplied.
    /// </summary>
    public const string AgentHeader = "X-Melrolia-Agent";

    public PrintSettingsController(PrintSettingsService printSettingsService, PrinterRegistryService registry, PermissionService permissions)
    {
        _printSettingsService = printSettingsService;
        _registry = registry;
        _permissions = permissions;
    }

    /// <summary>
    /// Returns the caller's permissions for the admin, client, user and system forms together, in a
    /// single response object.
    /// </summary>
    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var uid = CurrentUserId();
        var admin = await _permissions.GetPermissionsAsync(uid, FormName);
        var client = await _permissions.GetPermissionsAsync(uid, PermissionService.FormPrintSettingsClient);
        var user = await _permissions.GetPermissionsAsync(uid, PermissionService.FormPrintSettingsUser);
        var system = await _permissions.GetPermissionsAsync(uid, PermissionService.FormPrintSettingsSystem);
        return Ok(new { admin, client, user, system });
    }

    /// <summary>
    /// Built-in documents come first, then one entry for each active custom profile whose key
    /// FindDocAsync resolves; inactive profiles and keys that resolve to null are left out.
    /// </summary>
    [HttpGet("catalog")]
    public async Task<IActionResult> GetCatalog()
    {
        _permissions.EnsureAuthenticated(HttpContext);
        var custom = await _printSettingsService.GetCustomProfilesAsync();
        // ToList builds a new list, so appending custom documents leaves PrintDocumentCatalog.All
        // unchanged.
        var docs = PrintDocumentCatalog.All.ToList();
        foreach (var profile in custom.Where(c => c.IsActive))
        {
            var doc = await _printSettingsService.FindDocAsync(profile.ProfileKey);
            if (doc is not null) docs.Add(doc);
        }
        // categories and documentOrder carry the same category projection sorted by Order, and
        // groupCategory repeats category; isCustomProfile matches keys case-insensitively against
        // every custom profile, inactive ones included.
        return Ok(new
        {
            categories = PrintDocumentCatalog.Categories.OrderBy(c => c.Order).Select(c => new { key = c.Key, title = c.Title, icon = c.Icon }),
            documentOrder = PrintDocumentCatalog.Categories.OrderBy(c => c.Order).Select(c => new { key = c.Key, title = c.Title, icon = c.Icon }),
            documents = docs.Select(d => new
            {
                key = d.Key,
                parent = d.Parent,
                category = d.Category,
                groupCategory = d.Category,
                label = d.Label,
                labelEn = d.LabelEn,
                feature = d.Feature,
                defaultColor = d.DefaultColor,
                hasTotals = d.HasTotals,
                hasPaymentType = d.HasPaymentType,
                defaultPrintMode = d.DefaultPrintMode,
                isCustomizable = d.IsCustomizable,
                isCustomProfile = custom.Any(c => string.Equals(c.ProfileKey, d.Key, StringComparison.OrdinalIgnoreCase)),
                templates = d.Templates.Select(t => new
                {
                    key = t.Key,
                    label = t.Label,
                    paper = t.Paper,
                    supportedPapers = t.SupportedPapers,
                    orientation = t.Orientation,
                    printerType = t.PrinterType,
                    hasBack = t.HasBack,
                    parts = t.Parts.Select(p => new { key = p.Key, label = p.Label, @default = p.Default })
                }),
                templateOrder = d.Templates.Select(t => new { key = t.Key, label = t.Label, paper = t.Paper })
            }),
            printerTypes = PrintDocumentCatalog.PrinterTypes.Titles.Select(t => new { key = t.Key, title = t.Value }),
            paperSizes = PrintDocumentCatalog.Papers.Select(p => new { key = p.Key, width = p.Value.Item1, height = p.Value.Item2 }),
            totalsFields = PrintDocumentCatalog.TotalsFields.Select(f => new { key = f.Item1, title = f.Item2 })
        });
    }

    [HttpGet("resolve")]
    public async Task<IActionResult> Resolve([FromQuery] string docType, [FromQuery] string scope, [FromQuery] int? clientId)
    {
        _permissions.EnsureAuthenticated(HttpContext);
        // ResolveAsync receives null for whichever of user or client the scope leaves out.
        var (user, client) = await ScopeForReadAsync(scope, clientId);
        var profile = await _printSettingsService.ResolveAsync(user, client, docType);
        return Ok(profile);
    }

    /// <summary>
    /// Works like Resolve, then also picks a printer for the resolved profile.
    /// </summary>
    [HttpGet("effective")]
    public async Task<IActionResult> Effective([FromQuery] string docType, [FromQuery] string scope, [FromQuery] int? clientId)
    {
        _permissions.EnsureAuthenticated(HttpContext);
        var (user, client) = await ScopeForReadAsync(scope, clientId);
        var profile = await _printSettingsService.ResolveAsync(user, client, docType);
        // Candidate order is the document type, then Parent, then SourceDocument unless already
        // listed; e.g. DocumentType "A", Parent "B", SourceDocument "A" gives ["A", "B"].
        var candidates = new List<string> { profile.DocumentType };
        if (profile.Parent is not null) candidates.Add(profile.Parent);
        if (profile.SourceDocument is not null && !candidates.Contains(profile.SourceDocument))
            candidates.Add(profile.SourceDocument);
        // For system or client scope user is null, so the registry receives 0 as the user id.
        var printer = await _registry.ResolveAsync(profile.DocumentType, candidates, profile.PrinterType, user ?? 0, client);
        // Client details are fetched only for a positive client id; otherwise the response's
        // client field is null.
        var clientInfo = client is > 0 ? await _registry.GetClientAsync(client.Value) : null;
        return Ok(new
        {
            profile,
            printer,
            client = clientInfo is null ? null : new { clientId = clientInfo.ClientID, displayName = clientInfo.DisplayName, machineName = clientInfo.MachineName, online = clientInfo.Online }
        });
    }

    [HttpGet("brand")]
    public async Task<IActionResult> GetBrand()
    {
        _permissions.EnsureAuthenticated(HttpContext);
        var brand = await _printSettingsService.GetBrandAsync();
        return Ok(brand);
    }

    /// <summary>
    /// Needs ColumnCanEdit on the admin form; checkEdit is false, so the per-scope edit check is
    /// skipped and only the scope is mapped. Returns just the document types that have a saved row
    /// at that target.
    /// </summary>
    [HttpGet("saved")]
    public async Task<IActionResult> GetSaved([FromQuery] string scope, [FromQuery] int? clientId)
    {
        await EnsureAsync(FormName, PermissionService.ColumnCanEdit);
        var target = await ScopeForWriteAsync(scope, clientId, checkEdit: false);
        var rows = await _printSettingsService.GetSavedAsync(target);
        return Ok(rows.Select(r => r.DocumentType));
    }

    [HttpGet("installed-printers")]
    public async Task<IActionResult> GetInstalledPrinters()
    {
        // Same permission gate as the saved list.
        await EnsureAsync(FormName, PermissionService.ColumnCanEdit);
        return Ok(_printSettingsService.GetInstalledPrinters());
    }

    [HttpPost]
    public async Task<IActionResult> Save([FromBody] SavePrintSettingRequest request, [FromQuery] string scope, [FromQuery] int? clientId)
    {
        // ScopeForWriteAsync runs the scope's edit check before SaveAsync, so a refused permission
        // stops before anything is written.
        var target = await ScopeForWriteAsync(scope, clientId, checkEdit: true);
        await _printSettingsService.SaveAsync(target, request);
        // A key of zero or less becomes null, so that side is left out when resolving the profile
        // returned to the caller.
        var profile = await _printSettingsService.ResolveAsync(
            target.UserKey > 0 ? target.UserKey : null,
            target.ClientKey > 0 ? target.ClientKey : null,
            request.DocumentType);
        return Ok(profile);
    }

    /// <summary>
    /// Removes the saved setting for docType at the target scope and returns the profile resolved
    /// afterwards.
    /// </summary>
    [HttpDelete]
    public async Task<IActionResult> Reset([FromQuery] string docType, [FromQuery] string scope, [FromQuery] int? clientId)
    {
        var target = await ScopeForWriteAsync(scope, clientId, checkEdit: true);
        await _printSettingsService.ResetAsync(target, docType);
        var profile = await _printSettingsService.ResolveAsync(
            target.UserKey > 0 ? target.UserKey : null,
            target.ClientKey > 0 ? target.ClientKey : null,
            docType);
        return Ok(profile);
    }

    [HttpPost("copy")]
    public async Task<IActionResult> Copy([FromBody] CopyRequest req)
    {
        // The source scope only goes through the read mapping, while the destination needs edit
        // permission for its scope.
        var (fu, fc) = await ScopeForReadAsync(req.FromScope, req.FromClientId);
        var to = await ScopeForWriteAsync(req.ToScope, req.ToClientId, checkEdit: true);
        await _printSettingsService.CopyAsync(fu, fc, req.FromDoc, to, req.ToDoc);
        var profile = await _printSettingsService.ResolveAsync(
            to.UserKey > 0 ? to.UserKey : null,
            to.ClientKey > 0 ? to.ClientKey : null,
            req.ToDoc);
        return Ok(profile);
    }

    [HttpPost("custom-profiles")]
    public async Task<IActionResult> CreateCustom([FromBody] CreateCustomRequest req)
    {
        // Creation needs ColumnSave on the admin form.
        await EnsureAsync(FormName, PermissionService.ColumnSave);
        var created = await _printSettingsService.CreateCustomProfileAsync(req.BaseDocType, req.NameAr, CurrentUserId());
        // Seeds the new profile by copying the base document's settings, read with null user and
        // client, into system scope under the new key.
        await _printSettingsService.CopyAsync(null, null, req.BaseDocType, PrintScope.System, created.ProfileKey);
        return Ok(created);
    }

    [HttpDelete("custom-profiles/{key}")]
    public async Task<IActionResult> DeleteCustom(string key)
    {
        await EnsureAsync(FormName, PermissionService.ColumnDelete);
        // Keys known to the built-in catalog are refused with 400, so only custom profiles reach
        // DeleteCustomProfileAsync.
        if (PrintDocumentCatalog.Find(key) is not null)
            return BadRequest(new { error = "لا يمكن حذف تقرير أساسي" });
        await _printSettingsService.DeleteCustomProfileAsync(key);
        return Ok(new { deleted = key });
    }

    private Task<int?> CurrentClientAsync()
        => _registry.ClientIdFromKeyAsync(Request.Headers[AgentHeader].ToString());

    /// <summary>
    /// "system" gives (null, null); "user" gives (current user, null); "client" uses a positive
    /// clientId, else the header device. Any other value, null included, falls to the discard and
    /// gives both the current user and the header device.
    /// </summary>
    private async Task<(int? user, int? client)> ScopeForReadAsync(string scope, int? clientId)
        => scope switch
        {
            PrintScope.SchemaSystem => (null, null),
            PrintScope.SchemaUser => (CurrentUserId(), null),
            PrintScope.SchemaClient => (null, clientId is > 0 ? clientId : await CurrentClientAsync()),
            _ => (CurrentUserId(), await CurrentClientAsync())
        };

    /// <summary>
    /// An unrecognised scope writes at user scope. With checkEdit false no permission is checked,
    /// only the target is built.
    /// </summary>
    private async Task<PrintScope> ScopeForWriteAsync(string scope, int? clientId, bool checkEdit)
    {
        return scope switch
        {
            PrintScope.SchemaSystem => await System(),
            PrintScope.SchemaClient => await Client(),
            _ => await User()
        };

        async Task<PrintScope> System()
        {
            // System scope edits are checked against the admin form rather than a system-specific
            // form.
            if (checkEdit) await EnsureAsync(FormName, PermissionService.ColumnEdit);
            return PrintScope.System;
        }

        async Task<PrintScope> User()
        {
            if (checkEdit) await EnsureAsync(PermissionService.FormPrintSettingsUser, PermissionService.ColumnEdit);
            return PrintScope.ForUser(CurrentUserId());
        }

        async Task<PrintScope> Client()
        {
            if (checkEdit) await EnsureAsync(PermissionService.FormPrintSettingsClient, PermissionService.ColumnEdit);
            // An explicit positive clientId wins over the header; e.g. clientId 0 or null falls
            // back to CurrentClientAsync.
            var id = clientId is > 0 ? clientId : await CurrentClientAsync();
            // Throws ArgumentException when neither source yields a positive id.
            if (id is not > 0) throw new ArgumentException("تعذر تحديد الجهاز نهائيا.");
            // Registration is checked only for an explicitly supplied id; an id taken from the
            // header is used as returned.
            if (clientId is > 0 && await _registry.GetClientAsync(clientId.Value) is null)
                throw new ArgumentException("الجهاز غير مسجل.");
            return PrintScope.ForClient(id.Value);
        }
    }

    /// <summary>
    /// The user id comes from PermissionService reading the current HttpContext.
    /// </summary>
    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
    /// <summary>
    /// Every permission check runs for the current user on the given form and column.
    /// </summary>
    private Task EnsureAsync(string form, string col) => _permissions.EnsureAsync(CurrentUserId(), form, col);

    /// <summary>
    /// Body for Copy: a source document and scope, and a destination document and scope, each with
    /// an optional client id.
    /// </summary>
    public sealed record CopyRequest(string FromDoc, string FromScope, int? FromClientId, string ToDoc, string ToScope, int? ToClientId);
    /// <summary>
    /// Body for CreateCustom: the base document type the new profile copies from, and its name.
    /// </summary>
    public sealed record CreateCustomRequest(string BaseDocType, string NameAr);
}
