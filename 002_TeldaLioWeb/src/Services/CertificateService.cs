/*
 * Defines two immutable certificate records: a list row carrying student, year, class and void
 * status, and a print row that adds gender, scores and header, footer and signature text.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed record CertificateItem(
    int CertificateID,
    string CertificateNo,
    string CertificateType,
    int StudentID,
    string StudentCode,
    string FullNameAr,
    string FullNameEn,
    int AcademicYearID,
    string YearName,
    string GradeName,
    string SectionName,
    DateTime IssueDate,
    string Notes,
    bool IsVoid,
    string VoidReason);

/// <summary>
/// BirthDate and the score and pass fields are nullable, so code that renders this record must
/// handle a missing value.
/// </summary>
public sealed record CertificatePrintData(
    int CertificateID,
    string CertificateNo,
    string CertificateType,
    string StudentCode,
    string FullNameAr,
    string FullNameEn,
    string Gender,
    DateTime? BirthDate,
    string YearName,
    string GradeName,
    string SectionName,
    DateTime IssueDate,
    decimal? TotalScore,
    decimal? TotalMax,
    decimal? Percentage,
    bool? IsPassed,
    string GradeLabel,
    string Notes,
    string HeaderText,
    string FooterText,
    string SignatureLabel);
