/*
 * Blocks a controller or action with 403 unless the named institution feature is enabled; the
 * attribute passes the feature name to a filter that TypeFilterAttribute creates for each use.
 */
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace TeldaLio.Web.Filters;

/// <summary>
/// Gate access to a controller or action by institution feature flag.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class RequireFeatureAttribute : TypeFilterAttribute
{
    public RequireFeatureAttribute(string featureName)
        : base(typeof(RequireFeatureFilter))
    {
        // Arguments fill the filter constructor's featureName parameter, and any other constructor
        // parameters come from services.
        Arguments = new object[] { featureName };
    }
}

public sealed class RequireFeatureFilter : IAsyncAuthorizationFilter
{
    private readonly string _feature;

    public RequireFeatureFilter(string featureName) => _feature = featureName;

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var ctx = context.HttpContext.RequestServices.GetRequiredService<InstitutionContextService>();
        // Because AllowMultiple is true, each attribute adds its own filter, so every named
        // feature must be enabled.
        if (!await ctx.IsFeatureEnabledAsync(_feature))
        {
            context.Result = new ObjectResult(new { error = $"این ماژول (« {_feature} ») در نهاد فعال نشده است." })
            {
                StatusCode = 403
            };
        }
    }
}
