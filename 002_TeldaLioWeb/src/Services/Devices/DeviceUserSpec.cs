/*
 * Describes one user to write to a device; AllowOverwrite defaults to true when omitted.
 */
namespace TeldaLio.Web.Services.Devices;

public sealed record DeviceUserSpec(string EmployeeNo, string Name, bool Enabled, bool AllowOverwrite = true);
