/*
 * Replaces a placeholder database password in the `DefaultConnection` string with a secret read
 * from a local file. `ResolveConnectionString` does nothing unless the configured password is
 * exactly `@secure`. In that case it reads the file at `AppSecretPath`, which must start with
 * `dpapi:` followed by base64 text. It decrypts that data through Windows DPAPI using a fixed
 * entropy string, then layers the rebuilt connection string over the existing configuration.
 * Decryption works only on Windows.
 */
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace TeldaLio.Web.Services.Security;

public static class DbSecretStore
{
    public const string Placeholder = "@secure";
    /// <summary>
    /// DPAPI requires the same entropy at decrypt time as was used to protect the data, so changing
    /// this string makes existing secret files unreadable.
    /// </summary>
    private const string AppEntropy = "TeldaLio.DbApp.v1";

    public static string AppSecretPath
    {
        get
        {
            // The environment variable overrides the default root. Without it, the path falls
            // under the common application data folder:
            // CommonApplicationData\TeldaLio\Web\secrets\db.secure.
            var root = Environment.GetEnvironmentVariable("MELROLIA_SECRETS_DIR");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TeldaLio", "Web");
            }
            return Path.Combine(root, "secrets", "db.secure");
        }
    }

    public static void ResolveConnectionString(ConfigurationManager configuration)
    {
        var current = configuration.GetConnectionString("DefaultConnection");
        // A missing or empty connection string is left as it is.
        if (string.IsNullOrEmpty(current)) return;

        var builder = new MySqlConnectionStringBuilder(current);
        if (!string.Equals(builder.Password, Placeholder, StringComparison.Ordinal)) return; // ذخيرة قديمة بكلمة عادية: تعمل كما هي
        // Any read, format or decryption failure throws here, so a placeholder configuration never
        // continues with an unresolved password.
        builder.Password = ReadAppSecret();
        // An in-memory source added last takes precedence over earlier sources for the same key,
        // so later reads of `DefaultConnection` see the resolved password.
        configuration.AddInMemoryCollection(new[]
        {
            new KeyValuePair<string, string?>("ConnectionStrings:DefaultConnection", builder.ConnectionString)
        });
    }

    private static string ReadAppSecret()
    {
        var path = AppSecretPath;
        string data;
        try
        {
            // `Trim` drops surrounding whitespace such as a trailing newline before the prefix
            // check and base64 decoding.
            data = File.ReadAllText(path, System.Text.Encoding.UTF8).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are wrapped with the path; other exceptions propagate
            // unchanged.
            throw new InvalidOperationException($"ملف سر قاعدة البيانات غير مقروء: {path}. ({ex.Message}) أعد تركيب النظام.", ex);
        }
        if (!data.StartsWith("dpapi:", StringComparison.Ordinal))
            throw new InvalidOperationException($"صيغة ملف سر قاعدة البيانات غير صحيحة: {path}");
        // Skips the six-character `dpapi:` prefix; invalid base64 after it throws
        // `FormatException`.
        var plain = Unprotect(Convert.FromBase64String(data.Substring(6)), System.Text.Encoding.UTF8.GetBytes(AppEntropy));
        return System.Text.Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Makes DPAPI fail instead of showing any prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// `SetLastError` lets `GetLastWin32Error` report the native failure code in the exception
    /// message.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn, nint ppszDataDescr, ref DataBlob pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// Field order and types follow the native `DATA_BLOB` layout of a length and a pointer;
    /// reordering them breaks the call.
    /// </summary>
    private struct DataBlob
    {
        public int cbData;
        public nint pbData;
    }

    private static byte[] Unprotect(byte[] cipher, byte[] entropy)
    {
        // Checked before any handles are pinned, so nothing needs freeing on this path.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("سر التشفير المحلي مدعوم على ويندوز فقط.");

        var input = new DataBlob();
        var output = new DataBlob();
        var entropyBlob = new DataBlob();
        // Both arrays are pinned so the garbage collector cannot move them while native code reads
        // from their addresses.
        var cipherHandle = System.Runtime.InteropServices.GCHandle.Alloc(cipher, System.Runtime.InteropServices.GCHandleType.Pinned);
        var entropyHandle = System.Runtime.InteropServices.GCHandle.Alloc(entropy, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            input.cbData = cipher.Length;
            input.pbData = cipherHandle.AddrOfPinnedObject();
            entropyBlob.cbData = entropy.Length;
            entropyBlob.pbData = entropyHandle.AddrOfPinnedObject();
            if (!CryptUnprotectData(ref input, nint.Zero, ref entropyBlob, nint.Zero, nint.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output))
                throw new InvalidOperationException($"فشل فك حماية سر قاعدة البيانات: {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}");
            var plain = new byte[output.cbData];
            // Copies the native buffer into managed memory before `finally` releases it.
            System.Runtime.InteropServices.Marshal.Copy(output.pbData, plain, 0, output.cbData);
            return plain;
        }
        finally
        {
            cipherHandle.Free();
            entropyHandle.Free();
            // `pbData` stays zero when the call fails, so `LocalFree` runs only on a buffer that
            // DPAPI allocated.
            if (output.pbData != nint.Zero) LocalFree(output.pbData);
        }
    }
}
