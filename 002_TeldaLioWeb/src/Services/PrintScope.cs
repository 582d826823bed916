namespace TeldaLio.Web.Services;

/// <summary>
/// Whose print queue is meant — a user's, or a client's.
/// </summary>
public readonly record struct PrintScope(int UserKey, int ClientKey)
{
    /// <summary>A user's scope.</summary>
    public static PrintScope ForUser(int userId) => new(userId, 0);

    /// <summary>A client's scope.</summary>
    public static PrintScope ForClient(int clientId) => new(0, clientId);

    /// <summary>
    /// Both keys zero; Name reports it as "system".
    /// </summary>
    public static readonly PrintScope System = new(0, 0);

    /// <summary>The scope names that requests carry, as Name gives them.</summary>
    public const string SchemaSystem = "system", SchemaUser = "user", SchemaClient = "client";

    /// <summary>
    /// UserKey is checked first, so when both keys are set the scope reads as "user".
    /// </summary>
    public string Name => UserKey > 0 ? "user" : ClientKey > 0 ? "client" : "system";
}
