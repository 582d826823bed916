using System.Collections.Generic;

namespace TeldaLio.Web.Models; 
/// <summary>
/// Positional record: equality compares each list by reference, not contents.
/// </summary>
public sealed record StudentProfile(object Student, IReadOnlyList<object> Guardians, IReadOnlyList<object> Enrollments, IReadOnlyList<object> Installments, IReadOnlyList<object> Receipts, IReadOnlyList<object> Attendance);
