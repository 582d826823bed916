/*
 * Declares immutable positional records that carry finished figures for the dashboard and the
 * invoice module; they hold no logic, only shapes. DashboardResponse nests a DashFinancial, which
 * in turn nests a DashAgeing and a list of DashMonthData, so a response can only be built once its
 * financial block and ageing buckets exist. As records, each type gets value-based equality and
 * with-expressions, and its constructor parameter order is its property order. Reordering
 * parameters therefore changes the meaning of every positional construction and deconstruction
 * elsewhere.
 */
using ClosedXML.Excel;
using TeldaLio.Web.Models;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection.Metadata;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using MySqlConnector;

#pragma warning disable
#nullable enable

namespace TeldaLio.Web.Services
{
    // ───────────────────────────────────────────────────────────────
    // دیتای داشبورد مالی (نمودارها و کارت‌ها)
    // ───────────────────────────────────────────────────────────────

    public sealed record DashFinancial(
        decimal MonthCollections,
        decimal LastMonthCollections,
        decimal TotalArrears,
        decimal CashBalance,
        decimal MonthRevenue,
        decimal MonthExpenses,
        IReadOnlyList<DashMonthData> Last6Months,
        string CurrencyCode,
        decimal OverduePercent,
        decimal CollectionRate,
        DashAgeing Ageing);

    /// <summary>
    /// Holds one decimal per ageing bucket and nothing more. The record does not check that amounts
    /// are non-negative or that they add up to any total, such as TotalArrears in DashFinancial, so
    /// the code that builds it must keep those figures consistent. All five parameters are
    /// decimals, so positional construction still compiles if two amounts are swapped; named
    /// arguments guard against that.
    /// </summary>
    public sealed record DashAgeing(
        decimal NotDue,
        decimal Days30,
        decimal Days60,
        decimal Days90,
        decimal Over90);

    /// <summary>
    /// نمای کلی داشبورد: شاخص‌ها، حضور، ثبت‌نام‌ها، اقساط، دیتای مالی و هشدارها.
    /// </summary>
    public sealed record DashboardResponse(
        DashMetric[] Metrics,
        DashAttendance Attendance,
        DashQuickAction[] QuickActions,
        IReadOnlyList<DashEnrollment> RecentEnrollments,
        IReadOnlyList<DashInstallment> DueInstallments,
        DashFinancial Financial,
        IReadOnlyList<string> Warnings);

    // ───────────────────────────────────────────────────────────────
    // KPI های ماژول فاکتور
    // ───────────────────────────────────────────────────────────────

    public sealed record BizInvoiceKpis(
        decimal SalesToday,
        decimal SalesMonth,
        decimal PurchasesMonth,
        decimal Receivables,
        decimal Payables,
        int InvoicesToday);
}
