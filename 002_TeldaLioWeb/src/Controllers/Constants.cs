namespace TeldaLio.Web.Controllers;

/// <summary>Values the controllers of this namespace answer with.</summary>
public static class Constants
{
    /// <summary>Media type of a print page image.</summary>
    public const string PngContentType = "image/png";
}
