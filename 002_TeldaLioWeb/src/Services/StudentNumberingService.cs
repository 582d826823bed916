using System.Data.Common;
using System.Globalization;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>The two parts of an admission serial such as "BAG-0042": the prefix and the digit suffix.</summary>
public sealed record StudentNumberingParts(string? AdmissionNumberPrefix, string? AdmissionNumberSuffix)
{
    public string AdmissionNumberSuffix { get; init; } = AdmissionNumberSuffix ?? "";
}

/// <summary>
/// Admission numbers of students: an admission serial is "PREFIX-DIGITS" (several may be joined
/// with '|'), and the enrolment number is built from the numbering template of the settings.
/// </summary>
public sealed class StudentNumberingService
{
    public sealed record Policy(bool Enabled, string Template);

    public static string? NormalizeAdmissionNumberPrefix(string? prefix) =>
        string.IsNullOrWhiteSpace(prefix) ? null : prefix.Trim().ToUpperInvariant();

    public static string NormalizeAdmissionSerial(string? serial) =>
        string.IsNullOrWhiteSpace(serial) ? string.Empty : serial.Trim().ToUpperInvariant();

    public static bool TryParseAdmissionSerial(string serial, out StudentNumberingParts? parts)
    {
        parts = null;
        var dash = serial.LastIndexOf('-');
        var suffix = dash < 0 ? serial : serial[(dash + 1)..];
        if (suffix.Length == 0 || !suffix.All(char.IsAsciiDigit)) return false;
        parts = new StudentNumberingParts(dash <= 0 ? null : NormalizeAdmissionNumberPrefix(serial[..dash]), suffix);
        return true;
    }

    /// <summary>Numbering is enabled when a student number template is set.</summary>
    public async Task<Policy> LoadPolicyAsync(DbConnection connection, DbTransaction? transaction)
    {
        await using var command = connection.CreateCommand("SELECT RawValue FROM AppSetting WHERE SettingKey = @key", transaction);
        command.Parameters.AddWithValue("@key", StudentService.NumberTemplateSettingKey);
        var template = await command.ExecuteScalarAsync() as string;
        return new Policy(!string.IsNullOrWhiteSpace(template), template?.Trim() ?? StudentService.DefaultStudentNumberTemplate);
    }

    /// <summary>Prefix, enrolment year, grade and suffix, e.g. "BAG-2026-3-0042".</summary>
    public string BuildAdmissionNumber(Policy policy, DateTime enrollmentDate, int? gradeId, string prefix, string? suffix)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(prefix)) parts.Add(prefix.Trim());
        parts.Add(enrollmentDate.Year.ToString(CultureInfo.InvariantCulture));
        if (gradeId is int grade) parts.Add(grade.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(suffix)) parts.Add(suffix);
        return string.Join("-", parts);
    }
}
