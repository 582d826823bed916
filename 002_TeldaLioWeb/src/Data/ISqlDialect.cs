namespace TeldaLio.Web.Data;

/// <summary>
/// Database-specific SQL text is produced here so callers build one query shape for each supported
/// provider.
/// </summary>
public interface ISqlDialect
{
    string Provider { get; }
    
    // Identity and Syntax
    string QuoteIdentifier(string identifier);
    string GetLastInsertIdQuery();
    string GetNowExpression();
    string GetCurrentDateExpression();
    
    // Pagination
    string Limit(int limit, int? offset = null);
    /// <summary>
    /// The pagination clause takes parameter names, not values, so callers still bind the numbers
    /// themselves.
    /// </summary>
    string GetPaginationClause(string limitParam, string offsetParam = null);
    
    // Upserts
    string BuildUpsert(string tableName, string[] keys, string[] insertColumns, string[] updateColumns);
    
    // IGNORE insert
    string GetInsertIgnoreCommand();

    // Catalog and expression helpers, kept behind the dialect so the same
    // business logic can run on each supported database provider.
    string GetTableExistenceQuery(params string[] tableNames);
    /// <summary>
    /// Catalog and expression helpers return SQL fragments that are spliced into larger statements.
    /// </summary>
    string GetSequenceIncrementQuery();
    string Substr(string expression, string start, string length = null);
    string Length(string expression);
    string CastToInteger(string expression);
}
