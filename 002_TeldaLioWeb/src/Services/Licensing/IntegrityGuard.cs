/*
 * Checks the running assembly against an RSA signature stored in a file next to it, named after
 * the assembly with .sig appended. EnforceOrThrow calls IsTamperedDefinitely, which reports
 * tampering only when a signature file exists, decodes, and fails verification against the
 * embedded public key. An empty assembly path, a missing or malformed signature file, or any
 * exception counts as not tampered. IsSigned only checks that the signature file exists and does
 * not verify it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace TeldaLio.Web.Services.Licensing
{
    public static class IntegrityGuard
    {
        /// <summary>
        /// Public key in .NET XML form. The signature file verifies only if it was made with the
        /// matching private key over the assembly's exact bytes.
        /// </summary>
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>tGCA279a8iab3J7EoJv6UH+oB5D/lr0PuqlmctVyPdbKJuCmRKAivD5nksAzKioro4SZggpBHI/JItznzyAqVWl1A9efoRS1cdBQIvkHrAuKV6Ze6nrKfn2lgvvkgV7Ln5O0H5/KoYlDG+bpRpWr56r0HIDumWjKG8utEld2M160X45U3f64gi1d36hjQt9FfkOh/vHVW1Dl9VV++CEeY7l+XcQtiSj/DE+MN8W50Mx31vFsD6YmYmhCZg6C5q+NfUWum3iUZvLrl/FZnjcrGZAklabneJ0gAOYLD6b7IElO0XTOi32vBysS35ARKkS7z01HoMu+Rypz2g1fKSO0uQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private const string SignatureSuffix = ".sig";

        /// <summary>یکپارچگی فایل اجرایی را چک می‌کند و در صورت دستکاری استثنا می‌دهد.</summary>
        public static void EnforceOrThrow()
        {
            if (IsTamperedDefinitely())
            {
                throw new InvalidOperationException("یکپارچگی فایل‌های اجرایی برنامه تایید نشد. لطفاً برنامه را از صفحهٔ تولید مجدد دریافت کنید.");
            }
        }

        /// <summary>
        /// فقط وقتی می‌گوییم tamper است که فایل امضا وجود داشته باشد و تایید نشود.
        /// اگر فایل امضا نباشد، می‌گوییم tampered=false (dev flow).
        /// </summary>
        public static bool IsTamperedDefinitely()
        {
            try
            {
                var own = GetOwnAssemblyPath();
                // Location is empty for assemblies loaded from bytes or bundled into a single
                // file, so such builds are never reported as tampered.
                if (string.IsNullOrEmpty(own) || !File.Exists(own))
                {
                    return false;
                }

                var sigPath = own + SignatureSuffix;
                if (!File.Exists(sigPath))
                {
                    return false; // tree fresh از git / dev → ignore
                }

                byte[] sigBytes;
                try
                {
                    // The signature is read as base64 text, and a file that cannot be decoded is
                    // treated like an unsigned build.
                    sigBytes = Convert.FromBase64String(File.ReadAllText(sigPath).Trim());
                }
                catch
                {
                    return false; // malformed → ignore
                }

                byte[] data;
                // FileShare.ReadWrite lets the read succeed while another handle holds the
                // assembly open.
                using (var fs = new FileStream(own, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var ms = new MemoryStream())
                {
                    fs.CopyTo(ms);
                    data = ms.ToArray();
                }

                using var rsa = RSA.Create();
                rsa.FromXmlString(PublicKeyXml);
                // VerifyData hashes the whole file with SHA-256 and checks a PKCS#1 v1.5
                // signature, and the result is negated so that a mismatch returns true.
                return !rsa.VerifyData(data, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsSigned()
        {
            try
            {
                var own = GetOwnAssemblyPath();
                return !string.IsNullOrEmpty(own) && File.Exists(own + SignatureSuffix);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns either a non-empty path or null, swallowing any exception.
        /// </summary>
        private static string GetOwnAssemblyPath()
        {
            try
            {
                var loc = Assembly.GetExecutingAssembly().Location;
                return string.IsNullOrEmpty(loc) ? null : loc;
            }
            catch
            {
                return null;
            }
        }
    }
}
