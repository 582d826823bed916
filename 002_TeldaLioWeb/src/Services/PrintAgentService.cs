/*
 * Immutable records for a print agent's greeting (its machine and printers), a known print client
 * with its seen times and online flag, and a logical printer linked to a client by key.
 */
namespace TeldaLio.Web.Services;

public sealed record AgentPrinterReport(string Name, bool IsDefault, IReadOnlyList<string> Papers, bool Color);
public sealed record AgentHello(string MachineName, string WindowsUser, string AgentVersion, string DefaultPrinter, IReadOnlyList<AgentPrinterReport> Printers);

/// <summary>
/// LastSeenAt is nullable while FirstSeenAt is not.
/// </summary>
public sealed record PrintClientInfo(
    int ClientID,
    string DisplayName,
    string MachineName,
    string WindowsUser,
    string AgentVersion,
    string DefaultPrinter,
    bool IsActive,
    DateTime FirstSeenAt,
    DateTime? LastSeenAt,
    bool Online,
    IReadOnlyList<AgentPrinterReport> Printers);

/// <summary>
/// PaperSizes is one string here, whereas AgentPrinterReport holds its papers as a list.
/// </summary>
public sealed record LogicalPrinter(int PrinterID, int ClientKey, string DisplayName, string SystemName,
    string PrinterType, string ColorMode, string PaperSizes, bool IsActive, string? Notes);
