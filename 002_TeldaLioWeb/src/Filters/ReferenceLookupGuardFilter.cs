/*
 * Restricts a fixed set of lookup actions to signed-in users who hold the view right for at least
 * one of the permissions listed for that action, and lets every other action pass untouched. The
 * filter builds its key from the controller class name and action name. It resolves
 * PermissionService from the request's services. It answers 401 when there is no user and 403 when
 * every check fails. Otherwise it leaves the result unset so the request continues.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using TeldaLio.Web.Services;

namespace TeldaLio.Web.Filters;

public sealed class ReferenceLookupGuardFilter : IAsyncAuthorizationFilter
{
    /// <summary>
    /// Keys use ordinal comparison, so they must match the type name and action name exactly,
    /// including case; an action not listed here is not guarded by this filter.
    /// </summary>
    private static readonly Dictionary<string, string[]> Required = new(StringComparer.Ordinal)
    {
        ["StudentsApiController.SearchByNationalCode"] = new[] { MelroliaPermissions.StudyStudents, MelroliaPermissions.InjuryNew, MelroliaPermissions.MeetingStudents, MelroliaPermissions.TuitionCharges, MelroliaPermissions.ReportsStudents, MelroliaPermissions.LifecycleTransferCreate, MelroliaPermissions.LifecycleGraduation },
        ["GuardiansApiController.SearchByNationalCode"] = new[] { MelroliaPermissions.StudyGuardians },
        ["GuardiansApiController.GetManager"] = new[] { MelroliaPermissions.StudyGuardians },
        ["ProductsApiController.SearchByNationalCode"] = new[] { MelroliaPermissions.ReportsStudents, MelroliaPermissions.TuitionPayments, MelroliaPermissions.ProductsProducts, MelroliaPermissions.CoursesClasses, MelroliaPermissions.TuitionCharges, MelroliaPermissions.LifecycleTransferCreate },
        ["ProductsApiController.Search"] = new[] { MelroliaPermissions.ReportsStudents, MelroliaPermissions.TuitionPayments, MelroliaPermissions.ProductsProducts, MelroliaPermissions.CoursesClasses, MelroliaPermissions.TuitionCharges, MelroliaPermissions.LifecycleTransferCreate, MelroliaPermissions.LifecycleGraduation },
        ["EmployeesApiController.SearchByNationalCode"] = new[] { MelroliaPermissions.StaffPersonnel, MelroliaPermissions.StudyGuardians, MelroliaPermissions.MeetingStudents, MelroliaPermissions.TuitionCharges, MelroliaPermissions.StaffAttendance, MelroliaPermissions.ReportsStudents, MelroliaPermissions.CoursesClasses, MelroliaPermissions.TuitionPayments, MelroliaPermissions.PayrollChecks, MelroliaPermissions.PayrollPayments, MelroliaPermissions.ReportsEmployees, MelroliaPermissions.ProductsProducts, MelroliaPermissions.StaffLeaves, MelroliaPermissions.LifecycleTransferCreate }
    };

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        if (context.ActionDescriptor is not ControllerActionDescriptor descriptor)
            return;

        // ControllerTypeInfo.Name is the class name with its Controller suffix, giving keys such
        // as "StudentsApiController.SearchByNationalCode".
        var key = descriptor.ControllerTypeInfo.Name + "." + descriptor.ActionName;
        if (!Required.TryGetValue(key, out var permissions))
            return;

        var perms = context.HttpContext.RequestServices.GetRequiredService<PermissionService>();
        var userId = perms.GetUserId(context.HttpContext);
        // A user id of zero or below counts as no signed-in user.
        if (userId <= 0)
        {
            context.Result = new ObjectResult(new { error = "ورود به سامانه الزامی است." }) { StatusCode = 401 };
            return;
        }

        // Checks run in list order and stop at the first granted permission, so the view right on
        // StudyGuardians alone is enough for EmployeesApiController.SearchByNationalCode.
        foreach (var permission in permissions)
        {
            if (await perms.HasPermissionAsync(userId, permission, "view"))
                return;
        }

        context.Result = new ObjectResult(new { error = "دسترسی به داده مرجع مجاز نیست." }) { StatusCode = 403 };
    }
}
