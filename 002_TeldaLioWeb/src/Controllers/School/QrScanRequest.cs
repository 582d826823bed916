namespace TeldaLio.Web.Controllers.School
{
    /// <summary>📷 QR کارت اینترنتی — اسکن اتوماتیک توسط دستگاه ثابت مدرسه (Stage 10).</summary>
    public sealed record QrScanRequest(
        int StudentID, int? ClassID, int? SectionID,
        int? AcademicYearID, DateTime? Date, string? Status);
}
