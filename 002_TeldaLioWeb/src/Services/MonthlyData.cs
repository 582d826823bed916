/*
 * Immutable record pairing a month label with its sales and purchase totals.
 */
using MySqlConnector;
using Microsoft.Extensions.Configuration;

namespace TeldaLio.Web.Services;

public record MonthlyData(string Month, decimal Sales, decimal Purchases);
