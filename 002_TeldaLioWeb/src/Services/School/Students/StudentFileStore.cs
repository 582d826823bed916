/*
 * Stores and serves uploaded student photos and scanned documents on the server's disk. SaveAsync
 * rejects empty or oversized uploads, identifies the file type from its leading bytes, and writes
 * it under a generated name inside _root. Find accepts only names that match the SafeName pattern
 * and returns the file's path, MIME type and student id. The id and extension it returns come from
 * the name that SaveAsync built.
 */
using TeldaLio.Web;

namespace TeldaLio.Web.Services.School.Students;

/// <summary>
/// فایل‌های تصویر و اسکن دانش‌آموز، روی دیسکِ ماشین سرور در پوشه برنامه‌داده.
/// </summary>
public sealed class StudentFileStore
{
    /// <summary>
    /// The directory is created only when SaveAsync runs, so Find returns null until the first
    /// upload.
    /// </summary>
    private readonly string _root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), daa.hnb.mS(), daa.hnb.ms(), daa.hnb.yr(), daa.hnb.adO());

    /// <summary>سقف حجم تصویر ۵ مگابایت و سند ۱۰ مگابایت.</summary>
    public const long MaxPhotoBytes = 5L * 1024 * 1024;
    public const long MaxDocumentBytes = 10L * 1024 * 1024;

    public enum Kind { Photo, NationalId, Residence, Passport, EducationApproval }

    private static readonly Dictionary<Kind, string> Prefix = new()
    {
        [Kind.Photo] = daa.hnb.BiS(), [Kind.NationalId] = daa.hnb.Bio(),
        [Kind.Residence] = daa.hnb.BiP(), [Kind.Passport] = daa.hnb.BiQ(),
        [Kind.EducationApproval] = daa.hnb.BiO(),
    };

    public const string UrlPrefix = "/api/students/files/";

    public static Kind? ParseDocType(string? docType)
        => docType?.Trim().ToLowerInvariant() switch
        {
            { } t when t == daa.hnb.Bin() || t == daa.hnb.Bio() => Kind.NationalId,
            { } t when t == daa.hnb.Bip() || t == daa.hnb.BiP() => Kind.Residence,
            { } t when t == daa.hnb.BiQ() => Kind.Passport,
            { } t when t == daa.hnb.Biq() || t == daa.hnb.BiO() => Kind.EducationApproval,
            _ => null,
        };

    public async Task<string> SaveAsync(Kind kind, int? studentId, IFormFile file)
    {
        // A photo gets the 5 MB limit and every other kind gets 10 MB, so a 6 MB scan passes and a
        // 6 MB photo fails.
        var max = kind == Kind.Photo ? MaxPhotoBytes : MaxDocumentBytes;
        if (file.Length == 0) throw new ArgumentException(daa.hnb.Kg());
        // The message shows the limit in whole megabytes: 10485760 / 1048576 gives 10.
        if (file.Length > max) throw new ArgumentException(daa.hnb.cnC() + max / (1024 * 1024) + daa.hnb.cnc());

        // The upload is buffered so its leading bytes can be checked before anything is written.
        await using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        var bytes = ms.ToArray();

        // The type comes from the file's content, not from its declared name or content type.
        var ext = DetectExtension(bytes) ?? throw new ArgumentException(kind == Kind.Photo ? daa.hnb.CjT() : daa.hnb.cnD());
        // The fourth signature that DetectExtension recognises is accepted for documents but
        // refused for photos.
        if (kind == Kind.Photo && ext == daa.hnb.Bir()) throw new ArgumentException(daa.hnb.CjT());

        Directory.CreateDirectory(_root);
        // The new GUID keeps each name unique, even when one student saves many files of the same
        // kind.
        var name = $"{Prefix[kind]}{daa.hnb.mQ()}{studentId?.ToString() ?? daa.hnb.cnd()}{daa.hnb.mQ()}{Guid.NewGuid().ToString(daa.hnb.FN())}{daa.hnb.iF()}{ext}";
        await File.WriteAllBytesAsync(Path.Combine(_root, name), bytes);
        return daa.hnb.cnE() + name;
    }

    private static readonly System.Text.RegularExpressions.Regex SafeName =
        new(daa.hnb.Bis(), System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>مسیر فایل برای نام ایمن؛ برای نام نابجا یا فایل ناموجود null.</summary>
    public (string Path, string MimeType, int? StudentId)? Find(string? name)
    {
        // A null name is matched as a fallback string, so only names that pass the pattern reach
        // Path.Combine.
        var m = SafeName.Match(name ?? daa.hnb.cr());
        if (!m.Success) return null;
        var path = Path.Combine(_root, name!);
        if (!File.Exists(path)) return null;
        // Regex group 3 selects the MIME type, and any unmatched extension gets the default.
        var mime = m.Groups[3].Value switch { var e when e == daa.hnb.yo() => daa.hnb.yp(), var e when e == daa.hnb.yP() => daa.hnb.yQ(), var e when e == daa.hnb.yR() => daa.hnb.yq(), _ => daa.hnb.BiR() };
        // If group 2 is not numeric, the student id comes back as null.
        return (path, mime, int.TryParse(m.Groups[2].Value, out var id) ? id : null);
    }

    private static string? DetectExtension(ReadOnlySpan<byte> b)
    {
        // Each check requires the buffer to be longer than the highest index it reads.
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return daa.hnb.yP();
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return daa.hnb.yo();
        if (b.Length > 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
            && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return daa.hnb.yR();
        if (b.Length > 4 && b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46) return daa.hnb.Bir();
        return null;
    }
}
