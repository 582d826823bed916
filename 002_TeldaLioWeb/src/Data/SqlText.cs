namespace TeldaLio.Web.Data;

/// <summary>
/// Stand-in for the hidden SQL text store: A(cipher, key) stands for the decoder, which is not
/// part of this source, and returns the empty string. Nothing is decoded here.
/// </summary>
public static partial class SqlText
{
    public static string A(string cipher, string key) => string.Empty;
}
