using System.Diagnostics;

namespace TeldaLio.Web.Services.Common;

/// <summary>Opens a folder in the file manager of the desktop the server runs on.</summary>
public static class UserSessionLauncher
{
    public static bool OpenFolder(string path, out string? error)
    {
        try
        {
            var opener = OperatingSystem.IsWindows() ? "explorer.exe" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
            using var process = Process.Start(new ProcessStartInfo(opener) { ArgumentList = { path }, UseShellExecute = false });
            error = process is null ? "تعذر تشغيل مدير الملفات." : null;
            return process is not null;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
