/*
 * Declares immutable positional records that only carry data and compare by value, for
 * quick-account requests, parent-account context, results and listed rows.
 */
namespace TeldaLio.Web.Services;

/// <summary>
/// Only Kind and Name must be passed; the other four fields default to null when left out.
/// </summary>
public sealed record QuickAccountRequest(string Kind, string Name, string? Phone = null, string? Address = null, string? ContactPerson = null, string? Notes = null);

public sealed record QuickAccountContext(
    string Kind,
    string Label,
    string Plural,
    int ParentAccountID,
    string ParentAccountCode,
    string ParentAccountName,
    string AccountType,
    string Nature,
    string NextCode,
    int ExistingCount);

public sealed record QuickAccountResult(int AccountID, string AccountCode, string AccountName, string ParentCode, string ParentName, string KindLabel);

public sealed record QuickAccountRow(int AccountID, string AccountCode, string AccountName, string Phone, string Address, decimal Balance);
