/*
 * Immutable record holding an invoice's ID and code, its reverse entry, reversed stock-line count
 * and message.
 */
using System.ComponentModel.DataAnnotations;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed record VoidResult(int InvoiceID, string InvoiceCode, int ReverseEntryID, string ReverseEntryCode, int ReversedStockLines, string Message);
