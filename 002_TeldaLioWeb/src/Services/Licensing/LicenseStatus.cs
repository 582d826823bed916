/*
 * An immutable record of license state, customer and database details, client limit, trial day
 * counts, license file path and message. The support properties read VendorContact again each time
 * they are accessed.
 */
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
        public string SupportName => VendorContact.Name;
        public string SupportWhatsApp => VendorContact.WhatsApp;
        public string SupportLink => VendorContact.WhatsAppLink;
    }
}
