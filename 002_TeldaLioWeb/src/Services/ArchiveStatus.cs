using System.IO.Compression;
using System.Security.Cryptography;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Reports archive storage state for the dashboard; AutoArchiveEnabled defaults to true when not
/// supplied.
/// </summary>
public sealed record ArchiveStatus(
    bool    Enabled,       // حافظه فیزیکی روشانه شده؟
    string  Root,              // مسیر ریشه حافظه
    bool    Exists,            // آیا استیک متصل است؟
    bool    Writable,          // آیا سیستم می‌تواند فایل بسازد؟
    string  Message,           // پیام برای نمایش در داشبورد
    bool    AutoArchiveEnabled = true  // AdminSetting
);
