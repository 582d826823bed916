/*
 * Decides whether the application may run by checking, in order, a configuration switch, an
 * RSA-signed JSON license file in the common application data folder, and otherwise a trial start
 * time. GetStatus drives the check. A readable license is verified for signature, product, machine
 * fingerprint, expiry and single-database binding, and any failure is reported without falling
 * back to the trial. Without a license file, GetOrCreateTrialStart reads HMAC-signed trial anchors
 * from two files and three registry keys, takes the earliest, and writes it back to every
 * location. ImportLicense runs the same checks before saving a file, and the seat and database
 * helpers reuse the loading and signature steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Extensions.Configuration;

namespace TeldaLio.Web.Services.Licensing;

public sealed class LicenseService
{
    /// <summary>
    /// Public half of the signing key, loaded on each VerifySignature call; replacing it makes
    /// every license signed under the previous key fail verification.
    /// </summary>
    private const string PublicKeyXml = "<RSAKeyValue><Modulus>tGCA279a8iab3J7EoJv6UH+oB5D/lr0PuqlmctVyPdbKJuCmRKAivD5nksAzKioro4SZggpBHI/JItznzyAqVWl1A9efoRS1cdBQIvkHrAuKV6Ze6nrKfn2lgvvkgV7Ln5O0H5/KoYlDG+bpRpWr56r0HIDumWjKG8utEld2M160X45U3f64gi1d36hjQt9FfkOh/vHVW1Dl9VV++CEeY7l+XcQtiSj/DE+MN8W50Mx31vFsD6YmYmhCZg6C5q+NfUWum3iUZvLrl/FZnjcrGZAklabneJ0gAOYLD6b7IElO0XTOi32vBysS35ARKkS7z01HoMu+Rypz2g1fKSO0uQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private const string ProductName = "TeldaLio ERP";
    private const string ProductFolder = @"Melrolia Software Solution\TeldaLio ERP";
    private const string LicenseFile = "license.json";
    private const string TrialAnchorFile = "trial.dat";
    private const string RegistryPathHKLM = @"SOFTWARE\Melrolia Software Solution\TeldaLio ERP";
    private const string RegistryPathHKCU = @"Software\Melrolia Software Solution\TeldaLio ERP";
    private const string SystemTrialRegistryPath = @"SOFTWARE\TeldaLio";
    private const string TrialRegistryValue = "TrialAnchor";
    private const string UserProfileTrialFile = ".teldalio_trial.dat";
    /// <summary>
    /// Trial length in days; GetStatus compares whole elapsed days against it, and the tamper path
    /// backdates the start past it.
    /// </summary>
    private const int TrialDays = 15;
    private const int TrialClientSeats = 0;

    /// <summary>لایسنس‌های صادرشده پیش از این تاریخ با MaxClients=0 نامحدود در نظر گرفته می‌شوند. سازگاری با فایل‌های لایسنس قدیمی.</summary>
    private static readonly DateTime ZeroMeansMainOnlySince = new DateTime(2026, 10, 10, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// رشتهٔ مخفی برای HMAC ثبت زمان شروع دورهٔ آزمایشی.
    /// </summary>
    private static readonly string TrialSecret = string.Concat(
        "TeldaLioERP::",
        "TrialAnchor::",
        "v3::202619876531245::8801029982271");

    private readonly IConfiguration _configuration;
    private readonly object _gate = new();

    public LicenseService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// License and trial files live under the machine-wide application data folder, so every user
    /// on the machine shares them.
    /// </summary>
    public string StorageFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductFolder);
    public string LicensePath => Path.Combine(StorageFolder, LicenseFile);

    /// <summary>
    /// Defaults to true when the Licensing:Enforced key is absent; false short-circuits every check
    /// to unlimited.
    /// </summary>
    public bool Enforced => _configuration.GetValue("Licensing:Enforced", true);

    public string CurrentDatabaseName
    {
        get
        {
            try
            {
                // A missing connection string gives an empty builder and an empty name; a
                // malformed one throws and also yields empty, which IsDatabaseMatch treats as a
                // match.
                var builder = new MySqlConnector.MySqlConnectionStringBuilder(_configuration.GetConnectionString("DefaultConnection") ?? string.Empty);
                return (builder.Database ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Loose comparison: نام DB در لایسنس و در runtime ممکن است فقط به‌خاطر پسوند نسخهٔ نمایشی (مثل <c>teldalio_db_demo</c>) فرق داشته باشند.
    /// </summary>
    private static bool IsDatabaseMatch(string? licensedDb, string? actualDb)
    {
        var a = (licensedDb ?? string.Empty).Trim();
        var b = (actualDb ?? string.Empty).Trim();
        // An empty name on either side counts as a match, so an unset licensed name or an
        // unreadable connection string never blocks.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return true;
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;

        static string StripDemoSuffix(string s)
            => s.EndsWith("_demo", StringComparison.OrdinalIgnoreCase) ? s[..^5] : s;

        return string.Equals(StripDemoSuffix(a), StripDemoSuffix(b), StringComparison.OrdinalIgnoreCase);
    }

    public LicenseStatus GetStatus()
    {
        // Computed before the enforcement check so every status, including the unenforced one,
        // carries the current machine ID.
        var fp = MachineFingerprint.Get();
        if (!Enforced)
            return new LicenseStatus("Licensed", "اجرای نسخه اصلی بدون محدودیت.", false, fp, null, "Unlimited", null, null, 0, TrialDays, TrialDays, LicensePath, null);

        // A missing file returns null with no error and drops to the trial path; an unreadable
        // file also returns null but keeps loadError for the trial status.
        var lic = TryLoadLicense(out var loadError);
        if (lic != null)
        {
            // Checks run from signature to database so the first failure's state and message are
            // reported; a present but failing license returns here and never reaches the trial
            // code.
            if (!VerifySignature(lic))
                return Fail(LicenseState.Invalid, "فایل لایسنس دستکاری شده یا با کلید عمومی نرم‌افزار سازگار نیست.", fp);
            if (!string.Equals(lic.Product, ProductName, StringComparison.OrdinalIgnoreCase))
                return Fail(LicenseState.Invalid, "این لایسنس مخصوص نرم‌افزار دقیق اسکول نیست.", fp);
            if (!MachineFingerprint.Matches(lic.MachineId))
                return Fail(LicenseState.WrongMachine, "این لایسنس برای این سیستم صادر نشده است. لطفاً شناسه سیستم را به پشتیبانی ارسال کنید.", fp);
            // A null expiry means the license never expires; otherwise the stored value is
            // compared with the current UTC time.
            if (lic.ExpiresAt.HasValue && DateTime.UtcNow > lic.ExpiresAt.Value)
                return Fail(LicenseState.Expired, $"مدت استفاده از لایسنس تمام شده است. تاریخ انقضا: {lic.ExpiresAt.Value:yyyy/MM/dd HH:mm}", fp);

            var currentDb = CurrentDatabaseName;
            if (lic.DbMode.Equals("Single", StringComparison.OrdinalIgnoreCase) &&
                !IsDatabaseMatch(lic.SingleDatabaseName, currentDb))
                return Fail(LicenseState.WrongDatabase, $"این اجرای نرم‌افزار فقط به دیتابیس «{lic.SingleDatabaseName}» اجازه اتصال می‌دهد. دیتابیس فعلی: «{currentDb}».", fp);

            // A license of type Trial is described as time-limited; any other type is described as
            // permanent.
            var message = string.Equals(lic.Type, "Trial", StringComparison.OrdinalIgnoreCase)
                ? (lic.ExpiresAt.HasValue ? $"لایسنس اجاره فعال تا {lic.ExpiresAt.Value:yyyy/MM/dd HH:mm}." : "لایسنس اجاره فعال است.")
                : "لایسنس دائمی فعال است.";
            return new LicenseStatus("Licensed", message, false, fp, string.IsNullOrWhiteSpace(lic.CustomerName) ? null : lic.CustomerName, lic.DbMode, lic.SingleDatabaseName, lic.ExpiresAt, lic.MaxClients, TrialDays, TrialClientSeats, LicensePath, null);
        }

        var started = GetOrCreateTrialStart(fp);
        // Partial days are dropped: a start 14.9 days ago gives daysUsed 14 and left 1, while
        // exactly 15 days gives left 0 and the expired status.
        var daysUsed = (int)Math.Floor((DateTime.UtcNow - started).TotalDays);
        var left = Math.Max(0, TrialDays - daysUsed);
        if (left <= 0)
            return new LicenseStatus("Expired", "دوره ۱۵ روزه آزمایشی به پایان رسیده است. برای ادامه باید لایسنس معتبر در فایل وارد شود.", true, fp, null, null, null, null, 0, TrialDays, 0, LicensePath, loadError ?? $"دوره {TrialDays} روزه آزمایشی تمام شده است. فایل لایسنس وجود ندارد: {LicensePath}");
        // The trial's end, started plus TrialDays, is passed as the expiry, and loadError surfaces
        // an unreadable license file alongside an otherwise active trial.
        return new LicenseStatus("Trial", DescribeTrial(left), false, fp, null, "Unlimited", null, started.AddDays(TrialDays), 0, TrialDays, left, LicensePath, loadError);
    }

    private static string DescribeTrial(int left) =>
        left switch
        {
            1 => "۱ روز از دوره ۱۵ روزه آزمایشی باقی مانده است.",
            2 => "۲ روز از دوره ۱۵ روزه آزمایشی باقی مانده است.",
            <= 10 => $"{left} روز از دوره ۱۵ روزه آزمایشی باقی مانده است.",
            _ => $"{left} روز از دوره آزمایشی شما باقی مانده است."
        };

    /// <summary>
    /// Shared shape for every license-check failure: the state name, the message repeated as the
    /// detail, no customer or expiry, and zero trial days left.
    /// </summary>
    private LicenseStatus Fail(LicenseState state, string message, string machineId)
        => new(state.ToString(), message, true, machineId, null, null, null, null, 0, TrialDays, 0, LicensePath, message);

    public LicenseStatus ImportLicense(string json)
    {
        LicenseModel? lic;
        try
        {
            // Case-insensitive matching lets license files use any casing of the model's property
            // names.
            lic = JsonSerializer.Deserialize<LicenseModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception)
        {
            // The parser's exception is replaced with a fixed message, so callers see only
            // InvalidOperationException from this method.
            throw new InvalidOperationException("ساختار فایل لایسنس قابل خواندن نیست.");
        }
        if (lic is null) throw new InvalidOperationException("فایل لایسنس خالی یا نامعتبر است.");
        // Product is checked before the signature here, the reverse of GetStatus, so a file for
        // another product gets the product message even if its signature would also fail.
        if (!string.Equals(lic.Product, ProductName, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("این فایل لایسنس مخصوص برنامه دقیق اسکول نیست.");
        if (!VerifySignature(lic)) throw new InvalidOperationException("امضای لایسنس معتبر نیست.");
        var fp = MachineFingerprint.Get();
        if (!MachineFingerprint.Matches(lic.MachineId))
            throw new InvalidOperationException("این لایسنس برای این سیستم صادر نشده است. Machine ID فعلی: " + fp);
        if (lic.ExpiresAt.HasValue && DateTime.UtcNow > lic.ExpiresAt.Value) throw new InvalidOperationException($"این لایسنس منقضی شده است. تاریخ انقضا: {lic.ExpiresAt.Value:yyyy/MM/dd HH:mm}.");

        var currentDb = CurrentDatabaseName;
        if (lic.DbMode.Equals("Single", StringComparison.OrdinalIgnoreCase) &&
            !IsDatabaseMatch(lic.SingleDatabaseName, currentDb))
            throw new InvalidOperationException($"این لایسنس فقط برای دیتابیس «{lic.SingleDatabaseName}» صادر شده است و نمی‌تواند به دیتابیس «{currentDb}» اعمال شود.");

        // The file is written only after every check passes; the lock serialises concurrent
        // imports through this instance, and the text is stored exactly as received, as UTF-8
        // without a BOM.
        lock (_gate)
        {
            Directory.CreateDirectory(StorageFolder);
            File.WriteAllText(LicensePath, json, new UTF8Encoding(false));
        }
        // Status is rebuilt by reading the saved file back, so the result reflects what later
        // calls will see.
        return GetStatus();
    }

    /// <summary>چند کلاینت همزمان (برای لایسنس). <c>-1</c> نامحدود؛ <c>0</c> فقط سرور اصلی (بدون کلاینت)؛ مثبت = حداکثر تعداد کلاینت روی همان نسخه.</summary>
    public int GetClientSeatLimit()
    {
        // -1 means unlimited, 0 means the main server only, and a positive value caps the number
        // of clients.
        if (!Enforced) return -1;
        var lic = TryLoadLicense(out _);
        // No license, an unreadable file or a bad signature yields 0, so trial installs get no
        // client seats.
        if (lic is null || !VerifySignature(lic)) return 0;
        if (!MachineFingerprint.Matches(lic.MachineId)) return 0;
        // MaxClients 0 on a license issued before ZeroMeansMainOnlySince is read as unlimited; the
        // same value on a later license means main server only.
        if (lic.MaxClients == 0 && lic.IssuedAt.ToUniversalTime() < ZeroMeansMainOnlySince)
            return -1;

        return lic.MaxClients;
    }

    /// <summary>
    /// برای لایسنس حالت «تک دیتابیس»، وقتی دیتابیس فعلی با دیتابیس لایسنس‌شده تطابق ندارد، برمی‌گردد <c>false</c>.
    /// </summary>
    public bool IsDatabaseAllowed(string databaseName, out string reason)
    {
        // reason stays null on every path that returns true and is set only when access is
        // refused.
        reason = null!;
        if (!Enforced) return true;
        var lic = TryLoadLicense(out _);
        // Without a verified license nothing is bound to a database, so trial installs may use
        // any.
        if (lic is null || !VerifySignature(lic)) return true;   // هیچ لایسنسی برای قفل‌کردن وجود ندارد

        if (!lic.DbMode.Equals("Single", StringComparison.OrdinalIgnoreCase)) return true;
        if (IsDatabaseMatch(lic.SingleDatabaseName, databaseName)) return true;

        reason = $"این اجرای نرم‌افزار فقط به دیتابیس «{lic.SingleDatabaseName}» اجازه اتصال می‌دهد. دیتابیس فعلی: «{databaseName}».";
        return false;
    }

    private LicenseModel? TryLoadLicense(out string? error)
    {
        error = null;
        try
        {
            if (!File.Exists(LicensePath)) return null;
            var json = File.ReadAllText(LicensePath);
            // Only exceptions are caught, so a file containing the JSON literal null returns null
            // with no error, like a missing file.
            return JsonSerializer.Deserialize<LicenseModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            // Exception detail goes to standard error; callers get only the generic message.
            Console.Error.WriteLine("Invalid license file '" + LicensePath + "': " + ex.Message);
            error = "فایل لایسنس پیدا شد اما قابل خواندن یا سازگار نیست.";
            return null;
        }
    }

    /// <summary>
    /// Builds the exact string the signature covers: fields joined by | in a fixed order, dates in
    /// round-trip "O" format and an absent expiry as empty. Any change to order, separator or
    /// formatting must match the signer, or existing licenses stop verifying. Sig itself is not
    /// part of the data.
    /// </summary>
    private static string BuildCanonicalData(LicenseModel l)
    {
        const string Sep = "|";
        string[] parts =
        {
            l.Product,
            l.Type,
            l.MachineId,
            l.CustomerName,
            l.IssuedAt.ToString("O"),
            l.ExpiresAt?.ToString("O") ?? "",
            l.DbMode,
            l.SingleDatabaseName,
            l.MaxDatabases.ToString(),
            l.MaxClients.ToString()
        };
        return string.Join(Sep, parts);
    }

    private static bool VerifySignature(LicenseModel lic)
    {
        try
        {
            // Any failure, such as a malformed key or invalid Base64, is caught and reported as an
            // invalid signature.
            if (string.IsNullOrWhiteSpace(lic.Sig)) return false;
            using var rsa = RSA.Create();
            rsa.FromXmlString(PublicKeyXml);
            var data = Encoding.UTF8.GetBytes(BuildCanonicalData(lic));
            var sig = Convert.FromBase64String(lic.Sig);
            // RSA with SHA-256 and PKCS#1 v1.5 padding; both must match how licenses are signed.
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Collects every trial anchor that verifies and starts the trial at the earliest, so deleting
    /// or resetting some locations cannot move the start later.
    /// </summary>
    private DateTime GetOrCreateTrialStart(string machineId)
    {
        var candidates = new List<DateTime>();
        var tampered = false;

        var filePath = Path.Combine(StorageFolder, TrialAnchorFile);
        var fileAnchor = ReadTrialAnchorFromFile(filePath, machineId, out var fileTampered);
        if (fileAnchor is not null) candidates.Add(fileAnchor.Value);
        // tampered is set when an anchor exists but is malformed or signed for neither
        // fingerprint; absent or unreadable locations leave it false.
        tampered |= fileTampered;

        var userProfileFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(userProfileFolder))
        {
            var userProfilePath = Path.Combine(userProfileFolder, UserProfileTrialFile);
            var userAnchor = ReadTrialAnchorFromFile(userProfilePath, machineId, out var userTamper);
            if (userAnchor is not null) candidates.Add(userAnchor.Value);
            tampered |= userTamper;
        }

        var hklmAnchor = ReadTrialAnchorFromRegistry(Registry.LocalMachine, RegistryPathHKLM, TrialRegistryValue, machineId, out var hklmTamper);
        if (hklmAnchor is not null) candidates.Add(hklmAnchor.Value);
        tampered |= hklmTamper;

        var userHKLM = ReadTrialAnchorFromRegistry(Registry.LocalMachine, SystemTrialRegistryPath, TrialRegistryValue, machineId, out var userHklmTamper);
        if (userHKLM is not null) candidates.Add(userHKLM.Value);
        tampered |= userHklmTamper;

        var hkcuAnchor = ReadTrialAnchorFromRegistry(Registry.CurrentUser, RegistryPathHKCU, TrialRegistryValue, machineId, out var hkcuTamper);
        if (hkcuAnchor is not null) candidates.Add(hkcuAnchor.Value);
        tampered |= hkcuTamper;

        if (tampered)
            return DateTime.UtcNow.AddDays(-16);

        var started = candidates.Count > 0
            ? candidates.Min()
            : DateTime.UtcNow;

        // Writing the chosen start back restores missing locations and aligns all copies, with the
        // MAC built from the current stable fingerprint.
        SyncTrialAnchorToAllLocations(started, machineId);
        return started;
    }

    private DateTime? ReadTrialAnchorFromFile(string path, string machineId, out bool hasTampered)
    {
        try
        {
            // A missing file is neither an anchor nor tampering; read exceptions are treated the
            // same way.
            if (!File.Exists(path)) { hasTampered = false; return null; }
            var raw = File.ReadAllText(path).Trim();
            return ParseAndVerifyTrialAnchor(raw, machineId, out hasTampered);
        }
        catch
        {
            hasTampered = false;
            return null;
        }
    }

    private DateTime? ReadTrialAnchorFromRegistry(RegistryKey baseKey, string subKeyPath, string valueName, string machineId, out bool hasTampered)
    {
        try
        {
            using var key = baseKey.OpenSubKey(subKeyPath, false);
            var raw = key?.GetValue(valueName)?.ToString()?.Trim();
            if (string.IsNullOrEmpty(raw)) { hasTampered = false; return null; }
            return ParseAndVerifyTrialAnchor(raw, machineId, out hasTampered);
        }
        catch
        {
            hasTampered = false;
            return null;
        }
    }

    private DateTime? ParseAndVerifyTrialAnchor(string raw, string machineId, out bool hasTampered)
    {
        hasTampered = false;
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var parts = raw.Split('|');
        // A valid anchor is exactly two |-separated parts: a round-trip timestamp and its MAC.
        if (parts.Length == 2 &&
            DateTime.TryParse(parts[0], null, DateTimeStyles.RoundtripKind, out var started))
        {
            // Each fingerprint from MachineFingerprint.All is tried, so anchors written under
            // either the stable or the legacy ID still verify.
            foreach (var fp in MachineFingerprint.All())
            {
                if (FixedTimeEquals(parts[1], TrialMac(parts[0], fp)))
                {
                    return started;
                }
            }
            // A well-formed anchor whose MAC matches no fingerprint counts as tampering, as does
            // any text that does not parse.
            hasTampered = true;
            return null;
        }

        hasTampered = true;
        return null;
    }

    /// <summary>
    /// Each location has its own try block, so a failure in one, such as no write access to the
    /// local machine hive, does not stop the rest.
    /// </summary>
    private void SyncTrialAnchorToAllLocations(DateTime started, string machineId)
    {
        var iso = started.ToString("O");
        var mac = TrialMac(iso, machineId);
        var content = $"{iso}|{mac}";

        try
        {
            Directory.CreateDirectory(StorageFolder);
            File.WriteAllText(Path.Combine(StorageFolder, TrialAnchorFile), content, new UTF8Encoding(false));
        }
        catch { }

        try
        {
            var userFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(userFolder))
            {
                var userFile = Path.Combine(userFolder, UserProfileTrialFile);
                File.WriteAllText(userFile, content, new UTF8Encoding(false));
                File.SetAttributes(userFile, FileAttributes.Hidden | FileAttributes.System);
            }
        }
        catch { }

        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegistryPathHKLM);
            key?.SetValue(TrialRegistryValue, content, RegistryValueKind.String);
        }
        catch { }

        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(SystemTrialRegistryPath);
            key?.SetValue(TrialRegistryValue, content, RegistryValueKind.String);
        }
        catch { }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPathHKCU);
            key?.SetValue(TrialRegistryValue, content, RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>امضای HMAC ثبت زمان شروع آزمایشی (با رشتهٔ مخفی و شناسهٔ سیستم).</summary>
    private static string TrialMac(string startedIso, string machineId)
    {
        // The HMAC key combines the embedded secret with the machine ID, so an anchor copied to
        // another machine fails to verify there.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(TrialSecret + "|" + machineId));
        // Output is uppercase hex, and FixedTimeEquals compares byte for byte, so stored MACs must
        // keep that casing.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(startedIso)));
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        var aBytes = Encoding.UTF8.GetBytes(a ?? string.Empty);
        var bBytes = Encoding.UTF8.GetBytes(b ?? string.Empty);
        // Lengths are compared first, then the bytes in constant time; null inputs compare as
        // empty strings.
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }
}
