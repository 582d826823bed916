/*
 * Holds the data shapes for student receipts and refunds: paged receipt search results,
 * installment balances, cash account lookups, exchange rates and delete outcomes. The refund
 * request and its allocation lines carry DataAnnotations attributes that model validation checks
 * before any code uses the values.
 */
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Models;

public sealed record ReceiptSearchResult(
    IReadOnlyList<ReceiptListItem> Items,
    int TotalCount,
    int Page,
    int PageSize);

public sealed record InstallmentForReceipt(
    int InstallmentID,
    string FeeName,
    int InstallmentNo,
    DateTime DueDate,
    decimal OriginalAmount,
    decimal DiscountAmount,
    decimal FineAmount,
    decimal PaidAmount,
    decimal RemainingAmount,
    string Status);

public sealed record CashAccountLookup(int AccountID, string AccountCode, string AccountName);

public sealed record ExchangeRateForReceipt(decimal Rate, DateTime RateDate, string Source, long? RateID);

public sealed record ReceiptDeleteResult(string Action, string Message);

public sealed class SaveStudentRefundRequest
{
    [Range(1, int.MaxValue, ErrorMessage = "يجب اختيار الطالب")]
    public int StudentID { get; set; }

    [Required(ErrorMessage = "تاريخ الإرجاع مطلوب")]
    public DateTime RefundDate { get; set; }

    /// <summary>
    /// Unlike the other IDs here, this one has no range attribute, so zero passes validation.
    /// </summary>
    public int CashBoxAccountID { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "يجب تحديد العملة")]
    public int CurrencyID { get; set; }

    /// <summary>
    /// The double bounds apply to the decimal value, so 0 is rejected and 0.0000001 is accepted.
    /// </summary>
    [Range(0.0000001, double.MaxValue, ErrorMessage = "سعر الصرف يجب أن يكون أكبر من صفر")]
    public decimal ExchangeRate { get; set; }

    public int? CostCenterID { get; set; }

    [Required(ErrorMessage = "يجب اختيار سبب الإرجاع")]
    [MaxLength(50)]
    public string RefundReasonCode { get; set; } = "OVER_PAYMENT";

    [MaxLength(500)]
    public string? RefundReasonText { get; set; }

    [MaxLength(500)]
    public string? Notes { get; set; }

    /// <summary>
    /// Required only rejects a null list, so the default empty list still passes validation.
    /// </summary>
    [Required(ErrorMessage = "يجب تحديد قسط واحد على الأقل للإرجاع")]
    public List<StudentRefundAllocationRequest> Lines { get; set; } = [];
}

public sealed class StudentRefundAllocationRequest
{
    [Range(1, int.MaxValue, ErrorMessage = "يجب اختيار القسط")]
    public int InstallmentID { get; set; }

    [Range(0.000001, double.MaxValue, ErrorMessage = "مبلغ الإرجاع يجب أن يكون أكبر من صفر")]
    public decimal RefundAmount { get; set; }

    public int? OriginalReceiptID { get; set; }

    public int? OriginalAllocationID { get; set; }

    [Required(ErrorMessage = "يجب اختيار طريقة المعالجة المحاسبية")]
    public string AccountingTreatment { get; set; } = "CreditStudentBalance";
}
