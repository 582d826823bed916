/*
 * Builds downloadable Excel import templates and turns filled-in workbooks into database rows.
 * Specimen and anatomy rows become accounts through QuickAccountService; equipment items are
 * written directly with MySQL commands. BuildTemplate writes a header row, a hint row and a note
 * from the static Templates table. ReadRows finds the header in an uploaded sheet and yields one
 * dictionary per data row, keyed by header text. Each import method checks names, creates every
 * row on one connection inside one transaction, and commits only when no row produced an error.
 */
using ClosedXML.Excel;
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>اکسل الگو برای ایجاد دسته‌ای نمونه/قالب آناتومی/سایر تجهیزات.</summary>
public sealed class QuickImportService
{
    /// <summary>
    /// Supplies the MySQL connection; each import opens its own connection and transaction from it.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Creates each specimen or anatomy row through CreateCoreAsync, on the import's connection and
    /// transaction.
    /// </summary>
    private readonly QuickAccountService _quickAccounts;

    public QuickImportService(MelroliaConnectionFactory db, QuickAccountService quickAccounts)
    {
        _db = db;
        _quickAccounts = quickAccounts;
    }

    /// <summary>(کلید، برچسب، نماد، ستون‌ها با ({label},{hint},{required}))</summary>
    private static readonly (string Key, string Label, string Symbol, (string Col, string Hint, bool Req)[] Cols)[] Templates =
[
        ("specimens", "ایجاد دسته‌ای نمونه‌های آزمایشگاهی", "🧪", new[]
     {
            ("نام نمونه", "الزامی (حداقل ۲ حرف)", true),
            ("نام علمی", "اختیاری", false),
            ("شماره گونه", "اختیاری", false),
            ("منشأ جغرافیایی", "اختیاری", false),
            ("وضعیت حفاظتی", "اختیاری", false)
        }),
        ("anatomies", "ایجاد دسته‌ای قالب‌های آناتومی", "🦴", new[]
     {
            ("نام نمونه", "الزامی (حداقل ۲ حرف)", true),
            ("نام علمی", "اختیاری", false),
            ("شماره گونه", "اختیاری", false),
            ("منشأ جغرافیایی", "اختیاری", false),
            ("وضعیت حفاظتی", "اختیاری", false)
        }),
        ("items", "ایجاد دسته‌ای سایر تجهیزات و مواد", "🔧", new[]
     {
            ("نام کالا", "الزامی", true),
            ("واحد", "اختیاری؛ پیش‌فرض «عدد»", false),
            ("موجودی اولیه", "اختیاری؛ پیش‌فرض ۰", false),
            ("حداقل موجودی", "اختیاری؛ پیش‌فرض ۰", false),
            ("توضیحات", "اختیاری", false),
            ("دسته", "اختیاری (نام دسته را بنویسید)", false)
        })
    ];

    /// <summary>
    /// Exposes only each template's key and symbol as anonymous objects, e.g. { key = "items",
    /// symbol = "🔧" }. Labels and columns stay private, and a new list is built on every read.
    /// </summary>
    public static IReadOnlyList<object> AvailableTemplates =>
        Templates.Select(t => new { key = t.Key, symbol = t.Symbol }).Cast<object>().ToList();


    public byte[] BuildTemplate(string key)
    {
        // Matching ignores case. Templates holds value tuples, so a miss yields the default tuple
        // whose Key is null, and the next check turns that into an exception.
        var t = Templates.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (t.Key == null)
            throw new InvalidOperationException("کلید نامعتبر است.");
        using var wb = new XLWorkbook();
        // Excel limits sheet names to 31 characters, so longer labels are cut to that length and
        // shorter ones pass unchanged.
        var ws = wb.Worksheets.Add(t.Label[..Math.Min(31, t.Label.Length)]);
        ws.RightToLeft = true;
        // Row 1 gets the column names, highlighted when required, and row 2 gets the hint under
        // each. ReadRows later skips row 2 because the first column's hint starts with «الزامی».
        for (int i = 0; i < t.Cols.Length; i++)
        {
            var h = ws.Cell(1, i + 1);
            h.Value = t.Cols[i].Col;
            h.Style.Font.Bold = true;
            h.Style.Fill.BackgroundColor = t.Cols[i].Req ? XLColor.LightBlue : XLColor.WhiteSmoke;
            h.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            var note = ws.Cell(2, i + 1);
            note.Value = t.Cols[i].Hint;
            note.Style.Font.Italic = true;
            note.Style.Font.FontSize = 9;
            note.Style.Font.FontColor = XLColor.Gray;
            // Width grows with the header text but never drops below 16. For example, "نام نمونه"
            // has 9 characters, which gives a width of 17.
            ws.Column(i + 1).Width = Math.Max(16, t.Cols[i].Col.Length + 8);
        }
        ws.Row(2).Style.Fill.BackgroundColor = XLColor.FromArgb(250, 250, 250);
        // Freezing rows 1–2 keeps the headers and hints visible while scrolling.
        ws.SheetView.FreezeRows(2);

        // توضیح در پایین جدول
        var info = ws.Cell(4, 1);
        info.Value = "«تکراری‌ها حفظ می‌شوند» یعنی ردیفی را که نام تکراری داشته باشد حذف نمی‌کنند و همان ردیف نادیده گرفته و گزارش می‌شود. هر ردیف خالی نادیده گرفته می‌شود. پس از بارگذاری، فایل اصلی نمونه همان است که پیشتر از طریق «نمونه اصلی» در صفحه نتیجه انتخاب کرده‌اید.";
        info.Style.Font.FontColor = XLColor.DarkBlue;
        info.Style.Font.FontSize = 10;

        // The workbook is saved to memory and returned as raw .xlsx bytes.
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }



    /// <summary>
    /// Reads only the first worksheet and returns one dictionary per kept data row. Each dictionary
    /// is keyed case-insensitively by every header text found, plus "_ردیف", which holds the sheet
    /// row number used in error reports.
    /// </summary>
    private static List<Dictionary<string, string>> ReadRows(Stream file, string[] wanted)
    {
        using var wb = new XLWorkbook(file);
        var ws = wb.Worksheets.FirstOrDefault()
            ?? throw new InvalidOperationException("فایل اکسل معتبری یافت نشد.");
        var used = ws.RangeUsed()
            ?? throw new InvalidOperationException("فایل اکسل خالی است.");
        int headerRow = 0;
        Dictionary<string, int> map = new(StringComparer.OrdinalIgnoreCase);
        // The header row is the first of up to five rows whose cells contain at least one wanted
        // name, and the map is rebuilt for each candidate row. Columns beyond the wanted names are
        // kept too, and a repeated header text keeps its first column.
        for (int r = 1; r <= Math.Min(5, used.RowCount()); r++)
        {
            map.Clear();
            for (int c = 1; c <= used.ColumnCount(); c++)
            {
                var txt = ws.Cell(r, c).GetString().Trim();
                if (txt.Length > 0 && !map.ContainsKey(txt)) map[txt] = c;
            }
            if (wanted.Any(w => map.ContainsKey(w))) { headerRow = r; break; }
        }
        if (headerRow == 0)
            throw new InvalidOperationException("سطر عنوان ستون‌ها در ۵ سطر اول یافت نشد. نام ستون‌ها را با الگو یکسان بنویسید.");

        var rows = new List<Dictionary<string, string>>();
        // Data rows run from just below the header to the last used row, and only the mapped
        // columns are read.
        for (int r = headerRow + 1; r <= used.LastRow().RowNumber(); r++)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["_ردیف"] = r.ToString() };
            bool empty = true;
            foreach (var kv in map)
            {
                var v = ws.Cell(r, kv.Value).GetString().Trim();
                d[kv.Key] = v;
                if (v.Length > 0) empty = false;
            }
            // سطر توضیحات/مثال الگو
            bool instructionOrSample = d.TryGetValue(wanted[0], out var first)
                && (first.StartsWith("الزامی") || first.StartsWith("«تکراری‌ها") || (first.StartsWith("نمونه") && first.Contains("مثال")));
            if (!empty && !instructionOrSample) rows.Add(d);
        }
        return rows;
    }

    /// <summary>ایجاد دسته‌ای نمونه/قالب. ردیف با نام تکراری یا نامعتبر به‌عنوان خطا گزارش می‌شود و در صورت هر خطا هیچ موردی ثبت نمی‌شود.</summary>
    public async Task<QuickImportResult> ImportAccountsAsync(string kind, Stream file, int userId)
    {
        // Only the name column must exist as a header. The other account columns are optional and
        // read as null when their header is absent.
        var rows = ReadRows(file, new[] { "نام نمونه" });
        if (rows.Count == 0) return new QuickImportResult(0, 0, Array.Empty<QuickImportError>(), "سطری برای بارگذاری یافت نشد.");
        // More than 2000 data rows is rejected by exception, before any database work.
        if (rows.Count > 2000) throw new InvalidOperationException($"تعداد ردیف ({rows.Count}) بیش از حد مجاز یک‌بار است (حداکثر ۲۰۰۰ ردیف).");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // One transaction covers every row, so accounts created earlier in the loop are undone if
        // any later row fails.
        await using var tx = await conn.BeginTransactionAsync();
        // Exceptions outside the per-row catch, such as a failed commit, roll back and propagate
        // to the caller.
        try
        {
            var errors = new List<QuickImportError>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int ok = 0;
            foreach (var row in rows)
            {
                int lineNo = int.Parse(row["_ردیف"]);
                var name = row.GetValueOrDefault("نام نمونه", string.Empty).Trim();
                // Names shorter than two characters after trimming are reported; e.g. "A" fails
                // and "Ab" passes.
                if (name.Length < 2) { errors.Add(new QuickImportError(lineNo, name, "نام نمونه الزامی است.")); continue; }
                // Duplicates are detected case-insensitively within the file only. A later "rose"
                // after "Rose" is reported, and the first one still counts.
                if (!seen.Add(name)) { errors.Add(new QuickImportError(lineNo, name, "نام تکراری در فایل.")); continue; }
                try
                {
                    // A failure during creation is recorded with its message and the loop
                    // continues, so the result lists every failing row, not just the first.
                    await _quickAccounts.CreateCoreAsync(conn, tx, new QuickAccountRequest(kind, name,
                        row.GetValueOrDefault("نام علمی"),
                        row.GetValueOrDefault("شماره گونه"),
                        row.GetValueOrDefault("منشأ جغرافیایی"),
                        row.GetValueOrDefault("وضعیت حفاظتی")), userId);
                    ok++;
                }
                catch (Exception ex) { errors.Add(new QuickImportError(lineNo, name, ex.Message)); }
            }
            // Any error rolls back the whole transaction and reports zero created alongside the
            // total row count. Only an error-free run commits.
            if (errors.Count > 0)
            {
                await tx.RollbackAsync();
                return new QuickImportResult(0, rows.Count, errors, $"موردی در بارگذاری رد شد ({errors.Count} خطا از {rows.Count} ردیف؛ هیچ موردی ثبت نشده است).");
            }
            await tx.CommitAsync();
            return new QuickImportResult(ok, rows.Count, Array.Empty<QuickImportError>(), $"{ok} مورد با موفقیت ایجاد شد.");
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    public async Task<QuickImportResult> ImportItemsAsync(Stream file, int userId)
    {
        // Follows the same all-or-nothing flow as ImportAccountsAsync, but keys on the item name
        // column and creates rows through CreateItemAsync. Item names also need at least two
        // characters.
        var rows = ReadRows(file, new[] { "نام کالا" });
        if (rows.Count == 0) return new QuickImportResult(0, 0, Array.Empty<QuickImportError>(), "سطری برای بارگذاری یافت نشد.");
        if (rows.Count > 2000) throw new InvalidOperationException($"تعداد ردیف ({rows.Count}) بیش از حد مجاز یک‌بار است (حداکثر ۲۰۰۰ ردیف).");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            var errors = new List<QuickImportError>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int ok = 0;
            foreach (var row in rows)
            {
                int lineNo = int.Parse(row["_ردیف"]);
                var name = row.GetValueOrDefault("نام کالا", string.Empty).Trim();
                if (name.Length < 2) { errors.Add(new QuickImportError(lineNo, name, "نام کالا الزامی است.")); continue; }
                if (!seen.Add(name)) { errors.Add(new QuickImportError(lineNo, name, "نام تکراری در فایل.")); continue; }
                try
                {
                    await CreateItemAsync(conn, tx, row, name, userId);
                    ok++;
                }
                catch (Exception ex) { errors.Add(new QuickImportError(lineNo, name, ex.Message)); }
            }
            if (errors.Count > 0)
            {
                await tx.RollbackAsync();
                return new QuickImportResult(0, rows.Count, errors, $"موردی در بارگذاری رد شد ({errors.Count} خطا از {rows.Count} ردیف؛ هیچ موردی ثبت نشده است).");
            }
            await tx.CommitAsync();
            return new QuickImportResult(ok, rows.Count, Array.Empty<QuickImportError>(), $"{ok} کالا با موفقیت ایجاد شد.");
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Writes one item in order: a name check against stored items, category and unit
    /// lookup-or-create, the item row, then its unit row with serial, description and stock
    /// figures. Every command runs on the caller's transaction.
    /// </summary>
    private static async Task CreateItemAsync(MySqlConnection conn, MySqlTransaction tx, Dictionary<string, string> row, string name, int userId)
    {
        await using (var dup = new MySqlCommand("SELECT 1 FROM تجهیزات WHERE نام=@n LIMIT 1", conn, tx))
        {
            dup.Parameters.AddWithValue("@n", name);
            var exists = await dup.ExecuteScalarAsync();
            // An existing item with this name is an error. Because the check runs inside the
            // transaction, it also sees items inserted earlier in the same import.
            if (exists != null && exists is not DBNull) throw new InvalidOperationException("نام تکراری است.");
        }

        int? categoryId = await EnsureCategoryAsync(conn, tx, row.GetValueOrDefault("دسته"));
        int unitId = await EnsureUnitAsync(conn, tx, row.GetValueOrDefault("واحد"));

        int itemId;
        await using (var ins = new MySqlCommand(
            "INSERT INTO تجهیزات (نام, دسته_id) VALUES (@n, @d); SELECT LAST_INSERT_ID();", conn, tx))
        {
            ins.Parameters.AddWithValue("@n", name);
            ins.Parameters.AddWithValue("@d", (object?)categoryId ?? DBNull.Value);
            // LAST_INSERT_ID returns the id generated on this connection by the preceding INSERT,
            // read here as the scalar result.
            itemId = Convert.ToInt32(await ins.ExecuteScalarAsync());
        }

        // The serial comes from AppSequence.NextLongAsync under the item-serial key, on the same
        // transaction.
        var serial = await AppSequence.NextLongAsync(conn, tx, AppSequence.KeyItemSerialSeq);
        await using var iu = new MySqlCommand("""
            INSERT INTO تجهیزات_واحدها
              (شمارۀ_سریال_, تجهیزات_id, واحدها_id, توضیحات, موجودی_اولیه, حداقل_موجودی)
            VALUES (@s, @i, @u, @dsc, @open, @minimum)
            """, conn, tx);
        iu.Parameters.AddWithValue("@s", serial);
        iu.Parameters.AddWithValue("@i", itemId);
        iu.Parameters.AddWithValue("@u", unitId);
        // Both branches yield the trimmed description text. DBNull is written only when the sheet
        // has no description column; an empty cell stores an empty string.
        iu.Parameters.AddWithValue("@dsc", Num(row.GetValueOrDefault("توضیحات")) is not null
            ? row.GetValueOrDefault("توضیحات")!.Trim()
            : (object?)row.GetValueOrDefault("توضیحات")?.Trim() ?? DBNull.Value);
        // Num strips commas, so "1,250" stores 1250. Blank or non-numeric text stores 0.
        iu.Parameters.AddWithValue("@open", Num(row.GetValueOrDefault("موجودی اولیه")) ?? 0);
        iu.Parameters.AddWithValue("@minimum", Num(row.GetValueOrDefault("حداقل موجودی")) ?? 0);
        await iu.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A blank category means no category (null). Otherwise an exact name match is reused and a
    /// missing one is inserted, so rows naming the same new category share one row, which is undone
    /// with the transaction.
    /// </summary>
    private static async Task<int?> EnsureCategoryAsync(MySqlConnection conn, MySqlTransaction tx, string? name)
    {
        name = name?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return null;
        await using (var sel = new MySqlCommand("SELECT id FROM تجهیزات_دسته WHERE نام=@n LIMIT 1", conn, tx))
        {
            sel.Parameters.AddWithValue("@n", name);
            var o = await sel.ExecuteScalarAsync();
            if (o != null && o is not DBNull) return Convert.ToInt32(o);
        }
        await using var ins = new MySqlCommand(
            "INSERT INTO تجهیزات_دسته (نام) VALUES (@n); SELECT LAST_INSERT_ID();", conn, tx);
        ins.Parameters.AddWithValue("@n", name);
        return Convert.ToInt32(await ins.ExecuteScalarAsync());
    }

    private static async Task<int> EnsureUnitAsync(MySqlConnection conn, MySqlTransaction tx, string? name)
    {
        // A blank unit falls back to «عدد», matching the template hint. The unit is then found by
        // name or inserted, the same way categories are.
        name = string.IsNullOrWhiteSpace(name) ? "عدد" : name.Trim();
        await using (var sel = new MySqlCommand("SELECT id FROM واحدها WHERE نام_واحد=@n LIMIT 1", conn, tx))
        {
            sel.Parameters.AddWithValue("@n", name);
            var o = await sel.ExecuteScalarAsync();
            if (o != null && o is not DBNull) return Convert.ToInt32(o);
        }
        await using var ins = new MySqlCommand(
            "INSERT INTO واحدها (نام_واحد) VALUES (@n); SELECT LAST_INSERT_ID();", conn, tx);
        ins.Parameters.AddWithValue("@n", name);
        return Convert.ToInt32(await ins.ExecuteScalarAsync());
    }

    /// <summary>
    /// Returns null for null, blank or unparseable text. NumberStyles.Any with the invariant
    /// culture accepts signs, exponents and parentheses, e.g. "(5)" gives -5.
    /// </summary>
    private static decimal? Num(string? s) =>
        decimal.TryParse((s ?? string.Empty).Trim().Replace(",", string.Empty), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
}
