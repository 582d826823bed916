namespace TeldaLio.Web.Models.Pos;

/// <summary>خط دسته‌بندی مغایرت در فرم شمارش: روش پرداخت × حساب مقصد F43</summary>
public sealed record PosCountLineDto(int? PaymentMethodID, string MethodName, int SettlementAccountID,
                                     string AccountCode, string AccountName, bool IsCashDrawer,
                                     decimal Expected, decimal Counted, decimal Difference, string Notes);

/// <summary>فرم بستن ظرف صندوق: محاسبه‌ی مورد انتظار/مغایرت + هشدارها</summary>
public sealed record PosCloseFormDto(PosShiftDto Shift, IReadOnlyList<PosCountLineDto> Lines,
                                     int HeldCount, string Warning);

/// <summary>مبلغ شمارش‌شده برای یک دسته مغایرت غیرنقدی در درخواست بستن</summary>
public sealed record PosCloseCountInput(int? PaymentMethodID, int SettlementAccountID,
                                        decimal CountedAmount, string Notes);

/// <summary>درخواست بستن شیفت: موجودی فیزیکی نقدی + شمارش سایر روش‌ها (F42)</summary>
public sealed record PosCloseShiftRequest(decimal CountedCash, List<PosCloseCountInput> OtherCounts, string Notes);

/// <summary>گزارش بستن شیفت با DifferenceEntryID سند مغایرت صندوق</summary>
public sealed record PosShiftReportDto(PosShiftDto Shift, PosShiftTotalsDto Totals,
                                       IReadOnlyList<PosCountLineDto> Counts,
                                       int? DifferenceEntryID, string DifferenceEntryCode, string Message);
