namespace TeldaLio.Web.Services;

/// <summary>
/// سقف‌های معقول برای ورودی‌های مالی: مبلغ، تعداد و نرخ ارز.
/// </summary>
public static class MoneyLimits
{
    /// <summary>بیشینهٔ مبالغ و مانده‌ها.</summary>
    public const decimal MaxAmount = 1000000000000m;

    /// <summary>بیشینهٔ تعدادها.</summary>
    public const decimal MaxQuantity = 1000000000m;

    /// <summary>بیشینهٔ نرخ ارز.</summary>
    public const decimal MaxExchangeRate = 1000000m;

    /// <summary>آیا قدرمطلق مبلغ از سقف فراتر می‌رود؟</summary>
    public static bool ExceedsAmount(decimal value) => Math.Abs(value) > MaxAmount;

    /// <summary>آیا قدرمطلق تعداد از سقف فراتر می‌رود؟</summary>
    public static bool ExceedsQuantity(decimal value) => Math.Abs(value) > MaxQuantity;

    /// <summary>آیا نرخ از سقف بیشتر است؟</summary>
    public static bool ExceedsRate(decimal value) => value > MaxExchangeRate;

    /// <summary>پیام یکسان برای مبالغ.</summary>
    public static string AmountMessage(string what) => $"{what} نمی‌تواند بیشتر از {MaxAmount:N0} باشد.";

    /// <summary>پیام یکسان برای تعداد.</summary>
    public static string QuantityMessage(string what) => $"{what} نمی‌تواند بیشتر از {MaxQuantity:N0} باشد.";

    /// <summary>پیام یکسان برای نرخ.</summary>
    public static string RateMessage() => $"نرخ ارز نمی‌تواند بیشتر از {MaxExchangeRate:N0} باشد.";
}
