/*
 * Classifies raw device access events by their Major and Minor codes: a set of accepted Minor
 * codes, parsed from a delimited string or taken from the built-in defaults, decides which events
 * count as attendance, and two switch-based methods map code pairs to display labels. IsAttendance
 * takes its accepted set as an argument, such as the one ParseAccepted builds; no state is kept
 * between calls.
 */
namespace TeldaLio.Web.Services.Devices;

/// <summary>Hikvision AcsEvent: Major=5 (Access Control)=رویداد مجوز/اجازه پرسنل.</summary>
public static class HikvisionEventCodes
{
    public const int MajorAccess = 5;

    /// <summary>کدهای Minor پیش‌فرض که حضور شمرده می‌شوند.</summary>
    public static readonly IReadOnlySet<int> DefaultAcceptedMinors = new HashSet<int>
    {
        1,
        2,
        38,
        40,
        43,
        46,
        54,
        57,
        60,
        63,
        66,
        69,
        72,
        75,
        77,
    };

    /// <summary>
    /// Invalid tokens are skipped one by one, e.g. "3، 0;x,7" yields {3, 7}, since 0 fails the
    /// positive check and x fails parsing.
    /// </summary>
    public static IReadOnlySet<int> ParseAccepted(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return DefaultAcceptedMinors;
        }

        var set = new HashSet<int>();
        // Separators are comma, Arabic comma, space and semicolon; empty entries are dropped, so
        // "1,,2" gives two tokens.
        foreach (var part in csv.Split([',', '،', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(part, out var v) && v > 0)
            {
                set.Add(v);
            }
        }

        // If every token is rejected, e.g. "0,-4,abc", the defaults come back, so a bad setting
        // cannot leave an empty set that matches no events.
        return set.Count > 0 ? set : DefaultAcceptedMinors;
    }

    /// <summary>سنجهٔ شناسایی حضور: رویداد مجوز پرسنل (Major=5) با EmployeeNo و Minor مجاز.</summary>
    public static bool IsAttendance(RawDeviceEvent e, IReadOnlySet<int> accepted)
        => e.Major == MajorAccess
           && !string.IsNullOrWhiteSpace(e.EmployeeNo)
           && accepted.Contains(e.Minor);

    /// <summary>ترجمهٔ روش احراز هویت به برچسب.</summary>
    public static string VerifyMethod(int major, int minor)
    {
        if (major != MajorAccess)
        {
            return daa.hnb.Bmn();
        }

        // The ranges do not overlap, so arm order does not change the result; Minor 5 and anything
        // above 80 reach the fallback.
        return minor switch
        {
            (>= 1 and <= 4) or (>= 6 and <= 9) => daa.hnb.aDC(),
            38 or 39 or (>= 46 and <= 49) or (>= 69 and <= 74) => daa.hnb.BmO(),
            >= 75 and <= 80 => daa.hnb.Bmo(),
            (>= 40 and <= 45) or (>= 54 and <= 68) => daa.hnb.BmP(),
            _ => daa.hnb.Bmn(),
        };
    }

    /// <summary>برچسب رویداد دستگاه برای نمایش.</summary>
    public static string Describe(int? major, int? minor)
    {
        if (major is null)
        {
            return daa.hnb.cr();
        }

        if (major is not MajorAccess)
        {
            // A null minor interpolates as an empty string here.
            return $"{daa.hnb.BmW()}{major}{daa.hnb.uS()}{minor}";
        }

        // Unlisted minors get a generic label with the number placed between two fixed parts.
        return minor switch
        {
            1 => daa.hnb.Bmp(),
            2 => daa.hnb.BmQ(),
            9 => daa.hnb.Bmq(),
            38 => daa.hnb.BmR(),
            39 => daa.hnb.Bmr(),
            40 => daa.hnb.BmS(),
            75 => daa.hnb.Bms(),
            76 => daa.hnb.BmT(),
            77 => daa.hnb.Bmt(),
            21 => daa.hnb.BmU(),
            22 => daa.hnb.Bmu(),
            23 => daa.hnb.BmV(),
            _ => $"{daa.hnb.Bmv()}{minor}{daa.hnb.fb()}",
        };
    }
}
