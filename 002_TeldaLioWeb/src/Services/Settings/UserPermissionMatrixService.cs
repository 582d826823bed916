using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// Grid model for the form-by-feature permission matrix: one row per form,
/// with the role's own value, the user's stored value (null = "use role" —
/// NOT a concrete choice), and the resulting effective bit.
/// </summary>
public sealed class UserPermissionMatrixService
{
    private readonly MelroliaConnectionFactory _db;

    public UserPermissionMatrixService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// One row per form the user has a stored row for, carrying the role's
    /// value, the user's tri-state value and the effective bit. Alias rows
    /// fold onto their primary form.
    /// </summary>
    public async Task<IReadOnlyList<PermissionMatrixRow>> GetAsync(int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Column keys come from PermissionColumns.All, so every per-column dictionary shares that
        // same key set.
        var cols = PermissionColumns.All.Select(c => c.Key).ToArray();
        var colSelect = string.Join(", ", cols.Select(c => $"fp.`{c}` AS `u_{c}`"));
        var roleSelect = string.Join(", ", cols.Select(c => $"rfp.`{c}` AS `role_{c}`"));
        // Role rows for the user's role under any spelling, so the role value can be resolved
        // over a form's equivalent names.
        var roleRows = new Dictionary<string, Dictionary<string, bool>>(StringComparer.OrdinalIgnoreCase);
        await using (var rcmd = new MySqlCommand($"""
            SELECT rfp.FormName, {roleSelect}
            FROM role_form_permissions rfp
            JOIN users u ON u.RoleId = rfp.RoleId
            WHERE u.Id = @u
            """, conn))
        {
            rcmd.Parameters.AddWithValue("@u", userId);
            await using DbDataReader rrd = await rcmd.ExecuteReaderAsync();
            while (await rrd.ReadAsync())
            {
                var fn = rrd.GetString("FormName");
                var map = new Dictionary<string, bool>(cols.Length);
                foreach (var c in cols) map[c] = ReadTri(rrd, "role_" + c).GetValueOrDefault();
                if (roleRows.TryGetValue(fn, out var prev))
                    foreach (var c in cols) map[c] |= prev[c];
                roleRows[fn] = map;
            }
        }
        // The role join lets the grid render role-vs-override side by side.
        await using var cmd = new MySqlCommand($"""
            SELECT fp.FormName, {colSelect}, {roleSelect}
            FROM form_permissions fp
            JOIN users u ON u.Id = fp.UserId
            LEFT JOIN role_form_permissions rfp
                   ON rfp.RoleId = u.RoleId AND rfp.FormName = fp.FormName
            WHERE fp.UserId = @u
            """, conn);
        cmd.Parameters.AddWithValue("@u", userId);

        var rows = new List<PermissionMatrixRow>();
        await using (DbDataReader rd = await cmd.ExecuteReaderAsync())
        {
            while (await rd.ReadAsync())
            {
                var form = rd.GetString("FormName");
                var names = FormCatalog.EquivalentNames(form);
                var role = new Dictionary<string, bool>(cols.Length);
                var user = new Dictionary<string, bool?>(cols.Length);
                var eff = new Dictionary<string, bool>(cols.Length);
                foreach (var c in cols)
                {
                    // A missing role row comes through the LEFT JOIN as NULL and counts as off. A
                    // role value never hides a user value here: the effective bit is the user's
                    // value when set, else the role's. For example, role 1 with user 0 gives 0,
                    // and role 1 with user NULL gives 1.
                    bool r = ReadTri(rd, "role_" + c).GetValueOrDefault()
                             || names.Any(n => roleRows.TryGetValue(n, out var m) && m[c]);
                    bool? u = ReadTri(rd, "u_" + c);
                    role[c] = r;
                    user[c] = u;
                    eff[c] = u ?? r;
                }
                rows.Add(new PermissionMatrixRow(form, FormCatalog.NameOf(form), FormCatalog.GroupOf(form),
                    FormCatalog.IsLive(form), role, user, eff));
            }
        }

        // One row per canonical form: the alias and its spellings fold into a
        // single primary row.
        return MergeAliases(rows, cols);
    }

    /// <summary>
    /// Role matrix: one row per form with a stored role row, plus every
    /// non-alias catalog form without one (all cells off).
    /// </summary>
    public async Task<IReadOnlyList<PermissionMatrixRow>> GetRoleAsync(int roleId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var cols = PermissionColumns.All.Select(c => c.Key).ToArray();
        var roleSelect = string.Join(", ", cols.Select(c => $"rfp.`{c}` AS `role_{c}`"));
        await using var cmd = new MySqlCommand($"""
            SELECT rfp.FormName, {roleSelect}
            FROM role_form_permissions rfp
            WHERE rfp.RoleId = @r
            """, conn);
        cmd.Parameters.AddWithValue("@r", roleId);

        var rows = new List<PermissionMatrixRow>();
        // Forms already represented by a stored row (MySQL `=` is
        // case-insensitive, so membership is compared case-insensitively too).
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (DbDataReader rd = await cmd.ExecuteReaderAsync())
        {
            while (await rd.ReadAsync())
            {
                var form = rd.GetString("FormName");
                seen.Add(form);
                // A stored role value counts as granted when it is greater than zero.
                rows.Add(BuildRow(form, cols, c => Convert.ToInt32(rd.GetValue(rd.GetOrdinal("role_" + c))) > 0));
            }
        }

        // Seed every catalog form that has no stored row for this role.
        foreach (var form in FormCatalog.All.Keys)
            if (!seen.Contains(form) && !FormCatalog.IsAlias(form)) // any alias row folds onto the primary below
                rows.Add(BuildRow(form, cols, _ => false));

        return MergeAliases(rows, cols);
    }

    /// <summary>
    /// Apply grid edits for one role. Each patch is stored on the form's
    /// primary name; a column set to false is also cleared on every alias row
    /// so a denial cannot be bypassed through another spelling.
    /// </summary>
    public async Task<int> ApplyRoleAsync(int roleId, IReadOnlyList<PermissionPatch> patches)
    {
        // The ID is rejected before opening a connection. An empty batch returns 0 without
        // touching the database.
        if (roleId <= 0) throw new InvalidOperationException("شناسهٔ نقش نامعتبر است.");
        if (patches.Count == 0) return 0;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The existence check runs inside the transaction, so an unknown role aborts the whole
            // batch before anything is written.
            await using (var chk = new MySqlCommand("SELECT COUNT(*) FROM roles WHERE Id = @r", conn, tx))
            {
                chk.Parameters.AddWithValue("@r", roleId);
                if (Convert.ToInt32(await chk.ExecuteScalarAsync()) == 0)
                    throw new InvalidOperationException("نقش یافت نشد.");
            }

            int written = 0;
            foreach (var p in patches)
            {
                // Blank form names and patches with no recognised column are skipped and not
                // counted.
                if (string.IsNullOrWhiteSpace(p.FormName)) continue;
                var set = new Dictionary<string, bool>();
                foreach (var kv in p.Values)
                {
                    var canon = PermissionColumns.Canonical(kv.Key);
                    // Role rows have no "use role" state, so a null submitted value is stored as 0
                    // (off).
                    if (canon != null) set[canon] = kv.Value.GetValueOrDefault();
                }
                if (set.Count == 0) continue;

                var names = FormCatalog.EquivalentNames(p.FormName.Trim());
                var colList = string.Join(", ", set.Keys.Select(c => $"`{c}`"));
                var valList = string.Join(", ", set.Keys.Select(c => $"@p_{c}"));
                var updList = string.Join(", ", set.Keys.Select(c => $"`{c}` = @p_{c}"));
                await using (var cmd = new MySqlCommand($"""
                    INSERT INTO role_form_permissions (RoleId, FormName, {colList}) VALUES (@r, @n, {valList})
                    ON DUPLICATE KEY UPDATE {updList}
                    """, conn, tx))
                {
                    cmd.Parameters.AddWithValue("@r", roleId);
                    // The patch is always written under the first equivalent name, whatever
                    // spelling was submitted.
                    cmd.Parameters.AddWithValue("@n", names[0]);
                    foreach (var kv in set)
                        cmd.Parameters.AddWithValue($"@p_{kv.Key}", kv.Value ? 1 : 0);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Only denials are copied onto alias rows. A grant stays on the primary alone,
                // since the OR-ed read already picks it up.
                var denied = set.Where(kv => !kv.Value).Select(kv => kv.Key).ToArray();
                // With a single equivalent name there are no alias rows to clear.
                if (denied.Length != 0 && names.Count > 1)
                {
                    var denySet = string.Join(", ", denied.Select(c => $"`{c}` = 0"));
                    // Placeholders are @a0, @a1 and so on for names after the first, and the
                    // counter k below yields the same sequence.
                    var aliasList = string.Join(", ", names.Skip(1).Select((_, i) => $"@a{i}"));
                    await using var upd = new MySqlCommand($"""
                        UPDATE role_form_permissions SET {denySet}
                        WHERE RoleId = @r AND FormName IN ({aliasList})
                        """, conn, tx);
                    upd.Parameters.AddWithValue("@r", roleId);
                    int k = 0;
                    foreach (var alias in names.Skip(1))
                        upd.Parameters.AddWithValue($"@a{k++}", alias);
                    await upd.ExecuteNonQueryAsync();
                }
                // The return value counts applied patches, not database rows changed.
                written++;
            }
            await tx.CommitAsync();
            return written;
        }
        catch
        {
            // Any failure rolls back all patches, including alias denials already written.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Read one column's tri-state (set TRUE/FALSE vs NULL = "use role").
    /// </summary>
    internal static bool? ReadTri(DbDataReader rd, string col)
    {
        var o = rd.GetOrdinal(col);
        // Any non-zero stored value reads as true. NULL stays null, so the caller can tell "use
        // role" apart.
        return rd.IsDBNull(o) ? null : Convert.ToInt32(rd.GetValue(o)) > 0;
    }

    /// <summary>Build one matrix row with no stored user values: role cells from <paramref name="value"/>, effective = role.</summary>
    internal static PermissionMatrixRow BuildRow(string form, string[] cols, Func<string, bool> value)
    {
        var role = new Dictionary<string, bool>(cols.Length);
        var user = new Dictionary<string, bool?>(cols.Length);
        foreach (var c in cols)
        {
            role[c] = value(c);
            user[c] = null;
        }
        return new PermissionMatrixRow(form, FormCatalog.NameOf(form), FormCatalog.GroupOf(form),
            FormCatalog.IsLive(form), role, user, new Dictionary<string, bool>(role));
    }

    /// <summary>
    /// Fold alias-keyed rows onto their canonical primary: one row per
    /// feature, role bits OR-ed, the <c>User</c> tri-state taken from the
    /// primary when set, effective recomputed.
    /// </summary>
    private static List<PermissionMatrixRow> MergeAliases(List<PermissionMatrixRow> rows, string[] cols)
    {
        var merged = new Dictionary<string, PermissionMatrixRow>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        // OrderBy is stable and puts primary rows before alias rows. The first row to reach each
        // canonical key is therefore the primary when one exists, and its User values win in the
        // fold below.
        foreach (var r in rows.OrderBy(x => FormCatalog.IsAlias(x.FormName) ? 1 : 0))
        {
            string key = FormCatalog.CanonicalOf(r.FormName);
            if (!merged.TryGetValue(key, out var acc))
            {
                // The first row is re-keyed to the canonical name so display, group and live flag
                // describe the primary form.
                merged[key] = r with { FormName = key, DisplayName = FormCatalog.NameOf(key),
                                       Group = FormCatalog.GroupOf(key),
                                       IsLive = FormCatalog.IsLive(key) || r.IsLive };
                order.Add(key);
                continue;
            }
            foreach (var c in cols)
            {
                // Role bits are OR-ed, so a feature granted under any spelling shows as granted.
                // For example, primary 0 and alias 1 give 1.
                acc.Role[c] = acc.Role[c] || r.Role[c];
                // An alias spelling's user value only fills cells the primary left NULL.
                acc.User[c] = acc.User[c] ?? r.User[c]; // primary (first wins) or the other spelling
                // The dictionaries are updated in place on the accumulated row, so later rows
                // merge into the same maps.
                acc.Effective[c] = acc.User[c] ?? acc.Role[c];
            }
            // The with-copy keeps the same Role/User/Effective dictionaries and only changes
            // IsLive.
            if (r.IsLive) merged[key] = acc with { IsLive = true };
        }
        return order.Select(k => merged[k]).ToList();
    }

    /// <summary>
    /// Apply grid edits for one user. patches.Values map column key → true/false
    /// (explicit row) or null (NULL = defer to the role). Touched rows whose
    /// stored values all match the role are reset to NULL afterwards, so a save
    /// never leaves a redundant user override.
    /// </summary>
    public async Task<int> ApplyAsync(int userId, IReadOnlyList<PermissionPatch> patches)
    {
        // The ID is validated before any connection is opened. An empty batch returns 0 with no
        // writes.
        if (userId <= 0) throw new InvalidOperationException("شناسهٔ کاربر نامعتبر است.");
        if (patches.Count == 0) return 0;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Write + normalise through the shared transaction-local helper.
            int written = await ApplyCoreAsync(conn, tx, userId, patches);
            await tx.CommitAsync();
            return written;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Transaction-local core: NULL-aware upsert + role normalisation for one
    /// user, usable inside a caller's connection and transaction.
    /// </summary>
    public static async Task<int> ApplyCoreAsync(MySqlConnection conn, MySqlTransaction tx,
                                                  int userId, IReadOnlyList<PermissionPatch> patches)
    {
        int written = 0;
        var touched = new List<string>();
        foreach (var p in patches)
        {
            if (string.IsNullOrWhiteSpace(p.FormName)) continue;
            var form = p.FormName.Trim();
            var set = new Dictionary<string, bool?>();
            foreach (var kv in p.Values)
            {
                // Normalise every submitted token through the allow-list and
                // store the canonical key; the users screen's own grants keep theirs.
                var canon = PermissionColumns.Canonical(kv.Key) ?? UserGrantColumns.FirstOrDefault(g => g == kv.Key);
                // A null value is kept here, because for users null means defer to the role.
                if (canon != null) set[canon] = kv.Value;
            }
            if (set.Count == 0) continue;

            await UpsertAsync(conn, tx, userId, form, set);
            touched.Add(form);
            written++;
        }
        // Reset touched rows that still match the role resolution back to NULL,
        // restoring pure role inheritance without clobbering explicit overrides.
        await NormalizeRowsAsync(conn, tx, userId, touched);
        return written;
    }

    /// <summary>The users screen's grant columns of a user's row (UsersManagementService).</summary>
    private static readonly string[] UserGrantColumns =
        ["can_view", "can_add", "can_edit", "can_delete", "can_print", "can_export", "can_review", "can_cancel", "can_approve"];

    private static async Task UpsertAsync(MySqlConnection conn, MySqlTransaction tx, int userId,
                                          string form, Dictionary<string, bool?> set)
    {
        var allKeys = PermissionColumns.All.Select(c => c.Key).Union(set.Keys).ToArray();
        var colList = string.Join(", ", allKeys.Select(c => $"`{c}`"));
        // A new row gets every column, and columns left out of the patch are inserted as NULL,
        // meaning use the role.
        var valList = string.Join(", ", allKeys.Select((_, i) => $"@v{i}"));
        // Only submitted columns are overwritten on an existing row, so columns left out of the
        // patch keep their stored value.
        var updList = string.Join(", ", set.Keys.Select(c => $"`{c}` = @u_{c}"));
        await using var cmd = new MySqlCommand($"""
            INSERT INTO form_permissions (UserId, FormName, {colList}) VALUES (@u, @f, {valList})
            ON DUPLICATE KEY UPDATE {updList}
            """, conn, tx);
        cmd.Parameters.AddWithValue("@u", userId);
        cmd.Parameters.AddWithValue("@f", form);
        for (int i = 0; i < allKeys.Length; i++)
            cmd.Parameters.AddWithValue($"@v{i}",
                set.TryGetValue(allKeys[i], out bool? v) && v.HasValue ? (v.Value ? 1 : 0) : DBNull.Value);
        foreach (var kv in set)
            cmd.Parameters.AddWithValue($"@u_{kv.Key}", kv.Value.HasValue ? (kv.Value.Value ? 1 : 0) : DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reset each touched user row to NULL when every stored value matches the
    /// role's resolution over the form and its equivalent names (NULL cells
    /// count as matching).
    /// </summary>
    private static async Task NormalizeRowsAsync(MySqlConnection conn, MySqlTransaction tx, int userId,
                                                 IReadOnlyList<string> forms)
    {
        var allKeys = PermissionColumns.All.Select(c => c.Key).ToArray();
        // The same form submitted twice, in any letter case, is checked only once.
        foreach (var form in forms.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Role resolution runs over the form and all of its equivalent names.
            var names = FormCatalog.EquivalentNames(form);
            string inList = string.Join(", ", names.Select((_, i) => $"@n{i}"));
            string user = string.Join(", ", allKeys.Select(c => $"fp.`{c}` AS `u_{c}`"));
            // COALESCE makes a role with no row for any equivalent name count as 0. MAX across the
            // names acts as an OR, matching the fold in MergeAliases. For example, primary 0 and
            // alias 1 resolve to 1.
            string role = string.Join(", ", allKeys.Select(c => $"COALESCE(rp.`{c}`, 0) AS `role_{c}`"));
            await using var chk = new MySqlCommand($"""
                SELECT {user}, {role} FROM users u
                JOIN form_permissions fp ON fp.UserId = u.Id AND fp.FormName = @f
                LEFT JOIN (
                    SELECT RoleId, {string.Join(", ", allKeys.Select(c => $"MAX(`{c}`) AS `{c}`"))}
                    FROM role_form_permissions WHERE FormName IN ({inList}) GROUP BY RoleId
                ) rp ON rp.RoleId = u.RoleId
                WHERE u.Id = @u
                """, conn, tx);
            chk.Parameters.AddWithValue("@u", userId);
            chk.Parameters.AddWithValue("@f", form);
            for (int i = 0; i < names.Count; i++) chk.Parameters.AddWithValue($"@n{i}", names[i]);

            bool allMatch = false;
            await using (var rd = await chk.ExecuteReaderAsync())
            {
                // If the user has no stored row for this form, allMatch stays false and nothing is
                // reset.
                if (await rd.ReadAsync())
                {
                    allMatch = true;
                    foreach (var c in allKeys)
                    {
                        int o = rd.GetOrdinal($"u_{c}");
                        // A NULL user cell already defers to the role, so it never blocks the
                        // reset.
                        if (!rd.IsDBNull(o) &&
                            Convert.ToInt32(rd.GetValue(o)) != Convert.ToInt32(rd.GetValue(rd.GetOrdinal($"role_{c}"))))
                        {
                            allMatch = false;
                            break;
                        }
                    }
                }
            }
            if (!allMatch) continue;

            // The row is kept and only its cells become NULL, so the user falls back to pure role
            // inheritance.
            string nullSet = string.Join(", ", allKeys.Select(c => $"`{c}` = NULL"));
            await using var upd = new MySqlCommand($"""
                UPDATE form_permissions SET {nullSet}
                WHERE UserId = @u AND FormName = @f
                """, conn, tx);
            upd.Parameters.AddWithValue("@u", userId);
            upd.Parameters.AddWithValue("@f", form);
            await upd.ExecuteNonQueryAsync();
        }
    }
}
