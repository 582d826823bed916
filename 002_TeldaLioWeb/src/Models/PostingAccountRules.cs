/*
 * Immutable records for posting account rules: a list shape with account and cost center names
 * filled in, a save shape carrying mostly IDs, and a delete outcome.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// Each rule holds both a default and an override account and cost center, and each nullable ID
/// comes with its own nullable code or name.
/// </summary>
public sealed record PostingAccountRuleListItem(
    int RuleID,
    string RuleKey,
    string ModuleCode,
    string CategoryName,
    string RuleName,
    int? DefaultAccountID,
    string? DefaultAccountCode,
    string? DefaultAccountName,
    int? DefaultCostCenterID,
    string? DefaultCostCenterName,
    int? OverrideAccountID,
    string? OverrideAccountCode,
    string? OverrideAccountName,
    int? OverrideCostCenterID,
    string? OverrideCostCenterName,
    string? Notes,
    bool IsRequired,
    bool IsEnabled,
    int SortOrder);

/// <summary>
/// Only the default account sends a code alongside its ID; no names are sent.
/// </summary>
public sealed record SavePostingAccountRuleRequest(
    string RuleKey,
    string ModuleCode,
    string CategoryName,
    string RuleName,
    int? DefaultAccountID,
    string? DefaultAccountCode,
    int? DefaultCostCenterID,
    int? OverrideAccountID,
    int? OverrideCostCenterID,
    string? Notes,
    bool IsRequired,
    bool IsEnabled,
    int SortOrder);

/// <summary>
/// Action is a plain string, so no set of allowed values is fixed here.
/// </summary>
public sealed record DeletePostingAccountRuleResult(
    string Action,
    string Message);
