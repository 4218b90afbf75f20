/*
 * Wraps a CmsisDapProbe to power up an ADIv5 debug port and to reach access-port registers through
 * it. PowerUpAsync is meant to run first: it records DP register 0 in Dpidr, clears errors, sets
 * SELECT to zero, requests both power domains and polls CTRL/STAT until both acknowledge. Each AP
 * method checks the register address, combines the AP selector and the address's bank bits into a
 * SELECT value, and passes only address bits 2–3 to the probe. SelectAsync remembers the last
 * SELECT value it wrote and skips repeat writes, so a SELECT written through the same probe by
 * other code would leave that cache stale.
 */
namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// Manages the standard ADIv5 debug-port operations over CMSIS-DAP SWD.
/// </summary>
public sealed class AdiV5DebugPort
{
    private const byte DpCtrlStat = 0x4;
    private const byte DpSelect = 0x8;
    private const uint DebugPowerRequest = 1u << 28;
    private const uint DebugPowerAck = 1u << 29;
    private const uint SystemPowerRequest = 1u << 30;
    private const uint SystemPowerAck = 1u << 31;
    private const uint PowerAckMask = DebugPowerAck | SystemPowerAck;
    private readonly CmsisDapProbe _probe;
    /// <summary>
    /// Null until the first SelectAsync call, so the first selection always writes SELECT;
    /// afterwards it holds the last value that was written without an exception.
    /// </summary>
    private uint? _selected;

    public AdiV5DebugPort(CmsisDapProbe probe) => _probe = probe
        ?? throw new ArgumentNullException(nameof(probe));

    /// <summary>IDCODE read during power-up; zero until connection succeeds.</summary>
    public uint Dpidr { get; private set; }

    /// <summary>
    /// Reads the DPIDR, clears sticky errors, selects DP bank zero, powers both debug domains,
    /// and waits for their acknowledgements.
    /// </summary>
    public async Task PowerUpAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        Dpidr = await _probe.ReadDpAsync(0x0, cancellationToken).ConfigureAwait(false);
        await _probe.ClearErrorsAsync(cancellationToken).ConfigureAwait(false);
        // Goes through the cache, so the write is skipped when SELECT is already known to be zero
        // from an earlier call.
        await SelectAsync(0, cancellationToken).ConfigureAwait(false);
        await _probe.WriteDpAsync(DpCtrlStat, DebugPowerRequest | SystemPowerRequest,
            cancellationToken).ConfigureAwait(false);
        // Defaults to one second, measured against the UTC wall clock.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(1));
        while (true)
        {
            var status = await _probe.ReadDpAsync(DpCtrlStat, cancellationToken).ConfigureAwait(false);
            // Both acknowledge bits 29 and 31 must be set; a status of 0x20000000 has only the
            // debug acknowledgement, so polling continues.
            if ((status & PowerAckMask) == PowerAckMask) return;
            // The deadline is checked after each read, so at least one status read happens even
            // with a zero timeout, and the exception reports the last value seen.
            if (DateTime.UtcNow >= deadline)
            {
                throw new CmsisDapException(
                    $"Debug and system power domains did not acknowledge power-up (CTRL/STAT=0x{status:X8}).");
            }
            // Waits about one millisecond between polls; cancelling throws from here or from the
            // next read.
            await Task.Delay(TimeSpan.FromMilliseconds(1), cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<uint> ReadApAsync(byte apSelector, byte registerAddress,
        CancellationToken cancellationToken = default)
    {
        await SelectApRegisterAsync(apSelector, registerAddress, cancellationToken).ConfigureAwait(false);
        // Only bits 2–3 reach the probe, because the bank bits are already in SELECT; for AP 1
        // register 0xFC, SELECT becomes 0x010000F0 and the probe reads 0xC.
        return await _probe.ReadApAsync((byte)(registerAddress & 0xC), cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteApAsync(byte apSelector, byte registerAddress, uint value,
        CancellationToken cancellationToken = default)
    {
        await SelectApRegisterAsync(apSelector, registerAddress, cancellationToken).ConfigureAwait(false);
        await _probe.WriteApAsync((byte)(registerAddress & 0xC), value, cancellationToken).ConfigureAwait(false);
    }

    public async Task<uint[]> ReadApBlockAsync(byte apSelector, byte registerAddress, int count,
        CancellationToken cancellationToken = default)
    {
        await SelectApRegisterAsync(apSelector, registerAddress, cancellationToken).ConfigureAwait(false);
        return await _probe.ReadApBlockAsync((byte)(registerAddress & 0xC), count, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task WriteApBlockAsync(byte apSelector, byte registerAddress, ReadOnlyMemory<uint> values,
        CancellationToken cancellationToken = default)
    {
        await SelectApRegisterAsync(apSelector, registerAddress, cancellationToken).ConfigureAwait(false);
        await _probe.WriteApBlockAsync((byte)(registerAddress & 0xC), values, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Executes a heterogeneous AP transaction after selecting the AP bank.
    /// Use blocked reads/writes for bulk target-memory transfers.
    /// </summary>
    public async Task<uint[]> TransferApAsync(byte apSelector, IReadOnlyList<CmsisDapTransfer> transfers,
        CancellationToken cancellationToken = default)
    {
        if (transfers.Any(transfer => !transfer.IsAp))
            throw new ArgumentException("Only AP transfers are accepted.", nameof(transfers));
        // Writes bank 0 of the chosen AP into SELECT, so the transfers can only reach that AP's
        // registers 0x0 to 0xC.
        await SelectApRegisterAsync(apSelector, 0, cancellationToken).ConfigureAwait(false);
        return await _probe.TransferAsync(transfers, cancellationToken).ConfigureAwait(false);
    }

    private Task SelectApRegisterAsync(byte apSelector, byte registerAddress,
        CancellationToken cancellationToken)
    {
        // Rejects addresses with bit 0 or 1 set, such as 0x06.
        if ((registerAddress & 0x3) != 0)
            throw new ArgumentOutOfRangeException(nameof(registerAddress), "AP register addresses must be word aligned.");
        // Puts the AP selector in bits 24–31 and the register bank in bits 4–7; the low nibble is
        // left out and sent with each transfer instead.
        var select = ((uint)apSelector << 24) | (registerAddress & 0xF0u);
        return SelectAsync(select, cancellationToken);
    }

    private async Task SelectAsync(uint value, CancellationToken cancellationToken)
    {
        // A repeated value sends nothing to the probe.
        if (_selected == value) return;
        await _probe.WriteDpAsync(DpSelect, value, cancellationToken).ConfigureAwait(false);
        // Updated only after the write returns, so a failed write leaves the old value and the
        // next call tries again.
        _selected = value;
    }
}
