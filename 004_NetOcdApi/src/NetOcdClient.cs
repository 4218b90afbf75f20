using NetOcd.Probes.CmsisDap;

namespace NetOcd.Api;

/// <summary>
/// Lists CMSIS-DAP probes and reads, erases and flashes the target behind one of them.
/// </summary>
public sealed class NetOcdClient
{
    public IReadOnlyList<NetOcdProbeInfo> ListProbes() => throw new NotImplementedException();

    public Task<NetOcdTargetStatusResult> GetTargetStatusAsync(
        NetOcdConnectionOptions options,
        string? packPath,
        string? target,
        CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<FlashEraseResult> EraseAsync(
        NetOcdEraseOptions options,
        IProgress<FlashProgress>? progress = null,
        CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<NetOcdFlashResult> FlashAsync(
        NetOcdFlashOptions options,
        IProgress<FlashProgress>? progress = null,
        CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
