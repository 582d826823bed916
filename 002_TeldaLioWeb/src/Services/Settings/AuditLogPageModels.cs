/*
 * Immutable records carrying one page of audit log entries: AuditLogPage holds the total, page
 * number, page size and that page's AuditLogRow items, whose fields are nullable apart from the ID
 * and timestamp.
 */
using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Services.Settings;

public sealed record AuditLogRow(
    int AuditLogID,
    int? UserID,
    string? UserName,
    string? ActionName,
    string? EntityName,
    string? EntityID,
    string? ReferenceNo,
    string? IpAddress,
    string? Severity,
    string? Notes,
    DateTime CreatedAt);

public sealed record AuditLogPage(
    int Total,
    int Page,
    int PageSize,
    IReadOnlyList<AuditLogRow> Rows);
