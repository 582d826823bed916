/*
 * Holds a purge ledger check's result: an intact flag, four counts and per-row checks.
 */
using System.Security.Cryptography;
using TeldaLio.Web.Services.Security;

namespace TeldaLio.Web.Services.Settings;

public sealed record PurgeLedgerVerification(
    bool IsIntact,
    int Total,
    int Verified,
    int Legacy,
    int Broken,
    IReadOnlyList<PurgeLedgerCheck> Rows);
