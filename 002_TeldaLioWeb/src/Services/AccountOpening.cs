/*
 * Defines the records that carry opening-balance data: year summaries, per-account opening items,
 * and the save request and result. It also holds a static helper that recomputes each account's
 * stored tree flags with one SQL UPDATE. That UPDATE sets how many children an account has, how
 * many of those are not main accounts, and whether any RegBody line references it. It runs either
 * for a single account or for the whole accounts table, on the caller's connection and optional
 * transaction.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>One fiscal year in the opening-sheet year selector.</summary>
public sealed record FiscalYearSummary(int FiscalYearID, string Name, DateTime StartDate, DateTime EndDate,
    bool IsClosed, bool HasOpeningRows = false, bool HasPriorEntries = false);

/// <summary>One account's signed opening inside a year.</summary>
public sealed record AccountOpeningItem(int AccountID, string AccountCode, string AccountName, string AccountType,
    int DmType, int AccLevel,
    decimal OpeningBalance,
    decimal OpeningDr,
    decimal OpeningCr,
    bool IsHeader);

public sealed record AccountOpeningLine(int AccountID, decimal NetAmount);

/// <summary>
/// FiscalYearID defaults to null, so callers may build a request without naming a year.
/// </summary>
public sealed record AccountOpeningRequest(
    DateTime OpeningDate, string? Notes, List<AccountOpeningLine> Lines,
    int? FiscalYearID = null);

public sealed record AccountOpeningSaveResult(
    int AccountsUpdated,
    decimal TotalDr,
    decimal TotalCr,
    int JournalEntryId);

/// <summary>Shared refresh of the account tree flags.</summary>
public static class AccountTreeFlags
{
    /// <summary>Recomputes the tree flags for one account.</summary>
    public static async Task RefreshAsync(DbConnection conn, DbTransaction? tx, int? accountId)
    {
        // A null, zero or negative id returns without touching the database.
        if (!accountId.HasValue || accountId.Value <= 0) return;
        await using var cmd = conn.CreateCommand(AccountOpeningSql.RefreshFlagsTargeted, tx);
        cmd.Parameters.AddWithValue("@id", accountId.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Recomputes the tree flags for the whole account tree.</summary>
    public static async Task<int> RefreshAllAsync(DbConnection conn, DbTransaction? tx = null)
    {
        await using var cmd = conn.CreateCommand(AccountOpeningSql.RefreshFlagsAll, tx);
        // Returns the row count the provider reports for the UPDATE.
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>The account's direct parent id, or null.</summary>
    public static async Task<int?> GetParentAsync(DbConnection conn, DbTransaction? tx, int accountId)
    {
        await using var cmd = conn.CreateCommand(AccountOpeningSql.ParentOf, tx);
        cmd.Parameters.AddWithValue("@id", accountId);
        var v = await cmd.ExecuteScalarAsync();
        // Yields null both when no account has this id and when its ParentAccountID is NULL.
        return v == null || v is DBNull ? null : Convert.ToInt32(v);
    }
}

/// <summary>The SQL behind <see cref="AccountTreeFlags"/>: child counts and the postings flag.</summary>
internal static class AccountOpeningSql
{
    /// <summary>
    /// Example: an account whose three children include one main account gets ChildCount 3 and
    /// LowLedgerChildCount 2. With no children or no RegBody lines, COALESCE turns the missing join
    /// rows into 0 and false.
    /// </summary>
    private const string Refresh = """
        UPDATE accounts a
        LEFT JOIN (SELECT ParentAccountID AS ID, COUNT(*) AS Children, SUM(IsMainAccount = 0) AS Leaves
                   FROM accounts WHERE ParentAccountID IS NOT NULL GROUP BY ParentAccountID) c ON c.ID = a.AccountID
        LEFT JOIN (SELECT AccountID AS ID, COUNT(*) AS LineCount FROM RegBody GROUP BY AccountID) p ON p.ID = a.AccountID
        SET a.ChildCount = COALESCE(c.Children, 0),
            a.LowLedgerChildCount = COALESCE(c.Leaves, 0),
            a.HasPostings = COALESCE(p.LineCount, 0) > 0
        """;

    /// <summary>
    /// The WHERE limits which rows are updated. The grouped subqueries still scan the whole table.
    /// </summary>
    public const string RefreshFlagsTargeted = Refresh + " WHERE a.AccountID = @id";

    public const string RefreshFlagsAll = Refresh;

    public const string ParentOf = "SELECT ParentAccountID FROM accounts WHERE AccountID = @id";
}
