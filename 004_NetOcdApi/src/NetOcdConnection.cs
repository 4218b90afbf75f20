/*
 * Builds a live path to one target: it finds a bulk probe by serial, opens it, starts SWD at the
 * given clock, powers up the debug port, initializes MEM-AP 0 and puts a Cortex-M core on that AP.
 * The steps must run in this order, each on the previous one. The connection owns the probe, and
 * disposing it disposes only the probe.
 */
using NetOcd.Abstractions;
using NetOcd.Probes.CmsisDap;

namespace NetOcd.Api;

/// <summary>
/// The one path to a target: the v2 probe by serial, SWD at the given clock, the debug port
/// powered up, MEM-AP 0 and the Cortex-M core behind it. Disposing closes the probe.
/// </summary>
internal sealed class NetOcdConnection : IAsyncDisposable
{
    private NetOcdConnection(CmsisDapProbe probe, MemAp memory)
    {
        Probe = probe;
        Memory = memory;
        Core = new CortexMCore(memory);
    }

    public CmsisDapProbe Probe { get; }
    public MemAp Memory { get; }
    public CortexMCore Core { get; }

    public static async Task<NetOcdConnection> OpenAsync(
        NetOcdConnectionOptions options,
        uint frequencyHz,
        CancellationToken cancellationToken)
    {
        // Serial matching is exact and case-sensitive. Non-bulk probes are skipped, and the first
        // match in enumeration order wins.
        var found = CmsisDapUsbTransport.Enumerate()
            .FirstOrDefault(probe => probe.IsBulk && probe.Info.UniqueId == options.ProbeUid)
            ?? throw new InvalidOperationException($"No CMSIS-DAP v2 probe with serial '{options.ProbeUid}' is connected.");
        var probe = new CmsisDapProbe(
            new ProbeInfo(found.Info.UniqueId, found.Info.Vendor, found.Info.Product, found.VendorId, found.ProductId),
            new CmsisDapUsbTransport(found));
        try
        {
            await probe.OpenAsync(cancellationToken).ConfigureAwait(false);
            await probe.InitializeSwdAsync(frequencyHz, cancellationToken).ConfigureAwait(false);
            var port = new AdiV5DebugPort(probe);
            await port.PowerUpAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            // The AP index is fixed at 0, and UseTransferBlock is passed through from the options.
            var memory = new MemAp(port, 0, options.UseTransferBlock);
            await memory.InitializeAsync(cancellationToken).ConfigureAwait(false);
            return new NetOcdConnection(probe, memory);
        }
        catch
        {
            // No connection object exists yet to own the probe, so a failed setup step disposes it
            // here before rethrowing.
            await probe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public ValueTask DisposeAsync() => Probe.DisposeAsync();
}
