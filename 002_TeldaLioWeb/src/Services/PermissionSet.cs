/*
 * An immutable record of thirteen flags: the first six must be given, and the last seven default
 * to false when omitted.
 */
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed record PermissionSet(
    bool CanView,
    bool CanAdd,
    bool CanEdit,
    bool CanDelete,
    bool CanPrint,
    bool CanExport,
    bool CanReview = false,
    bool CanCancel = false,
    bool CanApprove = false,
    bool CanPost = false,
    bool CanVoid = false,
    bool CanUseForeignCurrency = false,
    bool CanOverrideExchangeRate = false);
