/*
 * Returns the school information form for an academic year from SchoolInfoFormService, after
 * checking that the caller has View on the School.Staff form. The whole route is gated by the
 * MoeForms feature, and the user id is read inline rather than through a helper.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School
{
    [ApiController]
    [Route("api/school/forms")]
    [RequireFeature("MoeForms")]
    public sealed class SchoolFormsController : ControllerBase
    {
        private readonly SchoolInfoFormService _forms;
        private readonly PermissionService _permissions;
        private const string Form = "School.Staff";

        public SchoolFormsController(SchoolInfoFormService forms, PermissionService permissions)
        {
            _forms = forms; _permissions = permissions;
        }

        [HttpGet("school-info")]
        public async Task<IActionResult> SchoolInfo([FromQuery] int yearId)
        {
            await _permissions.EnsureAsync(_permissions.GetUserId(HttpContext), Form, "View");
            return Ok(await _forms.GetAsync(yearId));
        }
    }
}
