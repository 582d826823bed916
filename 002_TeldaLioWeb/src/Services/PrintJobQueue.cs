/*
 * Keeps print jobs in memory, spools each job's PNG pages into its own directory under the content
 * root, and hands submitted job ids to workers through one unbounded channel per client. The
 * browser calls Create, then PutPageAsync for each page index, then Submit, which marks the job
 * Queued and enqueues its id. A worker claims it with NextAsync, which sets it to Printing,
 * fetches pages with ReadPage, and reports through Complete, which deletes the files. Browser-side
 * calls match on user id and worker-side calls on client id. A timer runs Sweep every minute to
 * fail stalled jobs, expire unclaimed ones and drop old records.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using static TeldaLio.Web.Services.PrintJobStatus;

namespace TeldaLio.Web.Services;

/// <summary>
/// Print jobs held in memory with their pages spooled to disk, queued
/// *per client* so that a worker only ever receives its own school's jobs.
///
/// Uploads are bounded in page count and page size: without a limit a
/// big enough page count would hold gigabytes.
/// </summary>
public sealed class PrintJobQueue : IDisposable
{
    /// <summary>
    /// Measured from CreatedAt: after 15 minutes a job that is not Printing loses its files, and
    /// after twice that its record is removed too.
    /// </summary>
    private static readonly TimeSpan JobLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Measured from UpdatedAt, which NextAsync sets when a worker claims the job.
    /// </summary>
    private static readonly TimeSpan PrintingTimeout = TimeSpan.FromMinutes(5);

    /// <summary>A document is a few sheets; 2000 is far past any real one.</summary>
    public const int MaxPages = 2000;

    /// <summary>A single uploaded page, before anything trusts it.</summary>
    public const int MaxPageBytes = 8 * 1024 * 1024;

    private readonly ConcurrentDictionary<Guid, PrintJob> _jobs = new();
    /// <summary>
    /// Created lazily by QueueOf, one channel per client id, and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<int, Channel<Guid>> _queues = new();
    private readonly string _root;
    private readonly Timer _janitor;

    public PrintJobQueue(IWebHostEnvironment env)
    {
        _root = Path.Combine(env.ContentRootPath, "App_Data", "print-jobs", "spool");
        Directory.CreateDirectory(_root);

        // A crash mid-print leaves files nothing will ever read; starting
        // from empty is the only state this class can guarantee.
        foreach (var dir in Directory.EnumerateDirectories(_root))
        {
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // First runs one minute after construction and then every minute, on a thread-pool thread,
        // alongside the request methods.
        _janitor = new Timer(_ => Sweep(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public PrintJob Create(int clientId, int userId, CreatePrintJobRequest req)
    {
        // Example: a PageCount of 0 or 2001 is rejected before any directory is made or any job is
        // stored.
        if (req.PageCount is < 1 or > MaxPages)
            throw new ArgumentException($"عدد صفحات الطباعة يجب أن يكون بين 1 و {MaxPages}.");
        if (req.Copies is < 1 or > 99) throw new ArgumentException("عدد النسخ يجب أن يكون بين 1 و 99.");
        if (string.IsNullOrWhiteSpace(req.PrinterName)) throw new ArgumentException("لا يوجد طابعة محددة.");
        if (req.WidthMm is <= 0 or > 1000 || req.HeightMm is <= 0 or > 3000)
            throw new ArgumentException("أبعاد الورق خارج الحدود المقبولة.");
        if (req.Dpi is < 72 or > 600) throw new ArgumentException("دقة الصورة خارج الحدود المقبولة.");

        // Strings are truncated rather than rejected, Title falls back to DocType, any orientation
        // other than Landscape becomes Portrait, and an unknown colour mode becomes Mono.
        var job = new PrintJob
        {
            Id = Guid.NewGuid(),
            ClientId = clientId,
            UserId = userId,
            DocType = Cut(req.DocType, 60),
            Title = Cut(req.Title ?? req.DocType, 120),
            PrinterName = Cut(req.PrinterName, 255),
            PaperName = Cut(req.PaperName, 40),
            WidthMm = req.WidthMm,
            HeightMm = req.HeightMm,
            Orientation = req.Orientation == PrintOrientation.Landscape ? PrintOrientation.Landscape : PrintOrientation.Portrait,
            Copies = req.Copies,
            ColorMode = req.ColorMode is PrintColorMode.Color or PrintColorMode.Mono ? req.ColorMode : PrintColorMode.Mono,
            PageCount = req.PageCount,
            Dpi = req.Dpi,
            ShowDialog = req.ShowDialog,
        };

        // The directory exists before the job becomes visible in _jobs, so PutPageAsync can write
        // into it straight away.
        Directory.CreateDirectory(DirOf(job.Id));
        _jobs[job.Id] = job;
        return job;
    }

    public async Task PutPageAsync(Guid jobId, int userId, int index, Stream body)
    {
        // Throws the same not-found error whether the job is absent or belongs to another user.
        var job = Owned(jobId, userId);
        if (job.Status != Waiting) throw new InvalidOperationException("لا يمكن إضافة صفحات إلى مهمة طباعة جارية.");
        if (index < 0 || index >= job.PageCount) throw new ArgumentException("رقم الصفحة خارج مدى المهمة.");

        // The whole body is buffered before the size check, so MaxPageBytes is tested only after
        // the copy finishes.
        using var ms = new MemoryStream();
        await body.CopyToAsync(ms);
        if (ms.Length == 0 || ms.Length > MaxPageBytes) throw new ArgumentException("حجم صورة الصفحة خارج الحدود المقبولة.");

        // Only a PNG is accepted, so a client cannot smuggle anything else in.
        var bytes = ms.ToArray();
        if (bytes.Length < 8 || bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4E || bytes[3] != 0x47)
            throw new ArgumentException("صورة الصفحة ليست PNG.");

        // Index 7 is written as 0007.png, and uploading the same index again overwrites that file.
        await File.WriteAllBytesAsync(PageFile(jobId, index), bytes);
        job.Pages[index] = true;
        job.UpdatedAt = DateTime.UtcNow;
    }

    public void Submit(Guid jobId, int userId)
    {
        var job = Owned(jobId, userId);
        // A repeated Submit on a job that has already left Waiting returns quietly and does not
        // enqueue its id a second time.
        if (job.Status != Waiting) return;
        if (job.Pages.Count != job.PageCount)
            throw new InvalidOperationException($"تم رفع {job.Pages.Count} صفحة من أصل {job.PageCount}.");

        job.Status = Queued;
        job.UpdatedAt = DateTime.UtcNow;
        QueueOf(job.ClientId).Writer.TryWrite(job.Id);
    }

    public PrintJob? Get(Guid jobId, int userId)
        => _jobs.TryGetValue(jobId, out var job) && job.UserId == userId ? job : null;

    public async Task<PrintJob?> NextAsync(int clientId, TimeSpan wait, CancellationToken ct)
    {
        var reader = QueueOf(clientId).Reader;
        // Cancels when the caller's token fires or when wait elapses; both cases end in the catch
        // below and return null.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(wait);

        try
        {
            PrintJob? job;
            for (; ; )
            {
                var id = await reader.ReadAsync(timeout.Token);
                // Skip ids whose job vanished (swept) or was already taken
                // by another invocation — one message, one worker.
                if (_jobs.TryGetValue(id, out job) && job.Status == Queued) break;
            }
            // Only a job found still Queued reaches this point, and from here Sweep's
            // PrintingTimeout applies to it.
            job.Status = Printing;
            job.UpdatedAt = DateTime.UtcNow;
            return job;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null rather than throwing when the job is missing, belongs to another client, the
    /// index is out of range, or the file is gone because Complete or Sweep deleted it.
    /// </summary>
    public byte[]? ReadPage(Guid jobId, int clientId, int index)
    {
        if (!_jobs.TryGetValue(jobId, out var job) || job.ClientId != clientId)
            return null;
        var file = PageFile(jobId, index);
        if (index < 0 || index >= job.PageCount || !File.Exists(file))
            return null;
        return File.ReadAllBytes(file);
    }

    public bool Complete(Guid jobId, int clientId, bool ok, string? error)
    {
        if (!_jobs.TryGetValue(jobId, out var job) || job.ClientId != clientId)
            return false;

        // The current status is not checked, so this also overwrites a job that Sweep has already
        // marked Failed or Expired.
        job.Status = ok ? Done : Failed;
        job.Error = ok ? null : Cut(error ?? "فشلت الطباعة.", 500);
        job.UpdatedAt = DateTime.UtcNow;
        DeleteFiles(jobId);
        return true;
    }

    private void Sweep()
    {
        var now = DateTime.UtcNow;
        foreach (var job in _jobs.Values)
        {
            // The worker died between taking the job and reporting back —
            // give the client a verdict instead of a perpetual spinner.
            if (job.Status == Printing && now - job.UpdatedAt > PrintingTimeout)
            {
                job.Status = Failed;
                job.Error = "انقطع الاتصال ببرنامج الطباعة في الجهاز — تأكد من تشغيله ثم أعد المحاولة.";
                job.UpdatedAt = now;
                DeleteFiles(job.Id);
            }

            // Done and Failed jobs, including one failed just above, also fall in here once they
            // pass the lifetime, so their files are cleared again.
            if (job.Status != Printing && now - job.CreatedAt > JobLifetime)
            {
                if (job.Status is Waiting or Queued)
                {
                    job.Status = Expired;
                    job.Error = "لم يتصل برنامج الطباعة بالمهمة في الوقت المحدد — تأكد من تشغيله.";
                }
                DeleteFiles(job.Id);
                // Example: a job created 31 minutes ago is dropped, and Get then returns null for
                // it.
                if (now - job.CreatedAt > JobLifetime * 2) _jobs.TryRemove(job.Id, out _);
            }
        }
    }

    private PrintJob Owned(Guid jobId, int userId)
        => _jobs.TryGetValue(jobId, out var job) && job.UserId == userId
            ? job
            : throw new InvalidOperationException("مهمة الطباعة غير موجودة.");

    /// <summary>The channel a client's worker polls — one per client.</summary>
    private Channel<Guid> QueueOf(int clientId)
        => _queues.GetOrAdd(clientId, _ => Channel.CreateUnbounded<Guid>(new() { SingleReader = false }));

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each job has one flat directory under
    /// the spool root.
    /// </summary>
    private string DirOf(Guid id) => Path.Combine(_root, id.ToString("N"));
    private string PageFile(Guid id, int index) => Path.Combine(DirOf(id), $"{index:D4}.png");

    private void DeleteFiles(Guid id)
    {
        try
        {
            if (Directory.Exists(DirOf(id))) Directory.Delete(DirOf(id), true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Counts UTF-16 chars: a 130-char title keeps its first 120.
    /// </summary>
    private static string Cut(string v, int max) => v.Length <= max ? v : v[..max];

    /// <summary>
    /// Only stops the timer; spooled files stay on disk until the constructor clears the spool on
    /// the next start.
    /// </summary>
    public void Dispose() => _janitor.Dispose();
}
