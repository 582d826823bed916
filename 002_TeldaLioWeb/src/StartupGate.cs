/*
 * Readiness state shared across threads: a one-shot completion that requests await, plus a failure
 * message and status text.
 */
using Microsoft.Win32;
namespace TeldaLio.Web;
/// <summary>
/// Coordinates readiness between the startup thread and incoming requests.
/// </summary>
public sealed class StartupGate
{
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile string? _failure;
    public volatile string Status = daa.hnb.mr();
    public bool IsReady => _ready.Task.IsCompleted;
    public string? Failure => _failure;
    public void MarkReady() => _ready.TrySetResult();
    /// <summary>
    /// Does not complete the task, so WaitReadyAsync callers keep waiting until canceled.
    /// </summary>
    public void MarkFailed(string message) => _failure = message;
    public Task WaitReadyAsync(CancellationToken ct) => _ready.Task.WaitAsync(ct);
}
