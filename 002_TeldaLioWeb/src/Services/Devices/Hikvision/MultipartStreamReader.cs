using Microsoft.AspNetCore.WebUtilities;

namespace TeldaLio.Web.Services.Devices.Hikvision;

/// <summary>One part of a multipart response: its Content-Type and its body.</summary>
public sealed record MultipartPart(string? ContentType, byte[] Body);

/// <summary>Reads the parts of a long-lived multipart response one at a time (ASP.NET Core's MultipartReader).</summary>
public sealed class MultipartStreamReader(Stream stream, string boundary)
{
    private readonly MultipartReader _reader = new(boundary, stream);

    /// <summary>The next part, or null when the response has ended.</summary>
    public async Task<MultipartPart?> ReadPartAsync(CancellationToken ct)
    {
        var section = await _reader.ReadNextSectionAsync(ct);
        if (section is null) return null;
        using var body = new MemoryStream();
        await section.Body.CopyToAsync(body, ct);
        return new MultipartPart(section.ContentType, body.ToArray());
    }
}
