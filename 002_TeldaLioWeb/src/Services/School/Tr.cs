namespace TeldaLio.Web.Services.School;

/// <summary>
/// Stand-in for the timetable text lookup: Tr.txt and Tr.sql name entries of the hidden text store
/// (as daa.hnb does), which is not part of this source. Like SqlText.A, every entry returns the
/// empty string; nothing is decoded or written in its place.
/// </summary>
internal static class Tr
{
    public static string txt(string key) => string.Empty;
    public static string sql(string key) => string.Empty;
}
