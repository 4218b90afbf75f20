using System.Text.Json;
using NetOcd.Probes.CmsisDap;

namespace Alrero.Offline.Host.Services.Online;

/// <summary>One event of a job; ids count up from 0.</summary>
public sealed record JobEvent(long Id, string Kind, string Json);

public sealed record FlashJobSnapshot(
    string Id,
    string Status,
    bool Automatic,
    string Target,
    string? FirmwareName,
    string ProbeUid,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    object? LastProgress,
    FlashResultView? LastResult,
    string? Error,
    int BoardsFlashed);

/// <summary>
/// A flash job running in the background. A manual job flashes once; an automatic one waits for a
/// board to answer, flashes it, waits until it stops answering and repeats until cancelled.
/// Events: "state", "progress", "target", "result" and "error".
/// </summary>
public sealed class FlashJob(FlashRequest request, string packPath, INetOcdService netOcd) : IProgress<FlashProgress>
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(5);
    private readonly object _sync = new();
    private readonly List<JobEvent> _events = [];
    private readonly CancellationTokenSource _cancellation = new();
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private DateTimeOffset? _finishedAt;
    private string _status = "pending";
    private object? _lastProgress;
    private FlashResultView? _lastResult;
    private string? _error;
    private int _boardsFlashed;

    public string Id { get; } = Guid.NewGuid().ToString("N");

    public bool IsFinished
    {
        get { lock (_sync) return _finishedAt is not null; }
    }

    public FlashJobSnapshot Snapshot()
    {
        lock (_sync)
        {
            return new FlashJobSnapshot(Id, _status, request.Automatic, request.Target, request.FirmwareName,
                request.ProbeUid, _startedAt, _finishedAt, _lastProgress, _lastResult, _error, _boardsFlashed);
        }
    }

    /// <summary>The events whose id is at least cursor.</summary>
    public IReadOnlyList<JobEvent> EventsAfter(long cursor)
    {
        lock (_sync) return _events.Where(item => item.Id >= cursor).ToArray();
    }

    public void Cancel() => _cancellation.Cancel();

    public void Start() => _ = Task.Run(RunAsync);

    private async Task RunAsync()
    {
        try
        {
            if (!request.Automatic)
            {
                SetStatus("running");
                await FlashBoardAsync();
                Finish("succeeded");
                return;
            }

            while (true)
            {
                SetStatus("waiting-target");
                Add("target", await PollTargetAsync(attached: true));
                SetStatus("flashing");
                try
                {
                    await FlashBoardAsync();
                }
                catch (Exception ex) when (!_cancellation.IsCancellationRequested)
                {
                    ReportError(ex);
                }
                SetStatus("waiting-removal");
                await PollTargetAsync(attached: false);
            }
        }
        catch (Exception) when (_cancellation.IsCancellationRequested)
        {
            Finish("cancelled");
        }
        catch (Exception ex)
        {
            ReportError(ex);
            Finish("failed");
        }
    }

    private async Task FlashBoardAsync()
    {
        FlashResultView result = await netOcd.FlashAsync(request, packPath, this, _cancellation.Token);
        lock (_sync)
        {
            _lastResult = result;
            _boardsFlashed++;
        }
        Add("result", result);
    }

    /// <summary>Polls the target until it answers (attached) or stops answering (removed).</summary>
    private async Task<TargetStatusView?> PollTargetAsync(bool attached)
    {
        while (true)
        {
            _cancellation.Token.ThrowIfCancellationRequested();
            TargetStatusView? status = null;
            try
            {
                status = await netOcd.GetTargetStatusAsync(request, packPath, StatusTimeout, _cancellation.Token);
            }
            catch (Exception) when (!_cancellation.IsCancellationRequested)
            {
                // No answer: no board on the probe, which is what the removal poll waits for.
            }
            if ((status is not null) == attached)
                return status;
            await Task.Delay(PollInterval, _cancellation.Token);
        }
    }

    void IProgress<FlashProgress>.Report(FlashProgress value)
    {
        var progress = new { stage = value.Stage.ToString(), value.Completed, value.Total, value.Address };
        lock (_sync) _lastProgress = progress;
        Add("progress", progress);
    }

    private void ReportError(Exception ex)
    {
        lock (_sync) _error = ex.Message;
        Add("error", new { message = ex.Message });
    }

    private void SetStatus(string status)
    {
        lock (_sync) _status = status;
        Add("state", new { status });
    }

    /// <summary>The final state event and the end time are set together, so a finished job has all its events.</summary>
    private void Finish(string status)
    {
        lock (_sync)
        {
            _status = status;
            Add("state", new { status });
            _finishedAt = DateTimeOffset.UtcNow;
        }
    }

    private void Add(string kind, object? payload)
    {
        lock (_sync) _events.Add(new JobEvent(_events.Count, kind, JsonSerializer.Serialize(payload, JsonSerializerOptions.Web)));
    }
}
