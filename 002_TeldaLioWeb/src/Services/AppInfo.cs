/*
 * Exposes the assembly's informational version with any '+' suffix dropped, defaulting to 0.0.0.
 */
namespace TeldaLio.Web.Services;

using System.Reflection;

public static class AppInfo
{
    public static readonly string Version = (typeof(AppInfo).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];
}
