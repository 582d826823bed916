/*
 * Works out a logged-in user's role and, for teachers, the sections they may work with, then
 * answers section and student access checks from that. GetScopeAsync reads users and
 * section_teachers once per user id and caches the UserScope in the service instance. The other
 * three methods all build on it. CanAccessStudentAsync runs one more query against students, using
 * the scope's section list as an IN filter. Any role_category other than teacher gets no section
 * filter.
 */
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Per-request "what can THIS user see?" resolver. Loads the logged-in
/// user's role_category from `users` and — for teachers — the list of
/// section_ids from `section_teachers`. Cached per-user for the lifetime
/// of the service instance via a Dictionary.
/// </summary>
public sealed record UserScope(
    string RoleCategory,
    IReadOnlyList<int> AllowedSectionIds,
    int? StaffId)
{
    public bool IsTeacher       => RoleCategory == RoleCategoryNames.Teacher;
    public bool IsSchoolAccountant => RoleCategory == RoleCategoryNames.SchoolAccountant;
    public bool IsPrincipal     => RoleCategory == RoleCategoryNames.Principal;
    public bool IsAdmin         => RoleCategory == RoleCategoryNames.Admin;
    /// <summary>
    /// This is false for a teacher with zero sections, so the access checks below test IsTeacher
    /// and the list itself instead.
    /// </summary>
    public bool IsRestricted    => IsTeacher && AllowedSectionIds.Count > 0;
    /// <summary>Principal / Admin — can see every branch.</summary>
    public bool HasFullAccess   => IsAdmin || IsPrincipal;
}

/// <summary>The role categories stored in users.role_category.</summary>
public static class RoleCategoryNames
{
    public const string Admin = "admin";
    public const string Principal = "principal";
    public const string SchoolAccountant = "school_accountant";
    public const string Teacher = "teacher";
    /// <summary>
    /// This value is used when users.role_category is NULL. Because it is not Teacher, it gets no
    /// section filter.
    /// </summary>
    public const string TeacherUnrestricted = "teacher_unrestricted";
}

public sealed class UserScopeService
{
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// The cache is keyed by user id and never evicted, so a changed role or section list is only
    /// seen by a new service instance.
    /// </summary>
    private readonly Dictionary<int, UserScope> _cache = new();

    public UserScopeService(MelroliaConnectionFactory db) { _db = db; }

    /// <summary>Returns the cached scope for this user, loading it on first call.</summary>
    public async Task<UserScope> GetScopeAsync(int userId)
    {
        // Ids of zero or below get a teacher scope with no sections, which every check below
        // denies. This scope is not cached.
        if (userId <= 0)
            return new UserScope(RoleCategoryNames.Teacher, Array.Empty<int>(), null);
        if (_cache.TryGetValue(userId, out var cached)) return cached;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // If no users row matches, these defaults stand: a teacher with no staff id and so no
        // sections, denied everywhere.
        string roleCategory = RoleCategoryNames.Teacher;
        int? staffId = null;
        await using (var cmd = new MySqlCommand(
            "SELECT role_category, staff_id FROM users WHERE id = @id", conn))
        {
            cmd.Parameters.AddWithValue("@id", userId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                roleCategory = r.IsDBNull(0) ? RoleCategoryNames.TeacherUnrestricted : r.GetString(0);
                staffId = r.IsDBNull(1) ? null : r.GetInt32(1);
            }
        }

        var sections = new List<int>();
        // A teacher whose staff_id is NULL skips this query and keeps an empty list.
        if (roleCategory == RoleCategoryNames.Teacher && staffId is not null)
        {
            await using var cmd = new MySqlCommand(
                "SELECT DISTINCT section_id FROM section_teachers " +
                "WHERE teacher_staff_id = @sid", conn);
            cmd.Parameters.AddWithValue("@sid", staffId.Value);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                if (!r.IsDBNull(0)) sections.Add(r.GetInt32(0));
        }

        var scope = new UserScope(roleCategory, sections, staffId);
        _cache[userId] = scope;
        return scope;
    }

    /// <summary>
    /// Convenience: does this user have permission to read/write the given
    /// section? Admin/Principal/SchoolAccountant always pass; a teacher only
    /// passes if the section is in their section_teachers list; unrestricted
    /// teachers have no section scope and pass every check.
    /// </summary>
    public async Task<bool> CanAccessSectionAsync(int userId, int sectionId)
    {
        var s = await GetScopeAsync(userId);
        // The !IsTeacher test also passes school_accountant, teacher_unrestricted and any
        // unrecognised role string.
        if (s.HasFullAccess || !s.IsTeacher) return true;
        return s.AllowedSectionIds.Contains(sectionId);
    }

    /// <summary>
    /// Returns the allowed section IDs for a user, or null if the user has
    /// unrestricted access (anyone who is not a teacher). Callers use null
    /// as "no filter" sentinel.
    /// </summary>
    public async Task<IReadOnlyList<int>?> GetAllowedSectionsOrNullAsync(int userId)
    {
        var s = await GetScopeAsync(userId);
        if (s.HasFullAccess || !s.IsTeacher) return null;
        return s.AllowedSectionIds;  // may be empty → caller hides everything
    }

    /// <summary>
    /// Convenience — is the given student a member of one of this teacher's
    /// sections? Use before any student-scoped read/write so cross-section
    /// leakage can't happen.
    /// </summary>
    public async Task<bool> CanAccessStudentAsync(int userId, int studentId)
    {
        var allowed = await GetAllowedSectionsOrNullAsync(userId);
        if (allowed is null) return true;                // full access
        if (allowed.Count == 0) return false;            // restricted but no sections → nothing

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Integer IDs only — safe to inline in the IN list.
        var idList = string.Join(",", allowed.Distinct().OrderBy(x => x));
        await using var cmd = new MySqlCommand(
            "SELECT 1 FROM students WHERE id=@sid AND section_id IN (" + idList + ") LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@sid", studentId);
        var x = await cmd.ExecuteScalarAsync();
        // ExecuteScalarAsync gives null when no row matches, so an unknown student id or a student
        // outside the sections returns false.
        return x is not null;
    }
}
