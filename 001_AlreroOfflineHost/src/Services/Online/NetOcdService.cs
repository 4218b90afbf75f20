/*
 * Wraps a NetOCD client to enumerate CMSIS-DAP probes, read target status and program firmware
 * described by a FlashRequest. Each call builds NetOCD option objects from the request's probe
 * UID, frequency and compatibility flag, so the same probe settings reach the status, erase and
 * flash operations. Flashing runs an optional full-chip erase, then the programming pass, and
 * returns the library's counters together with the total wall-clock time.
 */
using System.Diagnostics;
using NetOcd.Api;
using NetOcd.Probes.CmsisDap;

namespace Alrero.Offline.Host.Services.Online;

public sealed class NetOcdService : INetOcdService
{
    /// <summary>
    /// One client instance is held by the service and shared by every call it makes.
    /// </summary>
    private readonly NetOcdClient _client = new NetOcdClient();

    /// <summary>
    /// Keeps only probes whose transport text contains "v2" or "bulk", ignoring case; for example,
    /// a transport reading "CMSIS-DAP v2" passes, while one reading "HID" is dropped.
    /// </summary>
    public IReadOnlyList<ProbeView> ListProbes()
        => _client.ListProbes()
            .Where(probe => probe.Transport.Contains("v2", StringComparison.OrdinalIgnoreCase) ||
                probe.Transport.Contains("bulk", StringComparison.OrdinalIgnoreCase))
            .Select(probe => new ProbeView(probe.UniqueId, probe.Vendor, probe.Product, probe.Transport))
            .ToList();

    public async Task<TargetStatusView> GetTargetStatusAsync(
        FlashRequest request,
        string packPath,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        NetOcdTargetStatusResult status = await _client.GetTargetStatusAsync(
            ConnectionOptions(request, timeout),
            null,
            null,
            cancellationToken);
        return new TargetStatusView(status.State.ToString(), status.Dhcsr);
    }

    public async Task<FlashResultView> FlashAsync(
        FlashRequest request,
        string packPath,
        IProgress<FlashProgress> progress,
        CancellationToken cancellationToken)
    {
        // Started before the optional erase, so the reported seconds cover both erase and
        // programming.
        var elapsed = Stopwatch.StartNew();
        // The match is exact and case-sensitive, so only "chip" triggers the separate erase;
        // "Chip" or any other mode goes straight to programming. The erase does not reset the
        // target, so it is not restarted before the flash pass that follows.
        if (request.EraseMode == "chip")
        {
            await _client.EraseAsync(
                new NetOcdEraseOptions
                {
                    ProbeUid = request.ProbeUid,
                    Frequency = request.Frequency,
                    UseTransferBlock = !request.CompatibilityMode,
                    OperationTimeout = TimeSpan.FromMinutes(5),
                    Target = request.Target,
                    PackPath = packPath,
                    ResetAfterErase = false,
                },
                progress,
                cancellationToken);
        }

        NetOcdFlashResult result = await _client.FlashAsync(
            new NetOcdFlashOptions
            {
                ProbeUid = request.ProbeUid,
                Frequency = request.Frequency,
                UseTransferBlock = !request.CompatibilityMode,
                OperationTimeout = TimeSpan.FromMinutes(5),
                FirmwarePath = request.FirmwarePath,
                Target = request.Target,
                PackPath = packPath,
                Verify = request.Verify,
                ResetAfterProgramming = request.ResetAfterFlash,
            },
            progress,
            cancellationToken);
        return new FlashResultView(
            result.ImageBytes,
            result.Programming.ErasedSectors,
            result.Programming.ProgrammedBytes,
            result.Programming.VerifiedBytes,
            result.UnchangedPages,
            result.ProgrammingSpeedKiBPerSecond,
            elapsed.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// Used only for the status query: erase and flash use a fixed five-minute timeout, while this
    /// passes the caller's timeout through.
    /// </summary>
    private static NetOcdConnectionOptions ConnectionOptions(FlashRequest request, TimeSpan timeout)
        => new NetOcdConnectionOptions
        {
            ProbeUid = request.ProbeUid,
            Frequency = request.Frequency,
            UseTransferBlock = !request.CompatibilityMode,
            OperationTimeout = timeout,
        };
}
