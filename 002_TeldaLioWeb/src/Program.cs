using System.Reflection;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using TeldaLio.Web;
using TeldaLio.Web.Data;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Hubs;

var builder = WebApplication.CreateBuilder(args);
TeldaLio.Web.Services.Security.DbSecretStore.ResolveConnectionString(builder.Configuration);

builder.Services.AddSingleton<MelroliaConnectionFactory>();
builder.Services.AddSingleton<StartupGate>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();
builder.Services.AddMemoryCache();

// Every class that a controller, filter or background service asks for, and every *Service class,
// is registered from this assembly; those a background service needs live as singletons.
var types = typeof(Program).Assembly.GetTypes();
var hosted = types.Where(t => !t.IsAbstract && typeof(BackgroundService).IsAssignableFrom(t)).ToList();
var singletons = new HashSet<Type>();
var scoped = new HashSet<Type>();
void Register(Type t, HashSet<Type> into)
{
    if (t.Assembly != typeof(Program).Assembly || hosted.Contains(t) || singletons.Contains(t) || !into.Add(t)) return;
    foreach (var c in t.GetConstructors())
        foreach (var p in c.GetParameters())
        {
            var dep = p.ParameterType.IsInterface || p.ParameterType.IsAbstract
                ? types.FirstOrDefault(i => !i.IsAbstract && i.IsClass && p.ParameterType.IsAssignableFrom(i)) ?? p.ParameterType
                : p.ParameterType;
            if (dep.IsClass && !dep.IsAbstract && dep != typeof(string) && !hosted.Contains(dep)) Register(dep, into);
        }
}
foreach (var t in hosted) foreach (var c in t.GetConstructors()) foreach (var p in c.GetParameters()) Register(p.ParameterType, singletons);
// Queues, caches and the local recovery token keep their state for the life of the program;
// the database start-up service takes the installer from the root provider.
foreach (var t in types.Where(t => t.IsClass && !t.IsAbstract && (t.Name.EndsWith("Queue") || t.Name.EndsWith("Cache") || t.Name == "LocalRecoveryTokenService" || t.Name == "DatabaseInstallerService"))) Register(t, singletons);
foreach (var t in types.Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && !t.IsNested
             && (typeof(ControllerBase).IsAssignableFrom(t) || typeof(Microsoft.AspNetCore.Mvc.Filters.IFilterMetadata).IsAssignableFrom(t)
                 || (t.Name.EndsWith("Service") && !hosted.Contains(t) && t.Namespace?.StartsWith("TeldaLio.Web.Services") == true))))
    foreach (var c in t.GetConstructors()) foreach (var p in c.GetParameters()) Register(p.ParameterType, scoped);
foreach (var t in types.Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && !t.IsNested && !hosted.Contains(t)
             && t.Name.EndsWith("Service") && t.Namespace?.StartsWith("TeldaLio.Web.Services") == true && t.GetConstructors().Length > 0))
    Register(t, scoped);
foreach (var t in singletons.Concat(scoped).Where(t => t != typeof(MelroliaConnectionFactory) && t != typeof(StartupGate)))
{
    if (t.GetConstructors().Length == 0 || t.IsSubclassOf(typeof(Delegate)) || typeof(Exception).IsAssignableFrom(t)) continue;
    if (singletons.Contains(t)) builder.Services.AddSingleton(t); else builder.Services.AddScoped(t);
    foreach (var i in t.GetInterfaces().Where(i => i.Assembly == t.Assembly))
        builder.Services.Add(new ServiceDescriptor(i, sp => sp.GetRequiredService(t), singletons.Contains(t) ? ServiceLifetime.Singleton : ServiceLifetime.Scoped));
}
// One instance of each background service, which is both the hosted worker and what its callers (Kick) reach.
foreach (var t in hosted)
{
    builder.Services.AddSingleton(t);
    builder.Services.AddSingleton(sp => (IHostedService)sp.GetRequiredService(t));
}

// A query value the action leaves out arrives as null, which the actions handle ("kind ?? \"all\"").
builder.Services.AddControllers(o =>
{
    o.Filters.Add<ReferenceLookupGuardFilter>();
    o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
});
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o =>
    {
        o.Events.OnRedirectToLogin = ctx => { ctx.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
        o.Events.OnRedirectToAccessDenied = ctx => { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
        o.Events.OnValidatePrincipal = TeldaLio.Web.Services.Settings.SessionGuard.ValidatePrincipalAsync;
    });
builder.Services.AddAuthorization();
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    o.AddPolicy("login", ctx => RateLimitPartition.GetFixedWindowLimiter(
        ctx.Connection.RemoteIpAddress?.ToString() ?? "local",
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 30, Window = TimeSpan.FromMinutes(1) }));
});
builder.Services.AddSignalR();

var app = builder.Build();
// The services refuse with exceptions: a missing sign-in or grant, a broken rule, an unknown row.
app.Use(async (ctx, next) =>
{
    try { await next(); }
    catch (Exception ex) when (!ctx.Response.HasStarted && ex is UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException or ArgumentException)
    {
        ctx.Response.StatusCode = ex switch
        {
            UnauthorizedAccessException => ctx.User.Identity?.IsAuthenticated == true ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized,
            KeyNotFoundException => StatusCodes.Status404NotFound,
            _ => StatusCodes.Status400BadRequest,
        };
        await ctx.Response.WriteAsJsonAsync(new { error = ex.Message });
    }
});
app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();
app.MapControllers();
app.MapHub<MelroliaSyncHub>("/hubs/sync");
app.Run();

public partial class Program;
