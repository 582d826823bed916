using System.Diagnostics;
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// Read-only integrity scan of the fee data: each check counts the rows that break one rule and,
/// when asked, names a few of them. A check whose tables cannot be read is reported as not
/// evaluated instead of failing the scan. Nothing is repaired here.
/// </summary>
public sealed class DataIntegrityService(MelroliaConnectionFactory db)
{
    private sealed record Rule(string Code, string Domain, string Title, string Why, string Severity, string Sql);

    /// <summary>
    /// Each query returns the offending row count and a short sample of their ids, over the fee
    /// contracts (FeeContract) and their installments (StudentFeeInstallment); @active and
    /// @cancelled are the contract states.
    /// </summary>
    private const string Open = "i.WaivedAt IS NULL AND i.Amount - i.WaivedAmount - COALESCE((SELECT SUM(r.Amount) FROM StudentFeeInstallmentReceipt r WHERE r.StudentFeeInstallmentID = i.StudentFeeInstallmentID), 0) > 0";
    private const string ActiveContract = "فعال", CancelledContract = "لغوه";

    private static readonly Rule[] Rules =
    [
        new("orphan_installments", "fees", "أقساط بلا عقد", "قسط يشير إلى عقد غير موجود لا يظهر في أي كشف.", IntegrityCheck.SevError,
            "SELECT COUNT(*), SUBSTRING_INDEX(GROUP_CONCAT(i.StudentFeeInstallmentID), ',', 5) FROM StudentFeeInstallment i LEFT JOIN FeeContract c ON c.FeeContractID = i.FeeContractID WHERE c.FeeContractID IS NULL"),
        new("student_header_mismatch", "fees", "قسط لطالب غير طالب العقد", "الطالب في القسط يخالف الطالب في رأس العقد.", IntegrityCheck.SevError,
            "SELECT COUNT(*), SUBSTRING_INDEX(GROUP_CONCAT(i.StudentFeeInstallmentID), ',', 5) FROM StudentFeeInstallment i JOIN FeeContract c ON c.FeeContractID = i.FeeContractID WHERE i.StudentID <> c.StudentID"),
        new("preserved_due_dates", "fees", "استحقاق قبل تاريخ العقد", "قسط مفتوح احتفظ بتاريخ استحقاق أقدم من عقده.", IntegrityCheck.SevWarning,
            "SELECT COUNT(*), SUBSTRING_INDEX(GROUP_CONCAT(i.StudentFeeInstallmentID), ',', 5) FROM StudentFeeInstallment i JOIN FeeContract c ON c.FeeContractID = i.FeeContractID WHERE " + Open + " AND i.DueDate < c.ContractDate"),
        new("missing_active_carry_over", "fees", "رصيد لم يُرحَّل إلى عقد نشط", "أقساط مفتوحة على عقد ملغى لا يحملها أي عقد نشط للطالب.", IntegrityCheck.SevWarning,
            "SELECT COUNT(*), SUBSTRING_INDEX(GROUP_CONCAT(i.StudentFeeInstallmentID), ',', 5) FROM StudentFeeInstallment i JOIN FeeContract c ON c.FeeContractID = i.FeeContractID WHERE c.MainStatus = @cancelled AND " + Open + " AND NOT EXISTS (SELECT 1 FROM FeeContract a WHERE a.StudentID = c.StudentID AND a.MainStatus = @active)"),
        new("duplicate_active_carry_over", "fees", "أكثر من عقد نشط للعام نفسه", "طالب له عقدان نشطان أو أكثر في العام الدراسي نفسه فيُحمَّل الرصيد مرتين.", IntegrityCheck.SevError,
            "SELECT COUNT(*), SUBSTRING_INDEX(GROUP_CONCAT(StudentID), ',', 5) FROM (SELECT StudentID FROM FeeContract WHERE MainStatus = @active GROUP BY StudentID, AcademicYearID HAVING COUNT(*) > 1) d"),
    ];

    /// <summary>Runs every check; allowFixes is accepted for callers that ask for a dry run, and no check repairs anything.</summary>
    public async Task<IntegrityReport> RunAsync(bool includeSamples = true, bool allowFixes = false)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        var checks = new List<IntegrityCheck>();
        foreach (var rule in Rules)
        {
            var clock = Stopwatch.StartNew();
            try
            {
                await using var cmd = new MySqlCommand(rule.Sql, conn);
                cmd.Parameters.AddWithValue("@active", ActiveContract);
                cmd.Parameters.AddWithValue("@cancelled", CancelledContract);
                await using var r = await cmd.ExecuteReaderAsync();
                await r.ReadAsync();
                var count = r.GetInt64(0);
                var sample = includeSamples && count > 0 && !r.IsDBNull(1) ? r.GetString(1) : "";
                checks.Add(new IntegrityCheck(rule.Code, rule.Domain, rule.Title, rule.Why, count, rule.Severity, count == 0, sample, true, clock.ElapsedMilliseconds));
            }
            catch (MySqlException ex)
            {
                checks.Add(new IntegrityCheck(rule.Code, rule.Domain, rule.Title, rule.Why, 0, rule.Severity, true, ex.Message, false, clock.ElapsedMilliseconds));
            }
        }
        var failed = checks.Count(c => c.Evaluated && !c.Passed);
        var critical = checks.Count(c => c.Evaluated && !c.Passed && c.Severity == IntegrityCheck.SevError);
        return new IntegrityReport(DateTime.Now, checks.Count, failed, critical, critical == 0, checks, checks.Count(c => !c.Evaluated));
    }
}

/// <summary>
/// نتیجه‌ی یک چک یکپارچگی داده.
/// </summary>
public sealed record IntegrityCheck(
    string Code,
    string Domain,
    string Title,
    string Why,
    long Count,
    string Severity,
    bool Passed,
    string Sample,
    bool Evaluated = true,
    long Ms = 0)
{
    /// <summary>A failed check at this severity makes the data unhealthy.</summary>
    public const string SevError = "error";
    public const string SevWarning = "warning";
}

/// <summary>
/// گزارش کلی اسکن یکپارچگی داده.
/// </summary>
public sealed record IntegrityReport(
    DateTime CheckedAt,
    int Total,
    int Failed,
    int CriticalFailed,
    bool IsHealthy,
    IReadOnlyList<IntegrityCheck> Checks,
    int Skipped = 0);
