/*
 * Wraps a loosely typed student row with its related lists and reads a few named columns from the
 * row.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Models; 
public sealed record StudentProfile(object Student, IReadOnlyList<object> Guardians, IReadOnlyList<object> Enrollments, IReadOnlyList<object> Installments, IReadOnlyList<object> Receipts, IReadOnlyList<object> Attendance)
{
    /// <summary>
    /// A missing "id" gives 0, because Convert.ToInt32 turns null into 0.
    /// </summary>
    public int StudentID => System.Convert.ToInt32(Field("id"));
    public string? AdmissionNumberPrefix => Field("AdmissionNumberPrefix")?.ToString();
    public string EnrollmentSerial => Field("EnrollmentSerial")?.ToString() ?? "";
    public string? EnrollmentNumber => Field("EnrollmentNumber")?.ToString();

    /// <summary>
    /// Returns null when Student is not a string-keyed read-only dictionary or lacks the key.
    /// </summary>
    private object? Field(string name) =>
        Student is IReadOnlyDictionary<string, object?> row && row.TryGetValue(name, out var value) ? value : null;
}
