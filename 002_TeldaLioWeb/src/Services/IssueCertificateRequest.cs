namespace TeldaLio.Web.Services
{
    /// <summary>
    /// DTO for certificate issuance.
    /// </summary>
    public sealed record IssueCertificateRequest(
        int StudentID,
        int AcademicYearID,
        string CertificateType,
        DateTime IssueDate,
        string? Notes);
}
