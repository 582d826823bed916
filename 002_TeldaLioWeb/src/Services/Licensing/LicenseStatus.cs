using System;

namespace TeldaLio.Web.Services.Licensing
{
    /// <summary>نمای وضعیت لایسنس برای UI.</summary>
    public sealed record LicenseStatus(
        string State,
        string StateLabel,
        bool IsBlocked,
        string MachineId,
        string CustomerName,
        string DbMode,
        string SingleDatabaseName,
        DateTime? ExpiresAt,
        int MaxClients,
        int TrialDaysTotal,
        int TrialDaysLeft,
        string LicenseFilePath,
        string Message)
    {
        public string SupportName => LicenseConstants.SupportName;
        public string SupportWhatsApp => LicenseConstants.SupportWhatsApp;
        public string SupportLink => LicenseConstants.SupportLink;
    }
}
