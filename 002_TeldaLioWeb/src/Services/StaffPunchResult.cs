using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>نتیجهٔ یک Punch: تایید یا خطا، به‌همراه نام و ورود/خروج برای پیام‌رسانی و نمایش.</summary>
public sealed record StaffPunchResult(string Kind, int StaffID, string FullName, string StaffCode,
    DateTime? CheckInAt, DateTime? CheckOutAt, string Message);
