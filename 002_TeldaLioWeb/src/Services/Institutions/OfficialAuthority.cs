namespace TeldaLio.Web.Services.Institutions;

/// <summary>
/// Official governing authority of an institution type: the ministry,
/// the directorate prefix and the parent body label.
/// </summary>
public sealed record OfficialAuthority(string MinistryAr, string DirectoratePrefixAr, string ParentBodyLabelAr)
{
    /// <summary>Ministry of Education.</summary>
    public static readonly OfficialAuthority Education =
        new("وزارة التربية", "مديرية تربية", "شؤون الأسرة و الصحة المدرسية");

    /// <summary>Ministry of Higher Education; no directorate prefix.</summary>
    public static readonly OfficialAuthority HigherEducation =
        new("وزارة التعليم العالي و البحث العلمي", null, "مجمع الكليات");

    /// <summary>No governing authority at all.</summary>
    public static readonly OfficialAuthority None = new(null, null, null);
}
