/*
 * Shapes of voucher data, a detail line and a full voucher built from a header plus its lines, and
 * two request bodies whose validation attributes require a review note or a cancellation reason.
 */
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Models;

/// <summary>سطر تفصيل السند.</summary>
public sealed record VoucherDetailLine(
    int SbID,
    int AccountID,
    string AccountCode,
    string AccountName,
    decimal AmountFC,
    decimal AmountBC,
    int? CostCenterID,
    string? CostCenterName,
    string? Notes);

/// <summary>الرأس + السطور.</summary>
public sealed record VoucherFull(
    VoucherListItem Header,
    IReadOnlyList<VoucherDetailLine> Lines,
    int? RegHeadID,
    string? RegHeadCode,
    int? CenterID = null,
    string? CenterName = null);

/// <summary>طلب المراجعة.</summary>
public sealed class ReviewVoucherRequest
{
    /// <summary>
    /// Required also rejects empty or whitespace-only text, so the empty default fails validation
    /// until a note is set; MaxLength caps it at 500.
    /// </summary>
    [Required(ErrorMessage = "ملاحظات المراجعة مطلوبة")]
    [MaxLength(500)]
    public string Notes { get; set; } = string.Empty;
}

/// <summary>طلب الإلغاء.</summary>
public sealed class CancelVoucherRequest
{
    /// <summary>
    /// Same rule as the review note: blank or whitespace-only fails, at most 500 characters.
    /// </summary>
    [Required(ErrorMessage = "سبب الإلغاء مطلوب")]
    [MaxLength(500)]
    public string Reason { get; set; } = string.Empty;
}
