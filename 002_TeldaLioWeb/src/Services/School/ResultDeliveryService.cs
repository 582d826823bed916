using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// Student details shown when handing over a report card or certificate; Delivered, DeliveredAt and
/// ReceiverName carry the handover status, and Balance the outstanding fee.
/// </summary>
public sealed record ResultStudentMeta(
    int StudentID, string StudentCode, string? FullName, string? ExamNumber,
    string? RegistryNumber, string? Gender, DateTime? BirthDate, string? BirthPlace,
    string? GradeName, string? SectionName, string? YearName,
    bool IsTerminalGrade = false, bool Delivered = false, DateTime? DeliveredAt = null, string? ReceiverName = null,
    decimal Balance = 0m);

/// <summary>
/// Pairs a student's details with their transcript so both print together in a batch.
/// </summary>
public sealed record BulkStudentDocument(ResultStudentMeta Meta, StudentTranscript Transcript);

/// <summary>
/// Records a handover of one document type for a student, academic year and exam round.
/// </summary>
public sealed record SaveDeliveryRequest(
    int StudentID, int AcademicYearID, string DocumentType, int ExamRound,
    bool Delivered, string? ReceiverName, string? ReceiverRelation,
    string? DocumentNumber, string? Notes);

/// <summary>
/// The document type a blank request falls back to: the same hidden-store entry that
/// ResultFormsService.SaveDeliveryAsync records a blank type under, so readers see those handovers.
/// </summary>
public static class DocumentTypes
{
    public static string Result => daa.hnb.cgJ();
}
