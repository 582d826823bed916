namespace TeldaLio.Web.Models;

/// <summary>Print document keys of the print catalog that pages resolve settings for.</summary>
public static class DocumentType
{
    public const string StaffCard = "staffCard";
}

/// <summary>Keys of the branding files a print may carry.</summary>
public static class PrintAssetType
{
    public const string SchoolStamp = "school_stamp";
}
