/*
 * Produces MySQL/MariaDB SQL fragments as strings, such as quoted identifiers, paging clauses,
 * upserts, table checks and string functions, for callers to splice into their own statements.
 */
namespace TeldaLio.Web.Data;

/// <summary>
/// MySQL/MariaDB specific dialect implementation.
/// </summary>
public sealed class MySqlDialect : ISqlDialect
{
    public string Provider => "mysql";

    /// <summary>
    /// Backticks inside a name are doubled, so order`x becomes `order``x`.
    /// </summary>
    public string QuoteIdentifier(string identifier) => $"`{identifier.Replace("`", "``")}`";

    public string GetLastInsertIdQuery() => "SELECT LAST_INSERT_ID();";

    public string GetNowExpression() => "NOW()";

    public string GetCurrentDateExpression() => "CURDATE()";

    /// <summary>
    /// The two-number form puts the offset first: Limit(10, 20) gives "LIMIT 20, 10", which is rows
    /// 21 to 30.
    /// </summary>
    public string Limit(int limit, int? offset = null)
        => offset.HasValue ? $"LIMIT {offset.Value}, {limit}" : $"LIMIT {limit}";

    public string GetPaginationClause(string limitParam, string? offsetParam = null)
        => offsetParam is not null ? $"LIMIT {limitParam} OFFSET {offsetParam}" : $"LIMIT {limitParam}";

    public string BuildUpsert(string tableName, string[] keys, string[] insertColumns, string[] updateColumns)
    {
        var table = QuoteIdentifier(tableName);
        var cols = string.Join(", ", insertColumns.Select(QuoteIdentifier));
        var vals = string.Join(", ", insertColumns.Select(c => $"@{c}"));
        // Each updated column takes the incoming row's value through VALUES(col), and the inserted
        // values bind to parameters named @column, so the caller adds one parameter per insert
        // column.
        var updates = string.Join(", ", updateColumns.Select(c => $"{QuoteIdentifier(c)} = VALUES({c})"));

        return $"INSERT INTO {table} ({cols}) VALUES ({vals}) ON DUPLICATE KEY UPDATE {updates}";
    }

    public string GetInsertIgnoreCommand() => "INSERT IGNORE INTO";

    public string GetTableExistenceQuery(params string[] tableNames)
    {
        // Names go in as string literals with backslashes and single quotes doubled, and the count
        // covers only the current database.
        var names = string.Join(", ", tableNames.Select(t => $"'{t.Replace("\\", "\\\\").Replace("'", "''")}'"));
        return $"SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name IN ({names});";
    }

    /// <summary>
    /// This is the same statement AppSequence.NextLongAsync runs; the allocated value is read
    /// afterwards with LAST_INSERT_ID().
    /// </summary>
    public string GetSequenceIncrementQuery()
        => "INSERT INTO app_sequences (sequence_name, next_val) VALUES (@name, LAST_INSERT_ID(2)) ON DUPLICATE KEY UPDATE next_val = LAST_INSERT_ID(next_val + 1);";

    public string Substr(string expression, string start, string? length = null)
        => length is not null ? $"SUBSTR({expression}, {start}, {length})" : $"SUBSTR({expression}, {start})";

    public string Length(string expression)
        => $"CHAR_LENGTH({expression})";

    public string CastToInteger(string expression)
        => $"CAST({expression} AS UNSIGNED)";
}
