/*
 * Holds the data for a year-end closing: the options a caller chooses, the per-partner
 * distribution inputs, and the resulting plan of tax, legal reserve, distributions, retained
 * amounts and warnings.
 */
using System.Collections.Generic;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed record YearEndPlan(
    decimal NetProfitBeforeTax,
    decimal TaxRate,
    decimal TaxAmount,
    decimal NetProfitAfterTax,
    decimal LegalReserveRate,
    decimal LegalReserveAmount,
    decimal? LegalReserveCapRemaining,
    decimal PaidUpCapital,
    decimal ExistingLegalReserve,
    decimal RetainedBeforeClosing,
    decimal DistributableProfit,
    IReadOnlyList<PartnerShareLine> Distributions,
    decimal DistributedTotal,
    decimal RetainedAfterDistribution,
    IReadOnlyList<string> Warnings);

public sealed record YearEndOptions(
    bool ApplyTax,
    decimal TaxRate,
    bool ApplyLegalReserve,
    decimal LegalReserveRate,
    IReadOnlyList<PartnerDistributionInput> Distributions,
    bool GenerateOpeningEntry);

/// <summary>
/// SharePercent and Amount both default to null, so an input can be created from a partner ID
/// alone.
/// </summary>
public sealed record PartnerDistributionInput(
    int PartnerID,
    decimal? SharePercent = null,
    decimal? Amount = null);
