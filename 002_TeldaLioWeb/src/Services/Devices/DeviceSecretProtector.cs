using System;
using System.IO;
using Microsoft.AspNetCore.DataProtection;

namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Keeps device secrets (device CommKey / upload password) out of the configuration
/// in plaintext. Values are encrypted with ASP.NET Core Data Protection (purpose
/// scoped) before being persisted, and decrypted only at the point of use.
///
/// The key ring is persisted under the common application data folder, outside the
/// app directory, so it survives redeploys.
///
/// TryUnprotect() returns null for any value that is not a valid Data Protection
/// ciphertext or that cannot be decrypted (wrong key ring, tampered).
/// </summary>
public sealed class DeviceSecretProtector
{
    readonly IDataProtector _protector;

    public DeviceSecretProtector()
    {
        // Resolves outside the app directory, so the key ring survives redeploys.
        var keyDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TeldaLio", "ProtKeys");

        var provider = DataProtectionProvider.Create(
            new DirectoryInfo(keyDir),
            cfg =>
            {
                // The application name isolates keys between apps sharing the folder; changing it
                // orphans existing ciphertexts.
                cfg.SetApplicationName("TeldaLio"); // keep stable across upgrades
                if (OperatingSystem.IsWindows())
                    cfg.ProtectKeysWithDpapi(true);
            });

        // Changing the purpose string makes every value protected under the old one fail to
        // decrypt, so stored secrets would read back as missing.
        _protector = provider.CreateProtector("TeldaLio.Device.CommKey.v1");
    }

    public string Protect(string plain) => _protector.Protect(plain);

    /// <summary>
    /// Decrypts a protected value. Returns null for null/empty input, non-ciphertext
    /// input (e.g. legacy plaintext), or a value the active key ring cannot decrypt.
    /// </summary>
    public string TryUnprotect(string cipher)
    {
        // Blank input is treated as missing rather than passed to Unprotect.
        if (string.IsNullOrWhiteSpace(cipher)) return null;
        try
        {
            return _protector.Unprotect(cipher);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Plaintext, tampered values and values from another key ring all end up here and
            // count as missing.
            return null;
        }
    }
}
