/*
 * Two immutable records carry partner data: one also holds the linked account fields, the other
 * the editable fields with an optional PartnerID.
 */
namespace TeldaLio.Web.Services;

public sealed record PartnerDto(
    int PartnerID,
    string PartnerCode,
    string PartnerName,
    decimal SharePercent,
    int? AccountID,
    string AccountCode,
    string? NationalID,
    string? Phone,
    bool IsActive,
    string? Notes);

/// <summary>
/// Callers that omit the optional arguments get an active partner with no national ID, phone or
/// notes.
/// </summary>
public sealed record PartnerSaveRequest(
    int? PartnerID,
    string PartnerName,
    decimal SharePercent,
    string? NationalID = null,
    string? Phone = null,
    bool IsActive = true,
    string? Notes = null);
