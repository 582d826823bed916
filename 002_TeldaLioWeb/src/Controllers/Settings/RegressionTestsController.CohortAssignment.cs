/*
 * Looks up an integer for the given academic year and grade and returns it straight away when
 * found. Otherwise it reads a cohort id, using a second query when the first finds no row. Inside
 * one transaction it then runs a scalar query and passes its count, together with that id, to an
 * upsert. It commits and returns the id, or rolls back and rethrows on any failure.
 */
using System;
using System.Threading.Tasks;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace TeldaLio.Web.Controllers.Settings;

public sealed partial class RegressionTestsController : ControllerBase
{
  /// <summary>
  /// شناسهٔ ورودیِ تستیِ موجود برای سال تحصیلی و پایه را برمی‌گرداند؛
  /// اگر نبود، آن را در یک تراکنش می‌سازد و شناسهٔ جدید را برمی‌گرداند.
  /// </summary>
  private async Task<int> CreateDummyCohortCandidatesAsync(int academicYearId, int gradeId)
  {
    // Every command below shares this connection, and the transaction is later started on it.
    await using var cn = _db.CreateConnection();
    await cn.OpenAsync();

    await using (var cmdYear = new MySqlCommand(Sql.LoadAcademicYearCode, cn))
    {
      cmdYear.Parameters.AddWithValue("@academic_year_id", academicYearId);
      cmdYear.Parameters.AddWithValue("@grade_id", gradeId);
      var yearObj = await cmdYear.ExecuteScalarAsync();
      // No row (null) and a NULL column (DBNull) both fall through to the creation path. A value
      // such as 7 is returned as 7 without opening a transaction.
      if (yearObj != null && yearObj is not DBNull)
        return Convert.ToInt32(yearObj);
    }

    int nextCohortId;
    await using (var cmdCohortId = new MySqlCommand(Sql.LoadMaxCohortId, cn))
    {
      var cohortIdScalar = await cmdCohortId.ExecuteScalarAsync();
      // The fallback query runs only when the first query returns no row at all.
      if (cohortIdScalar == null)
      {
        await using var cmdFallback = new MySqlCommand(Sql.LoadFallbackCohortId, cn);
        var fallbackScalar = await cmdFallback.ExecuteScalarAsync();
        // Convert.ToInt32(null) yields 0, so a fallback with no row makes the id 0.
        nextCohortId = Convert.ToInt32(fallbackScalar);
      }
      else
      {
        nextCohortId = Convert.ToInt32(cohortIdScalar);
      }
    }

    // The id read above happens outside this transaction.
    await using var tx = await cn.BeginTransactionAsync();
    try
    {
      await using var cmdIns = new MySqlCommand(
        Sql.InsertSuccessCandidate,
        cn,
        tx
      );
      cmdIns.Parameters.AddWithValue("@academic_year_id", academicYearId);
      cmdIns.Parameters.AddWithValue("@grade_id", gradeId);
      var existingScalar = await cmdIns.ExecuteScalarAsync();
      // A null scalar converts to 0 and is passed to the upsert as @existing_count.
      int existing = Convert.ToInt32(existingScalar);

      await using var cmdUpsert = new MySqlCommand(
        Sql.UpsertCohortIntake,
        cn,
        tx
      );
      cmdUpsert.Parameters.AddWithValue("@existing_count", existing);
      cmdUpsert.Parameters.AddWithValue("@cohort_id", nextCohortId);
      await cmdUpsert.ExecuteNonQueryAsync();

      await tx.CommitAsync();
      // The result is the cohort id written by the upsert.
      return nextCohortId;
    }
    catch
    {
      // The original exception is rethrown after rollback, so callers see the real failure.
      await tx.RollbackAsync();
      throw;
    }
  }
}
