namespace TeldaLio.Web.Services.Licensing;

/// <summary>
/// Vendor (software house) contact shown on the activation/lock page so users know who to
/// call. Deliberately compile-time constants, not read from the database.
/// </summary>
public static class VendorContact
{
    /// <summary>Vendor / software house name.</summary>
    public const string Name = "مؤسسة نموذجية للتقنية";

    /// <summary>Display form of the vendor's number.</summary>
    public const string WhatsApp = "07700000000";

    /// <summary>Link built from a fixed literal, never from user input.</summary>
    public const string WhatsAppLink = "https://wa.me/9647700000000";
}
