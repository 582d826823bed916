/*
 * Carries license data: product, type, bound machine id, customer, database mode and limits, issue
 * and optional expiry times, and a signature string. Strings default to non-null values, and
 * DbMode starts as Single.
 */
using System;

namespace TeldaLio.Web.Services.Licensing
{
    public sealed class LicenseModel
    {
        public string Product { get; set; } = "";
        public string Type { get; set; } = "";
        public string MachineId { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string DbMode { get; set; } = "Single";
        public string SingleDatabaseName { get; set; } = "";
        public DateTime IssuedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int MaxDatabases { get; set; }
        public int MaxClients { get; set; }
        public string Sig { get; set; } = "";
    }
}
