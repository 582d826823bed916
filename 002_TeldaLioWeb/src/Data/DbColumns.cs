namespace TeldaLio.Web.Data;

/// <summary>Column names that readers look rows up by.</summary>
public static class DbColumns
{
    /// <summary>Columns of a user's device in client_devices.</summary>
    public static class User
    {
        public const string Id = "DeviceID";
        public const string Token = "DeviceToken";
        public const string DeviceName = "DeviceName";
        public const string Status = "Status";
        public const string UserAgent = "UserAgent";
        public const string Ip = "LastIPAddress";
        public const string IsConsole = "IsServerConsole";
        public const string CreatedAt = "FirstSeenAt";
        public const string ApprovedAt = "ApprovedAt";
        public const string LastSeenAt = "LastSeenAt";
        public const string Note = "Notes";
    }
}
