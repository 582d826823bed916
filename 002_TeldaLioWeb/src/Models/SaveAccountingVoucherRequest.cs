/*
 * Holds the request body for creating or editing a multi-line accounting voucher: a header plus a
 * list of lines, with attributes giving each field's limits and validation messages.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TeldaLio.Web.Models;

/// <summary>
/// طلب إنشاء أو تعديل سند محاسبي متعدد البنود
/// </summary>
public sealed class SaveAccountingVoucherRequest
{
    [Required(ErrorMessage = "تاريخ السند مطلوب")]
    public DateTime VoucherDate { get; set; }

    /// <summary>
    /// Only 1 or 2 pass; per the message, 1 is a payment and 2 is a receipt.
    /// </summary>
    [Range(1, 2, ErrorMessage = "نوع السند يجب أن يكون 1=صرف أو 2=قبض")]
    public int ShType { get; set; }

    public int CashBoxAccountID { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "يجب تحديد العملة")]
    public int CurrencyID { get; set; }

    /// <summary>
    /// The range is inclusive, so the minimum is 0.0000001 and zero or negative rates fail.
    /// </summary>
    [Range(0.0000001, double.MaxValue, ErrorMessage = "سعر الصرف يجب أن يكون أكبر من صفر")]
    public decimal ExchangeRate { get; set; }

    public int? CenterID { get; set; }

    [MaxLength(500, ErrorMessage = "الملاحظات لا تتجاوز 500 حرف")]
    public string? Notes { get; set; }

    [MaxLength(100, ErrorMessage = "رقم الوصل لا يتجاوز 100 حرف")]
    public string? NoPaper { get; set; }

    /// <summary>
    /// A JSON body cannot set this, so it stays null unless code assigns it.
    /// </summary>
    [JsonIgnore]
    public int? QuickTypeID { get; set; }

    /// <summary>
    /// An empty list still passes Required, since the list is non-null.
    /// </summary>
    [Required(ErrorMessage = "يجب إدخال بنود السند التفصيلية")]
    public List<AccountingVoucherLineRequest> Lines { get; set; } = new();
}

/// <summary>
/// بند تفصيلي في السند المحاسبي
/// </summary>
public sealed class AccountingVoucherLineRequest
{
    [Range(1, int.MaxValue, ErrorMessage = "يجب تحديد الحساب المقابل")]
    public int AccountID { get; set; }

    /// <summary>
    /// Zero or negative amounts fail.
    /// </summary>
    [Range(0.000001, double.MaxValue, ErrorMessage = "المبلغ يجب أن يكون أكبر من صفر")]
    public decimal Amount { get; set; }

    public int? CostCenterID { get; set; }

    [MaxLength(500, ErrorMessage = "البيان لا يتجاوز 500 حرف")]
    public string? Notes { get; set; }
}
