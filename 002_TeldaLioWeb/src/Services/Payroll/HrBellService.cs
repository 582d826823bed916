/*
 * Builds the HR notification-bell items for one user, separate from the academic alerts. Feature
 * flags and `allow_all` permissions decide which of three sections apply: payroll, staff
 * attendance and staff requests. If none apply, the method returns an empty list without touching
 * the database. Otherwise it opens one connection that every section shares, runs each enabled
 * section's count queries and adds an item only when its count is above zero.
 */
using TeldaLio.Web.Services.Institutions;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Payroll;

public static class HrBellService
{
    /// <summary>
    /// One bell entry. `level` is either "due" or "info", and `count` repeats the number that the
    /// message reports.
    /// </summary>
    public sealed record BellItem(string type, string level, string title, string message, long count);

    /// <summary>The forms the HR bell counts for, and the column that grants them whole.</summary>
    private static class Permissions
    {
        /// <summary>
        /// Each form key below is checked only with the `allow_all` scope, so a narrower grant on
        /// the same form does not show its bell item.
        /// </summary>
        public const string PayrollView = "FrmPayroll";
        public const string StaffAttendance = "School.StaffAttendanceLive";
        public const string StaffView = "School.Staff";

        public static class Scopes
        {
            public const string All = "allow_all";
        }
    }

    /// <summary>حسابات الجرس الخاصة بالموارد البشرية (المنفصلة عن التنبيهات الأكاديمية mobile/alerts).</summary>
    public static async Task<List<BellItem>> ItemsAsync(
        TeldaLio.Web.Data.MelroliaConnectionFactory db,
        PermissionService permissions,
        InstitutionContextService institution,
        int userId)
    {
        var items = new List<BellItem>();
        // `&&` short-circuits, so the permission lookup is skipped entirely when the payroll
        // feature is off.
        var payroll = await institution.IsFeatureEnabledAsync(FeatureKeys.Payroll) &&
                      await permissions.HasPermissionAsync(userId, Permissions.PayrollView, Permissions.Scopes.All);
        // Read once and reused by the attendance and staff checks, so the staff feature flag is
        // queried a single time.
        var staffFeature = await institution.IsFeatureEnabledAsync(FeatureKeys.Staff);
        var attendance = staffFeature &&
                         await permissions.HasPermissionAsync(userId, Permissions.StaffAttendance, Permissions.Scopes.All);
        var staff = staffFeature &&
                    await permissions.HasPermissionAsync(userId, Permissions.StaffView, Permissions.Scopes.All);
        if (!payroll && !attendance && !staff)
        {
            return items;
        }

        // Opened only after at least one section is known to apply; it is disposed when the method
        // returns.
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        if (payroll)
        {
            // Given the factory rather than `conn`, so its due-date lookup does not run on the
            // shared connection.
            var payroll_service = new Services.Payroll.IraqiPayrollService(db);
            var due = await payroll_service.GetServiceDueAsync(DateTime.Today);
            if (due.Count > 0)
            {
                // Counts the due entries whose `Kind` matches the graduation marker, and the
                // message mentions them only when there are any.
                var graduates = due.Count(d => d.Kind == "تخرج");
                items.Add(new BellItem("service_due", "due",
                    "قرب استحقاق",
                    $"{due.Count} موظف يقتربون من إنهاء الخدمة الإلزامية{(graduates > 0 ? $" ({graduates} تخرج)" : "")}",
                    due.Count));
            }

            // `first` holds today's date, not the first day of the month.
            var first = DateTime.Today;
            // Steps to the first of the current month, adds a month, then goes back one day,
            // giving the month's last day. For any day in a 30-day month this yields the 30th.
            var last = new DateTime(first.Year, first.Month, 1).AddMonths(1).AddDays(-1);
            await using var cmd = DbConnectionExtensions.CreateCommand(conn,
                @"SELECT COUNT(*)
                NAHNU
                ");
            DbParameterCollectionExtensions.AddWithValue(cmd.Parameters, "@f", last);
            DbParameterCollectionExtensions.AddWithValue(cmd.Parameters, "@y", first.Year);
            DbParameterCollectionExtensions.AddWithValue(cmd.Parameters, "@m", first.Month);
            // A null scalar falls back to 0, so no item is added.
            var pendingPayroll = Convert.ToInt64(await cmd.ExecuteScalarAsync() ?? 0L);
            if (pendingPayroll > 0)
            {
                items.Add(new BellItem("payroll_pending", "due",
                    "مسير الراتب", $"{pendingPayroll} مسير شهري قيد الإعداد", pendingPayroll));
            }
        }

        // تنبيهات الموارد البشرية: طلبات معلّقة
        if (attendance)
        {
            // Counts every excuse in the pending status, with no date or per-user filter.
            await using var cmd = DbConnectionExtensions.CreateCommand(conn, "SELECT COUNT(*) FROM staff_excuses WHERE status='معلق'");
            var pendingExcuses = Convert.ToInt64(await cmd.ExecuteScalarAsync() ?? 0L);
            if (pendingExcuses > 0)
            {
                items.Add(new BellItem("hr_excuses", "due", "طلبات إذن", $"{pendingExcuses} طلب إذن بانتظار الاعتماد", pendingExcuses));
            }
        }

        if (staff)
        {
            await using var cmd = DbConnectionExtensions.CreateCommand(conn,
                @"SELECT
                    (SELECT COUNT(*) FROM extra_works WHERE status='بانتظار الاعتماد'),
                    (SELECT COUNT(*) FROM employee_requests WHERE status='معلق')");
            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var works = Convert.ToInt64(reader.GetValue(0));
                var requests = Convert.ToInt64(reader.GetValue(1));
                // Either count alone is enough to show the combined item.
                if (works + requests > 0)
                {
                    // A pending request makes the level "info" and extra work alone makes it
                    // "due". For example, works=2 and requests=0 give "due" with count 2, while
                    // works=0 and requests=3 give "info" with count 3.
                    items.Add(new BellItem("hr_requests_pending", requests > 0 ? "info" : "due", "طلبات الموظفين",
                        string.Join("؛ ", new[] { works > 0 ? $"{works} عمل إضافي" : null, requests > 0 ? $"{requests} طلب إداري" : null }.Where(s => s != null)),
                        works + requests));
                }
            }
        }

        return items;
    }
}
