namespace TeldaLio.Web.Services;

/// <summary>
/// Wording and fixed values of the POS shift screens: shift state, account kinds, and the messages
/// that opening, counting and closing a shift show.
/// </summary>
public static class VocabUi
{
    /// <summary>pos_shifts.Status of an open shift (a closed one is 2).</summary>
    public const string ShiftOpen = "1";
    public const string AccKindAsset = "Asset";
    public const string AccSourcePos = "PosMachineCash";
    /// <summary>Code prefix of a cash-difference entry (PosLedger.CashDifferenceCodePrefix).</summary>
    public const string PosDocTypeFromBack = "CD";

    public const string PosLineCash = "نقد صندوق";
    public const string PosDiffExcess = "اضافه صندوق";
    public const string PosDiffShortage = "کسری صندوق";

    public const string PosBlockShiftOpen = "شما یک شیفت باز دارید؛ ابتدا آن را ببندید.";
    public const string PosBlockNoCashAccount = "هیچ صندوقی برای پایانه فروش تعریف نشده است.";
    public const string PosBlockAllCashBoxesBusy = "همه صندوق‌ها در شیفت باز دیگری هستند.";
    public const string PosCashBoxBusyOtherShift = "این صندوق در شیفت باز کاربر دیگری است.";

    public const string PosErrCashBoxRequired = "صندوق شیفت انتخاب نشده است.";
    public const string PosErrCashBoxNotFound = "صندوق یافت نشد.";
    public const string PosErrCashBoundToAccountPrefix = "شما فقط با صندوق «";
    public const string PosErrCashBoundToAccountSuffix = "» می‌توانید شیفت باز کنید.";
    public const string PosErrNegativeOpeningCash = "موجودی اول شیفت نمی‌تواند منفی باشد.";
    public const string PosErrNegativeCountedCash = "موجودی شمارش‌شده نمی‌تواند منفی باشد.";
    public const string PosErrOpenShiftReadFailed = "شیفت باز شد اما خواندن آن ممکن نشد.";
    public const string PosErrShiftNotFound = "شیفت یافت نشد.";
    public const string PosErrShiftAlreadyClosed = "این شیفت قبلاً بسته شده است.";
    public const string PosErrShiftNotYours = "این شیفت متعلق به کاربر دیگری است.";
    public const string PosErrNeedOpenShiftBeforeBilling = "برای صدور فاکتور ابتدا شیفت باز کنید.";
    public const string PosErrAccountPrefix = "حساب «";
    public const string PosErrNotAssetSuffix = "» از نوع دارایی نیست.";
    public const string PosErrNotDetailSuffix = "» حساب تفصیلی نیست.";
    public const string PosErrIsCashIncomeSuffix = "» صندوق پایانه فروش نیست.";
    public const string PosRuleMissingPrefix = "حساب قاعده «";
    public const string PosRuleMissingSuffix = "» در تنظیمات پایانه تعیین نشده است.";

    public const string PosCloseFormNoBillNote = "در این شیفت فاکتوری صادر نشده است.";
    public const string PosCashNoDifference = "شیفت بدون مغایرت بسته شد.";
    public const string PosCashExcessRecorded = "اضافه صندوق به مبلغ ";
    public const string PosCashExcessSuffix = " ثبت شد.";
    public const string PosCashShortageRecorded = "کسری صندوق به مبلغ ";
    public const string PosCashShortageSuffix = " ثبت شد.";
    public const string PosReportStillOpen = "شیفت هنوز باز است.";
    public const string PosReportClosedOk = "شیفت بسته شده است.";
}

/// <summary>Status values of a POS shift.</summary>
public static class PosShiftStatus
{
    public const string Open = VocabUi.ShiftOpen;
}
