using System.Diagnostics;
using System.Text.Json;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Saved print settings per document at three levels (system, a client device, a user) and the
/// school's own custom profiles. A document's effective profile starts from its catalog entry; the
/// most specific saved row (user, then client, then system) replaces those defaults.
/// </summary>
public sealed class PrintSettingsService
{
    private const string Cols = "PrintSettingID, UserKey, ClientKey, DocumentType, PrinterName, PaperSize, Copies, Language, TemplateName, ShowLogo, ShowSignatures, MarginTop, MarginBottom, MarginLeft, MarginRight, Orientation, HeaderTemplate, FooterTemplate, TemplateVariant, AccentColor, ShowStamp, ShowAmountInWords, ShowPaymentType, TotalsMode, TotalsFields, FooterNote, ColorMode, PrintMode, OptionsJson";
    private const decimal DefaultMargin = 10m;
    private readonly MelroliaConnectionFactory _db;

    public PrintSettingsService(MelroliaConnectionFactory db) => _db = db;

    public async Task<IReadOnlyList<CustomPrintProfile>> GetCustomProfilesAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand("SELECT ProfileKey, BaseDocType, NameAr, IsActive FROM print_custom_profiles ORDER BY NameAr", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<CustomPrintProfile>();
        while (await r.ReadAsync())
            list.Add(new CustomPrintProfile(r.GetString(0), r.GetString(1), r.GetString(2), r.GetBoolean(3)));
        return list;
    }

    /// <summary>A catalog document, or a custom profile laid out as its base document; null when neither.</summary>
    public async Task<PrintDocumentCatalog.Doc?> FindDocAsync(string? key)
    {
        var doc = PrintDocumentCatalog.Find(key);
        if (doc is not null || string.IsNullOrWhiteSpace(key)) return doc;
        var custom = (await GetCustomProfilesAsync()).FirstOrDefault(c => string.Equals(c.ProfileKey, key, StringComparison.OrdinalIgnoreCase));
        var baseDoc = custom is null ? null : PrintDocumentCatalog.Find(custom.BaseDocType);
        return baseDoc is null ? null : baseDoc with { Key = custom!.ProfileKey, Label = custom.NameAr, Parent = baseDoc.Key, IsCustomizable = true };
    }

    public Task<PrintProfile> ResolveAsync(int userId, string docType) => ResolveAsync(userId, null, docType);

    public async Task<PrintProfile> ResolveAsync(int? userId, int? clientId, string docType)
    {
        var doc = await FindDocAsync(docType) ?? throw new ArgumentException("نوع المستند غير معروف: " + docType);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand($"SELECT {Cols} FROM print_settings WHERE DocumentType = @d AND ((UserKey = 0 AND ClientKey = 0) OR (UserKey = 0 AND ClientKey = @c) OR (UserKey = @u AND ClientKey = 0))", conn);
        cmd.Parameters.AddWithValue("@d", doc.Key);
        cmd.Parameters.AddWithValue("@c", clientId is > 0 ? clientId.Value : -1);
        cmd.Parameters.AddWithValue("@u", userId is > 0 ? userId.Value : -1);
        var rows = new List<PrintSetting>();
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) rows.Add(Map(r));

        var sources = rows.ToDictionary(s => ScopeOf(s).Name, s => s.DocumentType);
        // The most specific level wins: user over client over system.
        var saved = rows.OrderByDescending(s => s.UserID > 0 ? 2 : s.ClientKey > 0 ? 1 : 0).FirstOrDefault();
        var template = doc.FindTemplate(saved?.TemplateVariant) ?? doc.Templates[0];
        bool Part(string key) => template.Parts.FirstOrDefault(p => p.Key == key)?.Default ?? true;
        var options = saved?.OptionsJson is { Length: > 0 } json
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(json)
            : null;
        return new PrintProfile(
            doc.Key, doc.Label, doc.Module, saved is null ? "default" : ScopeOf(saved).Name,
            saved?.PrinterName ?? "",
            saved?.PaperSize ?? template.Paper,
            saved?.Orientation ?? template.Orientation,
            saved is { Copies: > 0 } ? saved.Copies : 1,
            saved?.MarginTop ?? DefaultMargin, saved?.MarginBottom ?? DefaultMargin,
            saved?.MarginLeft ?? DefaultMargin, saved?.MarginRight ?? DefaultMargin,
            template.Key,
            saved?.AccentColor ?? doc.DefaultColor,
            saved?.ShowLogo ?? Part(PrintDocumentCatalog.C.Logo.Key),
            saved?.ShowSignatures ?? Part(PrintDocumentCatalog.C.Signature.Key),
            saved?.ShowStamp ?? Part(PrintDocumentCatalog.C.Stamp.Key),
            saved?.ShowAmountInWords ?? Part(PrintDocumentCatalog.C.AmountInWords.Key),
            saved?.ShowPaymentType ?? Part(PrintDocumentCatalog.C.PaymentType.Key),
            saved?.TotalsMode ?? "auto",
            (saved?.TotalsFields ?? PrintDocumentCatalog.DefaultTotalsFields).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            saved?.FooterNote ?? "",
            doc.HasTotals, doc.HasPaymentType, doc.SignatureLeft, doc.SignatureRight,
            doc.Parent, doc.Category, template.PrinterType,
            saved?.ColorMode ?? "color",
            saved?.PrintMode ?? doc.DefaultPrintMode,
            options,
            new PrintTemplateInfo(template.Key, template.Label, template.Paper, template.SupportedPapers, template.Orientation,
                template.PrinterType, template.HasBack, template.Parts.Select(p => new PrintComponentInfo(p.Key, p.Label, p.Default)).ToList()),
            PrintDocumentCatalog.Find(doc.Key) is null ? doc.Parent : null,
            sources);
    }

    /// <summary>The institution's name, logo, contacts and uploaded branding assets for printed documents.</summary>
    public async Task<PrintBrand> GetBrandAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var assets = await BrandingAssetsService.ListUrlsAsync(conn);
        await using var cmd = new MySqlCommand("SELECT CompanyName, AddressAr, Phone, Email, PrintHeaderAr, PrintFooterAr, DirectorName, Website, FinanceOfficerName FROM CompanyInfo ORDER BY CompanyID LIMIT 1", conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var logo = assets.GetValueOrDefault("logo") ?? "";
        if (!await r.ReadAsync())
            return new PrintBrand("", logo, "", "", "", "", "", "", Assets: assets);
        string S(int i) => r.IsDBNull(i) ? "" : r.GetString(i);
        return new PrintBrand(S(0), logo, S(1), S(2), S(3), S(4), S(5), S(6), Assets: assets, Website: S(7), AccountantName: S(8));
    }

    public async Task<IReadOnlyList<PrintSetting>> GetSavedAsync(PrintScope scope)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand($"SELECT {Cols} FROM print_settings WHERE UserKey = @u AND ClientKey = @c ORDER BY DocumentType", conn);
        cmd.Parameters.AddWithValue("@u", scope.UserKey);
        cmd.Parameters.AddWithValue("@c", scope.ClientKey);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<PrintSetting>();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    /// <summary>The print queues of this machine, as CUPS lists them; none where CUPS is absent.</summary>
    public IReadOnlyList<string> GetInstalledPrinters()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("lpstat", "-e") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            if (p is null) return [];
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch (System.ComponentModel.Win32Exception) { return []; }
    }

    public async Task SaveAsync(PrintScope scope, SavePrintSettingRequest req)
    {
        var doc = await FindDocAsync(req.DocumentType) ?? throw new ArgumentException("نوع المستند غير معروف: " + req.DocumentType);
        if (req.Copies is < 0 or > 99) throw new ArgumentException("عدد النسخ يجب أن يكون بين 1 و 99.");
        if (req.TemplateVariant is not null && doc.FindTemplate(req.TemplateVariant) is null)
            throw new ArgumentException("النموذج غير معروف لهذا المستند: " + req.TemplateVariant);
        if (req.PaperSize is not null && !(doc.FindTemplate(req.TemplateVariant) ?? doc.Templates[0]).Accepts(req.PaperSize))
            throw new ArgumentException("مقاس الورق غير مدعوم لهذا النموذج: " + req.PaperSize);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(@"
INSERT INTO print_settings (UserKey, ClientKey, DocumentType, PrinterName, PaperSize, Copies, Language, TemplateName, ShowLogo, ShowSignatures,
  MarginTop, MarginBottom, MarginLeft, MarginRight, Orientation, HeaderTemplate, FooterTemplate, TemplateVariant, AccentColor,
  ShowStamp, ShowAmountInWords, ShowPaymentType, TotalsMode, TotalsFields, FooterNote, ColorMode, PrintMode, OptionsJson, UpdatedAt)
VALUES (@u, @c, @d, @pn, @ps, @cp, @lg, @tn, @sl, @ss, @mt, @mb, @ml, @mr, @or, @ht, @ft, @tv, @ac, @st, @aw, @pt, @tm, @tf, @fn, @cm, @pm, @oj, NOW())
ON DUPLICATE KEY UPDATE PrinterName = VALUES(PrinterName), PaperSize = VALUES(PaperSize), Copies = VALUES(Copies), Language = VALUES(Language),
  TemplateName = VALUES(TemplateName), ShowLogo = VALUES(ShowLogo), ShowSignatures = VALUES(ShowSignatures), MarginTop = VALUES(MarginTop),
  MarginBottom = VALUES(MarginBottom), MarginLeft = VALUES(MarginLeft), MarginRight = VALUES(MarginRight), Orientation = VALUES(Orientation),
  HeaderTemplate = VALUES(HeaderTemplate), FooterTemplate = VALUES(FooterTemplate), TemplateVariant = VALUES(TemplateVariant),
  AccentColor = VALUES(AccentColor), ShowStamp = VALUES(ShowStamp), ShowAmountInWords = VALUES(ShowAmountInWords),
  ShowPaymentType = VALUES(ShowPaymentType), TotalsMode = VALUES(TotalsMode), TotalsFields = VALUES(TotalsFields),
  FooterNote = VALUES(FooterNote), ColorMode = VALUES(ColorMode), PrintMode = VALUES(PrintMode), OptionsJson = VALUES(OptionsJson), UpdatedAt = NOW()", conn);
        cmd.Parameters.AddWithValue("@u", scope.UserKey);
        cmd.Parameters.AddWithValue("@c", scope.ClientKey);
        cmd.Parameters.AddWithValue("@d", doc.Key);
        cmd.Parameters.AddWithValue("@pn", req.PrinterName);
        cmd.Parameters.AddWithValue("@ps", req.PaperSize);
        cmd.Parameters.AddWithValue("@cp", req.Copies < 1 ? 1 : req.Copies);
        cmd.Parameters.AddWithValue("@lg", req.Language ?? "ar");
        cmd.Parameters.AddWithValue("@tn", req.TemplateName ?? "default");
        cmd.Parameters.AddWithValue("@sl", req.ShowLogo);
        cmd.Parameters.AddWithValue("@ss", req.ShowSignatures);
        cmd.Parameters.AddWithValue("@mt", req.MarginTop);
        cmd.Parameters.AddWithValue("@mb", req.MarginBottom);
        cmd.Parameters.AddWithValue("@ml", req.MarginLeft);
        cmd.Parameters.AddWithValue("@mr", req.MarginRight);
        cmd.Parameters.AddWithValue("@or", req.Orientation ?? PrintOrientation.Portrait);
        cmd.Parameters.AddWithValue("@ht", req.HeaderTemplate);
        cmd.Parameters.AddWithValue("@ft", req.FooterTemplate);
        cmd.Parameters.AddWithValue("@tv", req.TemplateVariant);
        cmd.Parameters.AddWithValue("@ac", req.AccentColor);
        cmd.Parameters.AddWithValue("@st", req.ShowStamp);
        cmd.Parameters.AddWithValue("@aw", req.ShowAmountInWords);
        cmd.Parameters.AddWithValue("@pt", req.ShowPaymentType);
        cmd.Parameters.AddWithValue("@tm", req.TotalsMode ?? "auto");
        cmd.Parameters.AddWithValue("@tf", req.TotalsFields ?? PrintDocumentCatalog.DefaultTotalsFields);
        cmd.Parameters.AddWithValue("@fn", req.FooterNote);
        cmd.Parameters.AddWithValue("@cm", req.ColorMode);
        cmd.Parameters.AddWithValue("@pm", req.PrintMode);
        cmd.Parameters.AddWithValue("@oj", req.Options?.GetRawText());
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task ResetAsync(PrintScope scope, string docType)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand("DELETE FROM print_settings WHERE UserKey = @u AND ClientKey = @c AND DocumentType = @d", conn);
        cmd.Parameters.AddWithValue("@u", scope.UserKey);
        cmd.Parameters.AddWithValue("@c", scope.ClientKey);
        cmd.Parameters.AddWithValue("@d", docType);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Saves the source's effective settings as the target level's own row for the target document.</summary>
    public async Task CopyAsync(int? fromUser, int? fromClient, string fromDoc, PrintScope to, string toDoc)
    {
        var p = await ResolveAsync(fromUser, fromClient, fromDoc);
        await SaveAsync(to, new SavePrintSettingRequest(toDoc, p.PrinterName is "" ? null : p.PrinterName, p.PaperSize, p.Copies, null, null,
            p.ShowLogo, p.ShowSignatures, p.MarginTop, p.MarginBottom, p.MarginLeft, p.MarginRight, p.Orientation, null, null,
            p.TemplateVariant, p.AccentColor, p.ShowStamp, p.ShowAmountInWords, p.ShowPaymentType, p.TotalsMode,
            string.Join(",", p.TotalsFields), p.FooterNote, p.ColorMode, p.PrintMode,
            p.Options is null ? null : JsonSerializer.SerializeToElement(p.Options)));
    }

    public async Task<CustomPrintProfile> CreateCustomProfileAsync(string baseDocType, string nameAr, int userId)
    {
        var baseDoc = PrintDocumentCatalog.Find(baseDocType);
        if (baseDoc is null || !baseDoc.IsCustomizable) throw new ArgumentException("لا يمكن إنشاء تقرير مخصص من هذا المستند.");
        if (string.IsNullOrWhiteSpace(nameAr)) throw new ArgumentException("اسم التقرير مطلوب.");
        var profile = new CustomPrintProfile(baseDoc.Key + "_" + Guid.NewGuid().ToString("N")[..8], baseDoc.Key, nameAr.Trim(), true);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand("INSERT INTO print_custom_profiles (ProfileKey, BaseDocType, NameAr, IsActive, CreatedBy, CreatedAt) VALUES (@k, @b, @n, 1, @u, NOW())", conn);
        cmd.Parameters.AddWithValue("@k", profile.ProfileKey);
        cmd.Parameters.AddWithValue("@b", profile.BaseDocType);
        cmd.Parameters.AddWithValue("@n", profile.NameAr);
        cmd.Parameters.AddWithValue("@u", userId);
        await cmd.ExecuteNonQueryAsync();
        return profile;
    }

    /// <summary>Removes a custom profile and every level's saved settings for it.</summary>
    public async Task DeleteCustomProfileAsync(string key)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        foreach (var sql in new[] { "DELETE FROM print_settings WHERE DocumentType = @k", "DELETE FROM print_custom_profiles WHERE ProfileKey = @k" })
        {
            await using var cmd = new MySqlCommand(sql, conn, tx);
            cmd.Parameters.AddWithValue("@k", key);
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }

    private static PrintScope ScopeOf(PrintSetting s) => new(s.UserID ?? 0, s.ClientKey);

    private static PrintSetting Map(MySqlDataReader r) => new(
        r.Int("PrintSettingID"), r.Int("UserKey"), r.Text("DocumentType"), r.TextOrNull("PrinterName"), r.TextOrNull("PaperSize"),
        r.Int("Copies"), r.Text("Language"), r.Text("TemplateName"), r.Int("ShowLogo") == 1, r.Int("ShowSignatures") == 1,
        r.Decimal("MarginTop"), r.Decimal("MarginBottom"), r.Decimal("MarginLeft"), r.Decimal("MarginRight"), r.Text("Orientation"),
        r.TextOrNull("HeaderTemplate"), r.TextOrNull("FooterTemplate"), r.TextOrNull("TemplateVariant"), r.TextOrNull("AccentColor"),
        r.Int("ShowStamp") == 1, r.Int("ShowAmountInWords") == 1, r.Int("ShowPaymentType") == 1, r.Text("TotalsMode"), r.Text("TotalsFields"),
        r.TextOrNull("FooterNote"), r.Int("ClientKey"), r.TextOrNull("ColorMode"), r.TextOrNull("PrintMode"), r.TextOrNull("OptionsJson"));
}
