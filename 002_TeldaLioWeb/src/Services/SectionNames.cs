using System.Linq;

namespace TeldaLio.Web.Services;

public static class SectionNames
{
    // Грейд, класс и секция склеиваются в одну метку: "9"+"А"→"9А".
    // Если класс начинается с грейда (дубль префикса), грейд отбрасывается.
    public static string Label(string? grade, string? className, string? section)
    {
        var g = Coll(grade);
        var c = Coll(className);
        var s = Coll(section);
        // An ordinal prefix check means grade "9" with class "9А" gives "9А", not "99А"; "10Б"
        // under grade "1" is also dropped.
        if (g.Length > 0 && c.Length > 0 && c.StartsWith(g, StringComparison.Ordinal))
        {
            g = "";
        }

        return string.Join("",
            new[] { g, c, s }.Where(x => x.Length > 0));
    }

    // Схлопнуть пробелы: по краям убираются, внутренние сводятся к одному.
    internal static string Coll(string? s)
    {
        // A null separator array splits on any whitespace, so null input gives "".
        return string.Join(' ',
            (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
