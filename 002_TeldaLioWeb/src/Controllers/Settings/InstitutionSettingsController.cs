/*
 * Serves the institution settings HTTP API under api/settings: money format, institution summary
 * and school settings, company info and branding, branding asset files, the institution-type
 * registry and the runtime institution context. Each action first checks access through
 * PermissionService, either plain authentication or a permission key paired with a scope. It then
 * calls InstitutionSettingsService, MoneyFormatService, InstitutionContextService or
 * BrandingAssetsService and reshapes the result into the JSON the frontend reads. Setting lists
 * are passed through one shared filter that hides fee-only entries while the education fees
 * feature is off. An applied money-format save also marks the DashboardCache stale.
 */
using TeldaLio.Web.Constants;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Institutions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

[ApiController]
[Route("api/settings")]
public sealed class InstitutionSettingsController : ControllerBase
{
    /// <summary>
    /// The services here come from constructor injection; BrandingAssetsService is instead injected
    /// per action through FromServices, so only the asset actions resolve it.
    /// </summary>
    private readonly InstitutionSettingsService settingsService;
    private readonly PermissionService permissions;
    private readonly InstitutionContextService contextService;
    private readonly Services.Settings.MoneyFormatService moneyFormat;
    /// <summary>
    /// Used only to mark the dashboard stale after a money-format save is applied.
    /// </summary>
    private readonly DashboardCache dashboard;

    public InstitutionSettingsController(
        InstitutionSettingsService settingsService,
        PermissionService permissions,
        InstitutionContextService contextService,
        Services.Settings.MoneyFormatService moneyFormat,
        DashboardCache dashboard)
    {
        this.settingsService = settingsService;
        this.permissions = permissions;
        this.contextService = contextService;
        this.moneyFormat = moneyFormat;
        this.dashboard = dashboard;
    }

    /// <summary>Money/date/number display preferences.</summary>
    [HttpGet("money-format")]
    public async Task<IActionResult> GetMoneyFormat()
    {
        // Reading formats needs only a signed-in user, with no permission key, because every
        // screen that shows amounts or dates reads it.
        permissions.EnsureAuthenticated(HttpContext);
        var info = await moneyFormat.GetAsync();
        return Ok(info);
    }

    /// <summary>A save that is not applied returns Conflict with the result.</summary>
    [HttpPut("money-format")]
    public async Task<IActionResult> SaveMoneyFormat(
        [FromBody] Services.Settings.SaveMoneyFormatRequest? req)
    {
        // The permission check runs before the body is touched; a null req is passed through to
        // SaveAsync as it is.
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), PermissionKeys.SettingsWrite, PermissionKeys.Scopes.AdminWrite);
        var result = await moneyFormat.SaveAsync(req);
        // Only a result with Saved set marks the dashboard stale; a rejected save answers 409 with
        // the same result body and leaves the cache as it was.
        if (result.Saved) dashboard.MarkStale();
        return result.Saved ? Ok(result) : Conflict(result);
    }

    [HttpGet("institution")]
    public async Task<IActionResult> GetSummary([FromQuery] string? group)
    {
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), PermissionKeys.SettingsRead, PermissionKeys.Scopes.Admin);

        var summary = await settingsService.GetSummaryAsync(group);
        var settings = await WithoutInapplicableAsync(summary.Settings);
        // The summary is a record, so the with expression copies every other field and swaps in
        // only the filtered Settings list.
        return Ok(summary with { Settings = settings });
    }

    /// <summary>
    /// Returns the input list itself when EducationFees is enabled; otherwise builds a new list
    /// without the items SettingCatalog.IsFeeOnly matches by key and group, so with the feature
    /// off, three items of which one is fee-only come back as two.
    /// </summary>
    private async Task<IReadOnlyList<SchoolSettingListItem>> WithoutInapplicableAsync(
        IReadOnlyList<SchoolSettingListItem> settings)
    {
        if (await contextService.IsFeatureEnabledAsync(FeatureNames.EducationFees)) return settings;
        return settings.Where(s =>
            !Services.Settings.SettingCatalog.IsFeeOnly(s.SettingKey, s.SettingGroup)).ToList();
    }

    [HttpGet("institution/profile")]
    public async Task<IActionResult> GetProfile()
    {
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), PermissionKeys.SettingsRead, PermissionKeys.Scopes.Admin);
        var profile = await settingsService.GetProfileAsync();
        // A missing profile yields 404 with an Arabic message rather than an empty 200.
        return profile is null ? NotFound(new { message = "لم يتم العثور على بيانات المدرسة" }) : Ok(profile);
    }

    /// <summary>Branding subset for the login page: empty name and logo fall back
    /// to the platform defaults.</summary>
    [HttpGet("branding")]
    public async Task<IActionResult> GetBranding()
    {
        // info may be null. A null, empty or whitespace-only name or logo falls back to the
        // branding constants, so a CompanyName of "  " is sent as CompanyNameDefault. The info!
        // dereference is reached only after IsNullOrWhiteSpace has shown the value exists.
        var info = await settingsService.GetExtendedCompanyInfoAsync();
        return Ok(new
        {
            companyName = string.IsNullOrWhiteSpace(info?.CompanyName)
                ? BrandingConstants.CompanyNameDefault : info!.CompanyName,
            logoUrl = string.IsNullOrWhiteSpace(info?.LogoUrl)
                ? BrandingConstants.LogoFallback : info!.LogoUrl,
            directorName = info?.DirectorName,
            phone = info?.Phone,
            address = info?.Address,
            printFooterAr = info?.PrintFooterAr,
            institutionType = InstitutionProfileRegistry.Normalize(info?.InstitutionType),
        });
    }

    [HttpGet("company-info")]
    public async Task<IActionResult> GetCompanyInfo()
    {
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), PermissionKeys.CompanyInfo, PermissionKeys.Scopes.Admin);
        var info = await settingsService.GetExtendedCompanyInfoAsync();
        // When nothing is stored, a placeholder record is returned with 0 as its first value, the
        // default company name and the SimpleSchool type. The client therefore always receives the
        // same shape.
        return Ok(info ?? new ExtendedCompanyInfo(
            0, string.Empty, null, string.Empty, string.Empty, string.Empty,
            null, null, null, null, null, null, null, BrandingConstants.CompanyNameDefault, null, null,
            null, null, null, InstitutionTypes.SimpleSchool, null, null, null, null, null, null, null));
    }

    [HttpPut("company-info")]
    public async Task<IActionResult> SaveCompanyInfo([FromBody] SaveCompanyInfoRequest request)
    {
        var userId = permissions.GetUserId(HttpContext);
        await permissions.EnsureAsync(userId, PermissionKeys.CompanyInfo, PermissionKeys.Scopes.AdminWrite);
        // The caller's id goes to the service along with the request, and the service's returned
        // record is sent back.
        var saved = await settingsService.SaveExtendedCompanyInfoAsync(request, userId);
        return Ok(saved);
    }

    /// <summary>Logo bytes (manager/admin preview).</summary>
    [HttpGet("logo")]
    public Task<IActionResult> GetLogo([FromServices] BrandingAssetsService assets) => GetAsset("logo", assets);

    /// <summary>Upload the logo as a form file.</summary>
    [HttpPost("logo")]
    [RequestSizeLimit(1 * 1024 * 1024 + 64 * 1024)]
    public async Task<IActionResult> UploadLogo(IFormFile? file, [FromServices] BrandingAssetsService assets)
    {
        var userId = permissions.GetUserId(HttpContext);
        await permissions.EnsureAsync(userId, PermissionKeys.CompanyInfo, PermissionKeys.Scopes.AdminWrite);
        // A missing or zero-length file returns 400 before anything is read.
        if (file is null || file.Length == 0) return BadRequest(new { message = "لا يوجد ملف" });
        using var ms = new MemoryStream();
        // The whole upload is buffered in memory, and its bytes are handed to the asset service,
        // which returns the URL echoed to the client.
        await file.CopyToAsync(ms);
        var url = await assets.SaveAsync("logo", ms.ToArray(), userId);
        return Ok(new { url });
    }

    [HttpDelete("logo")]
    public async Task<IActionResult> RemoveLogo([FromServices] BrandingAssetsService assets)
    {
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), PermissionKeys.CompanyInfo, PermissionKeys.Scopes.AdminWrite);
        await assets.RemoveAsync("logo");
        // An explicit null url tells the client the logo is gone.
        return Ok(new { url = (string?)null });
    }

    /// <summary>Authenticated branding-asset catalogue.</summary>
    [HttpGet("branding-assets")]
    public async Task<IActionResult> ListAssets([FromServices] BrandingAssetsService assets)
    {
        permissions.EnsureAuthenticated(HttpContext); // content consumer, NOT management
        var all = await assets.ListAsync();
        return Ok(all);
    }

    [HttpGet("branding-assets/{key}")]
    public async Task<IActionResult> GetAsset(string key, [FromServices] BrandingAssetsService assets)
    {
        permissions.EnsureAuthenticated(HttpContext);
        // The row is a nullable tuple: its first item is the file body and its second the content
        // type given to File.
        var row = await assets.GetAsync(key);
        if (row is null) return NotFound(new { message = "غير موجود" });
        // Clients and proxies may reuse the asset for 300 seconds (five minutes).
        Response.Headers.CacheControl = "public, max-age=300";
        Response.Headers["X-Melrolia-Asset-Key"] = "branding-asset";
        return File(row.Value.Item1, row.Value.Item2);
    }

    [HttpPost("branding-assets/{key}")]
    [RequestSizeLimit(1 * 1024 * 1024 + 64 * 1024)]
    public async Task<IActionResult> UploadAsset(string key, IFormFile? file, [FromServices] BrandingAssetsService assets)
    {
        var userId = permissions.GetUserId(HttpContext);
        await permissions.EnsureAsync(userId, PermissionKeys.CompanyInfo, PermissionKeys.Scopes.AdminWrite);
        // The key is validated after permission but before the file checks, so an unknown key
        // yields this error even when no file was sent.
        if (!BrandingAssetsService.IsKnown(key)) return BadRequest(new { message = "مفتاح البراند غير معروف" });
        if (file is null || file.Length == 0) return BadRequest(new { message = "لا يوجد ملف" });
        // The cap is 1,048,576 bytes, so a file of 1,048,577 bytes is rejected here even though it
        // fits within the request limit above.
        if (file.Length > 1 * 1024 * 1024) return BadRequest(new { message = "الحجم يتجاوز 1 مب" });
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        var url = await assets.SaveAsync(key, ms.ToArray(), userId);
        return Ok(new { key, url });
    }

    [HttpDelete("branding-assets/{key}")]
    public async Task<IActionResult> RemoveAsset(string key, [FromServices] BrandingAssetsService assets)
    {
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), PermissionKeys.CompanyInfo, PermissionKeys.Scopes.AdminWrite);
        // The same known-key rule as upload applies, so removal of an unknown key returns 400
        // without calling the service.
        if (!BrandingAssetsService.IsKnown(key)) return BadRequest(new { message = "مفتاح البراند غير معروف" });
        await assets.RemoveAsync(key);
        return Ok(new { key, url = (string?)null });
    }

    [HttpGet("institution/school-settings")]
    public async Task<IActionResult> GetSchoolSettings([FromQuery] string? group)
    {
        await permissions.EnsureAsync(permissions.GetUserId(HttpContext), PermissionKeys.SettingsRead, PermissionKeys.Scopes.Admin);
        // Uses the same fee-only filter as the summary, so both endpoints hide the same entries.
        var settings = await WithoutInapplicableAsync(await settingsService.GetSchoolSettingsAsync(group));
        return Ok(settings);
    }

    [HttpPut("institution/school-settings")]
    public async Task<IActionResult> SaveSchoolSetting([FromBody] SaveSchoolSettingRequest request)
    {
        var userId = permissions.GetUserId(HttpContext);
        await permissions.EnsureAsync(userId, PermissionKeys.SettingsWrite, PermissionKeys.Scopes.AdminWrite);
        var updated = await settingsService.SaveSchoolSettingAsync(request, userId);
        return Ok(updated);
    }

    /// <summary>Institution-type registry exposed to the frontend.
    /// Anonymous on purpose: it is a static, non-sensitive definition and the
    /// Institution wizard must render it BEFORE the first admin is even logged in.</summary>
    [AllowAnonymous]
    [HttpGet("institution-profiles")]
    public async Task<IActionResult> GetInstitutionProfiles()
    {
        // A dictionary from grade code to stored grade name. Filtering with ContainsKey before the
        // indexer means a listed code with no stored name is dropped instead of throwing: a level
        // listing three codes with only two stored shows two grades. Every grade is offered with
        // numPerSec fixed at 2.
        var gradeNames = await settingsService.GetGradeNamesByCodeAsync();
        // Only grade codes that actually exist are listed.
        var schoolLevels = SchoolLevels.All.Select(l => new
        {
            key = l.Key, titleAr = l.TitleAr, descriptionAr = l.DescriptionAr,
            grades = l.GradeCodes.Where(gradeNames.ContainsKey)
                      .Select(code => new { code, name = gradeNames[code], numPerSec = 2 }),
        }).ToArray();
        // The grade picker is built once and attached only to the SimpleSchool profile; every
        // other profile gets null.
        return Ok(InstitutionProfileRegistry.All.Select(p => new
        {
            // Concrete grade picker only for the simple school type.
            schoolLevels = p.Key == InstitutionTypes.SimpleSchool ? schoolLevels : null,
            key = p.Key,
            titleAr = p.TitleAr,
            icon = p.Icon,
            descriptionAr = p.DescriptionAr,
            // Arabic vocabulary for the wizard summary.
            vocab = new
            {
                student = p.Wizard.Terms.Student,
                students = p.Wizard.Terms.Students,
                groupClass = p.Wizard.Terms.Class,
                section = p.Wizard.Terms.Section,
                year = p.Wizard.Terms.Year,
                fee = p.Wizard.Terms.Fee,
                structure = p.Wizard.Terms.Structure,
            },
            hasStructure = p.Wizard.HasStructure,
            structureKind = p.Wizard.StructureKind,
            hasFees = p.Wizard.HasFees,
            suppliesDefault = p.Wizard.SuppliesDefault,
            classes = p.Wizard.Classes.Select(c => new { name = c.Name, sections = c.Sections }),
            fees = p.Wizard.Fees.Select(f => new { name = f.Name, amount = f.Amount, count = f.Count, policy = f.Policy }),
        }));
    }

    // ----------------------------------------------------------------
    //  Institution context & terminology layer
    // ----------------------------------------------------------------

    /// <summary>
    /// Returns the institution's identity, terminology mapping, enabled features
    /// and default scope. Used by the frontend to render dynamic labels,
    /// navigation, and quick-actions based on the institution type.
    /// </summary>
    [HttpGet("institution-context")]
    public async Task<IActionResult> GetInstitutionContext()
    {
        permissions.EnsureAuthenticated(HttpContext);
        // The institution type is resolved first because identity, features, terminology, official
        // authorities and the school level all depend on it.
        var instType = await contextService.GetInstitutionTypeAsync();
        var identity = contextService.GetIdentity(instType);
        var info = await settingsService.GetExtendedCompanyInfoAsync();
        var features = await contextService.GetEnabledFeaturesAsync(instType);
        var terminology = contextService.GetTerminology(instType);
        var terminologyForms = contextService.GetTerminologyForms(instType);
        var suppliesEnabled = await contextService.GetSuppliesEnabledAsync();
        // Official authorities are read straight from the registry entry for the resolved type.
        var official = InstitutionProfileRegistry.Get(instType).Official;
        // The school level is read from storage only for SimpleSchool; other types skip the call
        // and send null.
        var schoolLevel = instType == InstitutionTypes.SimpleSchool
            ? await settingsService.GetSchoolLevelAsync() : null;
        return Ok(new
        {
            institutionType = instType,
            companyName = info?.CompanyName,
            logoUrl = info?.LogoUrl,
            titleAr = identity.TitleAr,
            icon = identity.Icon,
            descriptionAr = identity.DescriptionAr,
            isCommercial = identity.IsCommercial,
            features,
            terminology,
            terminologyForms,
            suppliesEnabled,
            // Official authorities of the institution profile.
            official,
            // Simple-school academic level; null for non-simple types.
            schoolLevel,
            schoolLevelTitleAr = instType == InstitutionTypes.SimpleSchool
                ? SchoolLevels.Get(await settingsService.GetSchoolLevelAsync()).TitleAr : null,
            // Wizard level picker.
            schoolLevels = SchoolLevels.All.Select(l => new { key = l.Key, titleAr = l.TitleAr, descriptionAr = l.DescriptionAr }),
            // Effective money format, or null when it cannot be resolved yet.
            moneyFormat = await TryMoneyFormatAsync(),
        });
    }

    /// <summary>Best-effort effective format; null when it cannot be read.</summary>
    private async Task<Services.Settings.MoneyFormatInfo?> TryMoneyFormatAsync()
    {
        // Only InvalidOperationException is turned into null, so the context endpoint still
        // answers when the format cannot be resolved yet; any other exception still fails the
        // request.
        try { return await moneyFormat.GetAsync(); }
        catch (InvalidOperationException) { return null; }
    }

    // ----------------------------------------------------------------
    //  School level switch (simple school)
    // ----------------------------------------------------------------

    /// <summary>
    /// Changes the academic level of a simple-school institution and returns
    /// the new level with its Arabic title.
    /// </summary>
    [HttpPut("school-level")]
    public async Task<IActionResult> ChangeSchoolLevel([FromBody] ChangeSchoolLevelRequest req)
    {
        var userId = permissions.GetUserId(HttpContext);
        // A non-positive user id is answered with 401 before the permission check runs.
        if (userId <= 0) return Unauthorized(new { message = "مطلوب تسجيل الدخول" });
        await permissions.EnsureAsync(userId, PermissionKeys.SettingsWrite, PermissionKeys.Scopes.AdminWrite);

        // The level returned by the service, not the requested value, is what the title and
        // message are built from.
        var level = await settingsService.ChangeSchoolLevelAsync(req.Level, userId);
        return Ok(new
        {
            level,
            titleAr = SchoolLevels.Get(level).TitleAr,
            message = $"تم اعتماد مراحل {SchoolLevels.Get(level).TitleAr}. سيتحدث المسمى العربي والهوية "
                    + "تلقائياً في كل الصفحات دون أي إشارة أخرى إلى نوع المدرسة.",
        });
    }
}
