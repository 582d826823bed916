using System.Text.RegularExpressions;

namespace TeldaLio.Web.Services;

/// <summary>
/// Storage and retrieval for staff photo files. Files live outside wwwroot so they
/// can only be served through the API endpoint.
/// </summary>
public sealed class StaffFileStore
{
    private readonly string _root;

    /// <summary>Shared upload cap.</summary>
    public const long MaxPhotoBytes = 5 * 1024 * 1024;

    /// <summary>URL prefix used when exposing a photo's stored name over the API.</summary>
    public const string UrlPrefix = "/api/school/staff/files/";

    // Only safe, plain filenames may be served — stops path traversal outright.
    private static readonly Regex SafeName = new("^[a-zA-Z0-9._-]{1,120}$", RegexOptions.Compiled);

    public StaffFileStore()
    {
        _root = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "TeldaLio", "staff-files");
    }

    /// <summary>
    /// Saves the uploaded photo as a JPEG/PNG/WebP file with a random name and
    /// returns the public URL. Throws ArgumentException for an empty/oversized
    /// file or an unsupported image format.
    /// </summary>
    public async Task<string> SavePhotoAsync(int staffId, IFormFile file)
    {
        // Checked before copying so an oversized upload is never buffered in memory.
        if (file.Length == 0) throw new ArgumentException("empty file");
        if (file.Length > MaxPhotoBytes) throw new ArgumentException("file too large");

        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        return await SavePhotoBytesAsync(staffId, ms.ToArray());
    }

    /// <summary>
    /// Saves photo bytes and returns the public URL, under the same size and
    /// format rules.
    /// </summary>
    public async Task<string> SavePhotoBytesAsync(int staffId, byte[] bytes)
    {
        // Checked again because callers can reach this method without going through
        // SavePhotoAsync.
        if (bytes.Length == 0) throw new ArgumentException("empty file");
        if (bytes.Length > MaxPhotoBytes) throw new ArgumentException("file too large");

        // Only accept images, identified by their real byte signature rather
        // than by the (easily forged) filename or content-type header.
        var ext = DetectExtension(bytes);
        if (ext is null) throw new ArgumentException("unsupported image type");

        // Creating the folder on every save means a deleted folder is rebuilt instead of making
        // the write fail.
        Directory.CreateDirectory(_root);
        // With staffId 7 this gives "staff-7-" followed by 32 hex digits and the extension, so a
        // photo name never ends in "-dev.jpg".
        var name = $"staff-{staffId}-{Guid.NewGuid():N}{ext}";
        await File.WriteAllBytesAsync(Path.Combine(_root, name), bytes);
        return UrlPrefix + name;
    }

    /// <summary>
    /// Stores a small JPEG face crop for a staff member, replacing any previous
    /// one. No-op for empty/oversized input.
    /// </summary>
    public async Task SaveDeviceFaceAsync(int staffId, byte[] jpeg)
    {
        // Unlike the photo save, bad input is dropped silently and the bytes are never checked for
        // a JPEG signature.
        if (jpeg.Length == 0 || jpeg.Length > MaxPhotoBytes) return;
        Directory.CreateDirectory(_root);
        // The fixed name per staffId makes each save overwrite the previous crop.
        await File.WriteAllBytesAsync(
            Path.Combine(_root, $"staff-{staffId}-dev.jpg"), jpeg);
    }

    /// <summary>
    /// Loads a staff member's stored device-captured face crop for verification.
    /// Tries the dedicated device crop first, then falls back to the staff's own
    /// photo when that photo is a small JPEG. Returns null when nothing usable
    /// is stored.
    /// </summary>
    public async Task<byte[]?> LoadDeviceFaceAsync(int staffId, string? photoPath)
    {
        var devPath = Path.Combine(_root, $"staff-{staffId}-dev.jpg");
        // A stored device crop always wins over the photo, whatever photoPath says.
        if (File.Exists(devPath)) return await File.ReadAllBytesAsync(devPath);

        // Fall back to the photo only if it resolves to a genuine stored file.
        if (string.IsNullOrEmpty(photoPath) || !photoPath.StartsWith(UrlPrefix, StringComparison.Ordinal))
            return null;
        var found = Find(photoPath[UrlPrefix.Length..]);
        // Only the extension decides this, and Find maps only ".jpg" to image/jpeg, so a stored
        // PNG or WebP photo never falls back here.
        if (found is null || found.Value.contentType != "image/jpeg") return null;

        // Only small (headshot-sized) photos are eligible to be a template.
        var info = new FileInfo(found.Value.path);
        // Only stored photos from 1 byte up to 204,799 bytes (200 * 1024 - 1) are returned; a file
        // of exactly 200 KiB is rejected.
        if (info.Length <= 0 || info.Length >= 200 * 1024) return null;
        return await File.ReadAllBytesAsync(found.Value.path);
    }

    /// <summary>
    /// Resolves a stored file by its (sanitised) name. Returns null when the
    /// name is unsafe or the file is missing.
    /// </summary>
    public (string path, string contentType)? Find(string name)
    {
        // The pattern allows no path separators, but "." and ".." still match, so any name that
        // passes is combined with _root as given.
        var m = SafeName.Match(name ?? "");
        if (!m.Success) return null;
        var path = Path.Combine(_root, name);
        if (!File.Exists(path)) return null;

        // The content type follows the stored extension; anything that is not
        // JPEG or PNG is served as WebP.
        var ext = Path.GetExtension(name);
        // Every extension other than ".jpg" and ".png" becomes image/webp, including any file with
        // no extension that passes SafeName.
        var contentType = ext switch
        {
            ".jpg" => "image/jpeg",
            ".png" => "image/png",
            _ => "image/webp",
        };
        return (path, contentType);
    }

    // Maps known image magic bytes to this store's fixed save extension, or null if the
    // bytes aren't a recognized image.
    private static string? DetectExtension(ReadOnlySpan<byte> b)
    {
        // The length tests guard the indexes read next, and each requires at least one byte more
        // than it indexes.
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            return ".png"; // PNG signature: 89 50 4E 47
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
            return ".jpg"; // JPEG: FF D8 FF
        if (b.Length > 12
            && b[0] == (byte)'R' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'F'
            && b[8] == (byte)'W' && b[9] == (byte)'E' && b[10] == (byte)'B' && b[11] == (byte)'P')
            return ".webp"; // RIFF container: "RIFF" <4-byte size> "WEBP"
        return null;
    }
}
