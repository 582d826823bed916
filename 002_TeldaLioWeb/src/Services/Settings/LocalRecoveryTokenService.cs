using System.Security.Cryptography;
using System.Text;

namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// A single-use, short-lived token for resetting the superadmin password during a lockout.
/// </summary>
/// <remarks>
/// One active token at a time; issuing a new one replaces the old one. Besides memory, the plaintext is
/// only written to <see cref="FilePath"/> (in the <c>storage/</c> folder), which is removed once the token
/// is consumed or found expired.
/// </remarks>
public sealed class LocalRecoveryTokenService
{
    /// <summary>
    /// The window runs from the moment Issue reads the clock, and each reissue restarts it in full.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly string _filePath;
    private string? _token;
    private DateTime _expiresAtUtc = DateTime.MinValue;
    private readonly object _gate = new();

    public string FilePath => _filePath;

    public LocalRecoveryTokenService(IWebHostEnvironment env)
    {
        var storageDir = Path.Combine(env.ContentRootPath, "storage");
        Directory.CreateDirectory(storageDir);
        _filePath = Path.Combine(storageDir, "recovery-token.txt");
    }

    /// <summary>Issues a fresh token (invalidating any previous one), writes it to the token file, and returns its expiry.</summary>
    public DateTime Issue()
    {
        // 16 random bytes become 32 uppercase hex characters, which is why Consume uppercases the
        // presented value before comparing.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var expiresAt = DateTime.UtcNow.Add(Lifetime);
        // Only the in-memory pair sits under the lock; the file write comes after it, so two
        // concurrent Issue calls can leave the file holding the token that lost the race.
        lock (_gate)
        {
            _token = token;
            _expiresAtUtc = expiresAt;
        }
        File.WriteAllText(_filePath,
            $"TeldaLio one-time login token (superadmin username only):\r\n{token}\r\nExpires {expiresAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\r\n");
        return expiresAt;
    }

    /// <summary>
    /// Checks <paramref name="presented"/> against the active token; on a correct, unexpired match it is
    /// consumed (single-use). An expired token is discarded. Consuming or discarding also removes the token file.
    /// </summary>
    public bool Consume(string? presented)
    {
        if (string.IsNullOrWhiteSpace(presented)) return false;
        lock (_gate)
        {
            // A missing or expired token also deletes the file, so a stale token never stays on
            // disk after a failed attempt.
            if (_token is null || DateTime.UtcNow > _expiresAtUtc)
            {
                Invalidate();
                return false;
            }
            // Equal-length inputs are compared in constant time; a wrong guess leaves the token
            // active and usable until it expires.
            var ok = CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(_token),
                Encoding.UTF8.GetBytes(presented.Trim().ToUpperInvariant()));
            if (ok) Invalidate();
            return ok;
        }
    }

    /// <summary>
    /// Callers hold _gate; deleting the file is best effort, so the in-memory reset still happens
    /// if the delete fails.
    /// </summary>
    private void Invalidate()
    {
        _token = null;
        _expiresAtUtc = DateTime.MinValue;
        try
        {
            if (File.Exists(_filePath)) File.Delete(_filePath);
        }
        catch { /* best effort */ }
    }
}
