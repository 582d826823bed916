namespace TeldaLio.Web.Services;

/// <summary>
/// The states a <see cref="PrintJob"/> passes through in <see cref="PrintJobQueue"/>: Waiting for
/// its pages, Queued for the client's agent, Printing once an agent took it, then Done, Failed or
/// Expired.
/// </summary>
public static class PrintJobStatus
{
    public const string Waiting = "waiting";
    public const string Queued = "queued";
    public const string Printing = "printing";
    public const string Done = "done";
    public const string Failed = "failed";
    public const string Expired = "expired";
}

/// <summary>Page orientation of a print job, as the print agent reads it.</summary>
public static class PrintOrientation
{
    public const string Portrait = "Portrait";
    public const string Landscape = "Landscape";
}

/// <summary>Colour mode of a print job, as the print agent reads it.</summary>
public static class PrintColorMode
{
    public const string Color = "color";
    public const string Mono = "mono";
}
