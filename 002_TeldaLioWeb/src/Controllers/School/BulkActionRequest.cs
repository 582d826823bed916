using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// Request body for applying one lifecycle action to a list of students.
/// </summary>
public sealed record BulkActionRequest(
    List<int> StudentIDs,
    LifecycleActionRequest Request,
    bool WaiveFutureInstallments = false);
