namespace TeldaLio.Web.Services;

/// <summary>
/// Outcome of a bulk class‑promotion operation.
/// </summary>
public sealed record BulkPromotionResult(
    int Promoted,
    int Skipped,
    IReadOnlyList<string> Failed,
    string Message)
{
    /// <summary>
    /// Skipped students don't count against success; only failures do.
    /// </summary>
    public bool Success => Failed.Count == 0;
}
