/*
 * Derives a machine identifier by SHA-256 hashing host properties, in two variants. The stable one
 * uses the Windows MachineGuid plus the system drive's format and size; the legacy one also
 * includes the volume label, machine name and processor count. Each variant is computed once and
 * cached in a static field for the life of the process. All and Matches accept either variant, so
 * licenses and trial anchors bound to the legacy value still match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TeldaLio.Web.Services.Licensing;

public static class MachineFingerprint
{
    private static string? _stable;
    private static string? _legacy;

    public static string Get()
    {
        // The cached value is reused, so host changes after the first call are not seen until the
        // process restarts.
        if (!string.IsNullOrEmpty(_stable)) return _stable!;

        // Stable identifiers only: MachineGuid + system volume format and size (no label).
        var vals = new List<string?>
        {
            SafeMachineGuid(),
            SafeSystemVolume(),
        };

        // Empty parts are dropped before joining, so on non-Windows hosts only the drive part
        // remains; if both are empty, the machine and domain names are used instead.
        var raw = string.Join("|", vals.Where(p => !string.IsNullOrWhiteSpace(p)));
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = Environment.MachineName + "|" + Environment.UserDomainName;
        }

        // The hash is 64 uppercase hex characters.
        _stable = Hash(raw);
        return _stable!;
    }

    public static string Legacy()
    {
        if (!string.IsNullOrEmpty(_legacy)) return _legacy!;

        // Old: MachineGuid, volume label+format+size, MachineName, ProcessorCount
        var vals = new List<string?>
        {
            SafeMachineGuid(),
            SafeSystemVolumeLegacy(),
            Environment.MachineName,
            Environment.ProcessorCount.ToString(),
        };

        var raw = string.Join("|", vals.Where(p => !string.IsNullOrWhiteSpace(p)));
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = Environment.MachineName + "|" + Environment.UserDomainName;
        }

        _legacy = Hash(raw);
        return _legacy!;
    }

    /// <summary>All machine ID values the current OS can produce for this PC.</summary>
    public static IReadOnlyList<string> All()
        => new[] { Get(), Legacy() };

    /// <summary>
    /// Comparison ignores case, so lowercase stored IDs still match; a null or blank value never
    /// matches.
    /// </summary>
    public static bool Matches(string? fingerprint)
        => !string.IsNullOrWhiteSpace(fingerprint)
           && All().Any(f => string.Equals(f, fingerprint, StringComparison.OrdinalIgnoreCase));

    private static string Hash(string raw)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));

    private static string SafeMachineGuid()
    {
        // Non-Windows hosts have no registry, so the GUID part is empty there.
        if (!OperatingSystem.IsWindows()) return string.Empty;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Format and size of the system drive — survives a volume <strong>label</strong> rename, unlike the legacy value.</summary>
    private static string SafeSystemVolume()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            if (string.IsNullOrWhiteSpace(root)) return string.Empty;
            var d = new DriveInfo(root);
            // Yields text such as "NTFS|" followed by the size in bytes; leaving the label out
            // keeps the ID across drive renames, while resizing or reformatting the drive changes
            // it.
            return $"{d.DriveFormat}|{d.TotalSize}";
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string SafeSystemVolumeLegacy()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            if (string.IsNullOrWhiteSpace(root)) return string.Empty;
            var d = new DriveInfo(root);
            // Includes the volume label, so renaming the drive changes this value.
            return $"{d.VolumeLabel}|{d.DriveFormat}|{d.TotalSize}";
        }
        catch
        {
            return string.Empty;
        }
    }
}
