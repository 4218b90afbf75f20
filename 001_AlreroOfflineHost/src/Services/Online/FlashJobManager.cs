/*
 * Keeps every started flash job by id and tracks the latest one as active. A new job may start
 * only once the active one has finished, and all lookups take one lock.
 */
using System.Diagnostics.CodeAnalysis;

namespace Alrero.Offline.Host.Services.Online;

/// <summary>Starts flash jobs, one active at a time, and keeps them for lookup.</summary>
public sealed class FlashJobManager(INetOcdService netOcd, PackCatalog catalog)
{
    private readonly object _sync = new();
    private readonly Dictionary<string, FlashJob> _jobs = [];
    private FlashJob? _active;

    public FlashJob Start(FlashRequest request)
    {
        lock (_sync)
        {
            // A job that has reached succeeded, failed or cancelled no longer counts as active, so
            // a new start is allowed.
            if (GetActive() is { } active)
                throw new InvalidOperationException("已有烧录任务正在运行：" + active.Id);
            // These checks run before anything is stored, so a failed start leaves the previous
            // active job in place.
            if (!File.Exists(request.FirmwarePath))
                throw new FileNotFoundException("找不到固件文件：" + request.FirmwarePath, request.FirmwarePath);
            (string packPath, _) = catalog.ResolveTarget(request.Target);
            var job = new FlashJob(request, packPath, netOcd);
            _jobs[job.Id] = job;
            _active = job;
            job.Start();
            return job;
        }
    }

    public FlashJob? GetActive()
    {
        lock (_sync) return _active is { IsFinished: false } ? _active : null;
    }

    public bool TryGet(string id, [NotNullWhen(true)] out FlashJob? job)
    {
        lock (_sync) return _jobs.TryGetValue(id, out job);
    }

    public bool Cancel(string id)
    {
        // Any known id returns true, whether or not the job has finished; cancelling only signals
        // the job's token.
        if (!TryGet(id, out FlashJob? job))
            return false;
        job.Cancel();
        return true;
    }
}
