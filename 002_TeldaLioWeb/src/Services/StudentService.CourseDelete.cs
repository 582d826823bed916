/*
 * Decides whether a course record may be deleted by running a series of scalar count queries
 * against it on one open connection, without deleting anything. It first looks up the course's
 * product id, which picks which sales query runs and whether seat usage is also checked by
 * product. Each query sets a flag or count, and the checks are independent, so every blocker is
 * found rather than stopping at the first. Any positive result produces a blocked
 * StudentDeleteInfo listing the reasons; otherwise a result permitting deletion is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;
using TeldaLio.Web.Resources;

namespace TeldaLio.Web.Services
{
    public sealed partial class StudentService
    {
        /// <summary>
        /// Checks whether a course can be deleted and explains what blocks it.
        /// </summary>
        public async Task<StudentDeleteInfo> DeleteAsync(long id)
        {
            // All commands below share this one connection, opened once; each command is disposed
            // when its enclosing scope ends.
            await using var connection = _db.CreateConnection();
            await connection.OpenAsync();
            StudentDeleteInfo? result = null;

            await using var productCmd = connection.CreateCommand(UiText.SqlCourseDeleteProductId());
            productCmd.Parameters.AddWithValue(UiText.SqlParamId(), id);
            var productRaw = await productCmd.ExecuteScalarAsync();
            // A missing row (null) and a NULL column (DBNull) are both treated as no product, so
            // the course-only sales query runs and the product seat check is skipped.
            var productId = (productRaw == null || productRaw == DBNull.Value) ? (int?)null : Convert.ToInt32(productRaw);
            var hasSales = false;
            var hasPackageItems = false;
            var hasUsedSeats = false;
            var hasLinkedRecords = false;
            var hasHistory = false;

            // With a product, sales are counted using both the product id and the course id;
            // without one, only the course id is bound.
            if (productId.HasValue)
            {
                await using var salesCmd = connection.CreateCommand(UiText.SqlCourseDeleteHasSalesByProduct());
                salesCmd.Parameters.AddWithValue(UiText.SqlParamProductId(), productId.Value);
                salesCmd.Parameters.AddWithValue(UiText.SqlParamId(), id);
                var salesRaw = await salesCmd.ExecuteScalarAsync();
                // A null scalar counts as zero; the value is compared as a decimal, so any
                // positive amount, for example 0.01, marks the course as sold.
                if (Convert.ToDecimal(salesRaw ?? 0) > 0m) hasSales = true;
            }
            else
            {
                await using var salesCmd = connection.CreateCommand(UiText.SqlCourseDeleteHasSalesByCourse());
                salesCmd.Parameters.AddWithValue(UiText.SqlParamId(), id);
                var salesRaw = await salesCmd.ExecuteScalarAsync();
                if (Convert.ToDecimal(salesRaw ?? 0) > 0m) hasSales = true;
            }

            await using var enrollCmd = connection.CreateCommand(UiText.SqlCourseDeleteEnrollmentCount());
            enrollCmd.Parameters.AddWithValue(UiText.SqlParamId(), id);
            var enrollRaw = await enrollCmd.ExecuteScalarAsync();
            // The count itself is kept rather than a flag, because it is shown in the reason text.
            var enrollmentCount = Convert.ToInt32(enrollRaw ?? 0);

            await using var linkedCmd = connection.CreateCommand(UiText.SqlCourseDeleteHasLinkedRecords());
            linkedCmd.Parameters.AddWithValue(UiText.SqlParamId(), id);
            var linkedRaw = await linkedCmd.ExecuteScalarAsync();
            if (Convert.ToInt32(linkedRaw ?? 0) > 0) hasLinkedRecords = true;

            await using var packageCmd = connection.CreateCommand(UiText.SqlCourseDeleteHasPackageItems());
            packageCmd.Parameters.AddWithValue(UiText.SqlParamId(), id);
            var packageRaw = await packageCmd.ExecuteScalarAsync();
            if (Convert.ToInt32(packageRaw ?? 0) > 0) hasPackageItems = true;

            await using var packageLinkCmd = connection.CreateCommand(UiText.SqlCourseDeleteHasPackageLinks());
            packageLinkCmd.Parameters.AddWithValue(UiText.SqlParamId(), id);
            var packageLinkRaw = await packageLinkCmd.ExecuteScalarAsync();
            // Package links set the same flag as package items, so having either or both gives one
            // packages reason.
            if (Convert.ToInt32(packageLinkRaw ?? 0) > 0) hasPackageItems = true;

            await using var historyCmd = connection.CreateCommand(UiText.SqlCourseDeleteHasHistory());
            historyCmd.Parameters.AddWithValue(UiText.SqlParamId(), id);
            var historyRaw = await historyCmd.ExecuteScalarAsync();
            if (Convert.ToInt32(historyRaw ?? 0) > 0) hasHistory = true;

            var productSeatCnt = 0;
            if (productId.HasValue)
            {
                await using var productSeatCmd = connection.CreateCommand(UiText.SqlCourseDeleteUsedSeatsByProduct());
                productSeatCmd.Parameters.AddWithValue(UiText.SqlParamProductId(), productId.Value);
                var productSeatRaw = await productSeatCmd.ExecuteScalarAsync();
                productSeatCnt = Convert.ToInt32(productSeatRaw ?? 0);
            }

            await using var seatCmd = connection.CreateCommand(UiText.SqlCourseDeleteUsedSeatsByCourse());
            seatCmd.Parameters.AddWithValue(UiText.SqlParamId(), id);
            var seatRaw = await seatCmd.ExecuteScalarAsync();
            var seatCnt = Convert.ToInt32(seatRaw ?? 0);
            // Seats are counted both by product and by course; for example, product count 0 and
            // course count 3 still set the flag.
            if (productSeatCnt > 0 || seatCnt > 0) hasUsedSeats = true;

            if (hasSales || enrollmentCount > 0 || hasLinkedRecords || hasPackageItems || hasHistory || hasUsedSeats)
            {
                var reasons = new List<string>();
                if (hasSales) reasons.Add(UiText.CrsDeleteReasonSales());
                // The count follows the prefix text, so four enrollments give the prefix followed
                // by 4.
                if (enrollmentCount > 0) reasons.Add($"{UiText.CrsDeleteReasonEnrollmentsPrefix()}{enrollmentCount}");
                if (hasLinkedRecords) reasons.Add(UiText.CrsDeleteReasonLinkedRecords());
                if (hasPackageItems) reasons.Add(UiText.CrsDeleteReasonPackages());
                if (hasHistory) reasons.Add(UiText.CrsDeleteReasonHistory());
                if (hasUsedSeats) reasons.Add(UiText.CrsDeleteReasonSeats());

                // Reasons are joined by the list separator in a fixed order: sales, enrollments,
                // linked records, packages, history, seats, and wrapped in the base and suffix
                // instruction text.
                var reasonText = UiText.CrsDeleteBlockedInstructionBase() + string.Join(UiText.ListSeparator(), reasons) + UiText.CrsDeleteBlockedInstructionSuffix();
                // The third argument is false here, the fourth carries hasSales and the fifth is
                // true.
                result = new StudentDeleteInfo(UiText.SdmBlocked(), reasonText, false, hasSales, true);
            }
            else
            {
                // Reached only when no check found anything; the third argument is true and the
                // last two are false.
                result = new StudentDeleteInfo(UiText.FailedTitle(), UiText.CrsDeleteSafeMessage(), true, false, false);
            }
            return result;
        }
    }
}
