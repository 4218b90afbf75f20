/*
 * Provides byte, halfword and word access to target memory through one access port of an ADIv5
 * debug port, plus bulk word transfers and pipelined TAR/DRW batches. InitializeAsync must run
 * first: it checks the port's identification register, captures the CSW bits to keep, and clears
 * the cached CSW. Every access then goes through ConfigureCswAsync, which writes CSW only when the
 * access size changes, and then writes the target address to TAR and reads or writes DRW. Block
 * transfers rely on CSW single auto-increment and rewrite TAR at each 1 KB boundary, optionally
 * using the debug port's block transfer instead of one DRW access per word.
 */
namespace NetOcd.Probes.CmsisDap;

public enum MemoryAccessWidth : byte
{
    Byte = 1,
    HalfWord = 2,
    Word = 4
}

public interface ITargetMemory
{
    Task<uint> ReadAsync(
        uint address,
        MemoryAccessWidth width,
        CancellationToken cancellationToken = default);

    Task WriteAsync(
        uint address,
        uint value,
        MemoryAccessWidth width,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Optional bulk interface for targets whose transport can service word
/// addresses without one command/response exchange per word.
/// </summary>
public interface IBlockTargetMemory : ITargetMemory
{
    Task<uint[]> ReadBlock32Async(
        uint address,
        int wordCount,
        CancellationToken cancellationToken = default);

    Task WriteBlock32Async(
        uint address,
        ReadOnlyMemory<uint> values,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Optional command pipelining for mixed TAR/DRW target memory access.
/// </summary>
public interface IBatchedTargetMemory : ITargetMemory
{
    Task<uint[]> Transfer32Async(
        IReadOnlyList<TargetMemoryTransfer> transfers,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// MEM-AP memory access through an ADIv5 debug port.
/// </summary>
public sealed class MemAp : IBlockTargetMemory, IBatchedTargetMemory
{
    /// <summary>
    /// Register offsets within the access port: control/status word, transfer address, data
    /// read/write and identification.
    /// </summary>
    private const byte Csw = 0x00;
    private const byte Tar = 0x04;
    private const byte Drw = 0x0C;
    private const byte Idr = 0xFC;
    /// <summary>
    /// Covers CSW bits 0-2 (access size) and 4-5 (address increment), so clearing them keeps every
    /// other bit read at initialization as the base.
    /// </summary>
    private const uint CswSizeAndIncrementMask = 0x37;
    /// <summary>
    /// Sets the address-increment field to single increment, so TAR advances by the access size
    /// after each DRW access.
    /// </summary>
    private const uint CswAddressIncrementSingle = 0x10;
    /// <summary>
    /// Used as the CSW base only when the bits kept from the read CSW are all zero.
    /// </summary>
    private const uint DefaultCswBase = 0x23000000;
    /// <summary>
    /// TAR auto-increment is relied on only within one 0x400-byte block; block transfers rewrite
    /// TAR whenever they reach this boundary.
    /// </summary>
    private const uint AutoIncrementBoundary = 0x0000_0400;
    private readonly AdiV5DebugPort _debugPort;
    private uint _cswBase;
    /// <summary>
    /// CSW value last written by ConfigureCswAsync, or null when none has been written since
    /// InitializeAsync; it lets repeated accesses of the same width skip the CSW write.
    /// </summary>
    private uint? _configuredCsw;

    public MemAp(
        AdiV5DebugPort debugPort,
        byte apSelector = 0,
        bool useTransferBlock = false)
    {
        _debugPort = debugPort ?? throw new ArgumentNullException(nameof(debugPort));
        ApSelector = apSelector;
        UseTransferBlock = useTransferBlock;
    }

    public byte ApSelector { get; }
    public bool UseTransferBlock { get; }
    public uint Id { get; private set; }
    public bool IsInitialized { get; private set; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        Id = await _debugPort.ReadApAsync(
            ApSelector,
            Idr,
            cancellationToken).ConfigureAwait(false);

        // Bits 13-16 of IDR hold the AP class and 0x8 marks a MEM-AP, so any other kind of access
        // port is rejected before memory is touched.
        var apClass = (Id >> 13) & 0x0F;
        if (apClass != 0x08)
        {
            throw new CmsisDapException(
                $"AP #{ApSelector} is not a MEM-AP (IDR=0x{Id:X8}, class=0x{apClass:X}).");
        }

        var csw = await _debugPort.ReadApAsync(
            ApSelector,
            Csw,
            cancellationToken).ConfigureAwait(false);
        // Keeps every CSW bit except size and increment, e.g. a read of 0x23000052 gives the base
        // 0x23000040.
        _cswBase = csw & ~CswSizeAndIncrementMask;
        if (_cswBase == 0)
        {
            _cswBase = DefaultCswBase;
        }

        // Drops any cached CSW so the first access after (re)initialization always writes CSW.
        _configuredCsw = null;
        IsInitialized = true;
    }

    public async Task<uint> ReadAsync(
        uint address,
        MemoryAccessWidth width,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any probe traffic, so a misaligned address or unknown width sends
        // nothing.
        ValidateAccess(address, width);
        await ConfigureCswAsync(width, cancellationToken).ConfigureAwait(false);
        await _debugPort.WriteApAsync(
            ApSelector,
            Tar,
            address,
            cancellationToken).ConfigureAwait(false);

        var data = await _debugPort.ReadApAsync(
            ApSelector,
            Drw,
            cancellationToken).ConfigureAwait(false);
        // DRW returns the whole 32-bit word, so the addressed byte or halfword is shifted down
        // from its byte lane: a byte read at 0x1001 takes bits 8-15, a halfword read at 0x1002
        // takes bits 16-31.
        return width switch
        {
            MemoryAccessWidth.Byte => (data >> (int)((address & 3) * 8)) & 0xFF,
            MemoryAccessWidth.HalfWord => (data >> (int)((address & 2) * 8)) & 0xFFFF,
            MemoryAccessWidth.Word => data,
            _ => throw new ArgumentOutOfRangeException(nameof(width))
        };
    }

    public async Task WriteAsync(
        uint address,
        uint value,
        MemoryAccessWidth width,
        CancellationToken cancellationToken = default)
    {
        ValidateAccess(address, width);
        await ConfigureCswAsync(width, cancellationToken).ConfigureAwait(false);
        await _debugPort.WriteApAsync(
            ApSelector,
            Tar,
            address,
            cancellationToken).ConfigureAwait(false);

        // The value is placed on the byte lane matching the address, e.g. byte 0xAB at 0x1003 is
        // sent as 0xAB000000; the CSW size written above selects which bytes the access covers.
        var data = width switch
        {
            MemoryAccessWidth.Byte => (value & 0xFF) << (int)((address & 3) * 8),
            MemoryAccessWidth.HalfWord => (value & 0xFFFF) << (int)((address & 2) * 8),
            MemoryAccessWidth.Word => value,
            _ => throw new ArgumentOutOfRangeException(nameof(width))
        };

        await _debugPort.WriteApAsync(
            ApSelector,
            Drw,
            data,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<uint[]> ReadBlock32Async(
        uint address,
        int wordCount,
        CancellationToken cancellationToken = default)
    {
        // Validation and CSW setup still run for a zero-word block, which then returns an empty
        // array without touching TAR or DRW.
        ValidateWordBlock(address, wordCount);
        var result = new uint[wordCount];
        await ConfigureCswAsync(MemoryAccessWidth.Word, cancellationToken)
            .ConfigureAwait(false);

        var index = 0;
        while (index < result.Length)
        {
            // TAR is rewritten at the start of every chunk because auto-increment is only relied
            // on within a 1 KB block.
            await _debugPort.WriteApAsync(
                ApSelector,
                Tar,
                address,
                cancellationToken).ConfigureAwait(false);

            // Words left before the next 1 KB boundary: at 0x200003F8 this is (0x400 - 0x3F8) / 4
            // = 2, so a 5-word read takes 2 words, then reloads TAR at 0x20000400 for the
            // remaining 3.
            var wordsBeforeBoundary =
                (int)((AutoIncrementBoundary - (address & 0x3FF)) / 4);
            var chunkWords = Math.Min(wordsBeforeBoundary, result.Length - index);

            // The block path is used only for chunks of more than one word; a single word uses a
            // plain DRW read.
            if (UseTransferBlock && chunkWords > 1)
            {
                var data = await _debugPort.ReadApBlockAsync(
                    ApSelector,
                    Drw,
                    chunkWords,
                    cancellationToken).ConfigureAwait(false);
                data.CopyTo(result, index);
                index += data.Length;
                // The local address mirrors the target's auto-incremented TAR so the next chunk's
                // TAR write starts at the following word.
                address += checked((uint)data.Length * 4);
            }
            else
            {
                // Each DRW read advances the target's TAR by 4 through the single-increment CSW,
                // so only the local address is updated here.
                for (var chunkIndex = 0; chunkIndex < chunkWords; chunkIndex++)
                {
                    result[index++] = await _debugPort.ReadApAsync(
                        ApSelector,
                        Drw,
                        cancellationToken).ConfigureAwait(false);
                    address += 4;
                }
            }
        }

        return result;
    }

    public async Task WriteBlock32Async(
        uint address,
        ReadOnlyMemory<uint> values,
        CancellationToken cancellationToken = default)
    {
        ValidateWordBlock(address, values.Length);
        await ConfigureCswAsync(MemoryAccessWidth.Word, cancellationToken)
            .ConfigureAwait(false);

        var index = 0;
        while (index < values.Length)
        {
            // As in ReadBlock32Async, TAR is reloaded for each chunk and each chunk stops at the
            // next 1 KB boundary.
            await _debugPort.WriteApAsync(
                ApSelector,
                Tar,
                address,
                cancellationToken).ConfigureAwait(false);

            var wordsBeforeBoundary =
                (int)((AutoIncrementBoundary - (address & 0x3FF)) / 4);
            var chunkWords = Math.Min(wordsBeforeBoundary, values.Length - index);

            if (UseTransferBlock && chunkWords > 1)
            {
                await _debugPort.WriteApBlockAsync(
                    ApSelector,
                    Drw,
                    values.Slice(index, chunkWords),
                    cancellationToken).ConfigureAwait(false);
                index += chunkWords;
                address += checked((uint)chunkWords * 4);
            }
            else
            {
                // Word-by-word path for single-word chunks or when UseTransferBlock is off; index
                // advances as each value is taken from the span.
                for (var chunkIndex = 0; chunkIndex < chunkWords; chunkIndex++)
                {
                    await _debugPort.WriteApAsync(
                        ApSelector,
                        Drw,
                        values.Span[index++],
                        cancellationToken).ConfigureAwait(false);
                    address += 4;
                }
            }
        }
    }

    public async Task<uint[]> Transfer32Async(
        IReadOnlyList<TargetMemoryTransfer> transfers,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transfers);
        // CSW is set to word size once for the whole batch, since every entry is a 32-bit access.
        await ConfigureCswAsync(MemoryAccessWidth.Word, cancellationToken)
            .ConfigureAwait(false);

        // Each transfer becomes two requests, a TAR write with its address followed by a DRW
        // access in the transfer's direction, so the list holds twice as many entries as
        // transfers.
        var requests = new List<CmsisDapTransfer>(transfers.Count * 2);
        foreach (var transfer in transfers)
        {
            // Entries are validated while the list is built, so one misaligned address throws
            // before any TAR or DRW request is sent, though CSW may already have been written.
            ValidateAccess(transfer.Address, MemoryAccessWidth.Word);
            requests.Add(new CmsisDapTransfer(true, false, Tar, transfer.Address));
            requests.Add(new CmsisDapTransfer(
                true,
                transfer.IsRead,
                Drw,
                transfer.Value));
        }

        return await _debugPort.TransferApAsync(
            ApSelector,
            requests,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds CSW from the kept base, single increment and the size code (0 byte, 1 halfword, 2
    /// word); with base 0x23000000 a word access writes 0x23000012. The uninitialized-MEM-AP
    /// exception comes from here, so every access path depends on InitializeAsync.
    /// </summary>
    private async Task ConfigureCswAsync(
        MemoryAccessWidth width,
        CancellationToken cancellationToken)
    {
        EnsureInitialized();
        var size = width switch
        {
            MemoryAccessWidth.Byte => 0u,
            MemoryAccessWidth.HalfWord => 1u,
            MemoryAccessWidth.Word => 2u,
            _ => throw new ArgumentOutOfRangeException(nameof(width))
        };

        var csw = _cswBase | CswAddressIncrementSingle | size;
        if (_configuredCsw == csw)
        {
            return;
        }

        await _debugPort.WriteApAsync(
            ApSelector,
            Csw,
            csw,
            cancellationToken).ConfigureAwait(false);
        // The cache is updated only after the write completes, so a failed write makes the next
        // call write CSW again.
        _configuredCsw = csw;
    }

    private void EnsureInitialized()
    {
        if (!IsInitialized)
        {
            throw new InvalidOperationException("The MEM-AP has not been initialized.");
        }
    }

    private static void ValidateAccess(uint address, MemoryAccessWidth width)
    {
        // The enum value equals the access size in bytes, so byteCount - 1 is the alignment mask:
        // 1 for halfwords, 3 for words, 0 for bytes.
        var byteCount = (uint)width;
        if (width is not (MemoryAccessWidth.Byte or MemoryAccessWidth.HalfWord
            or MemoryAccessWidth.Word))
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        // A word access at 0x1002 gives 0x1002 & 3 = 2 and is rejected; byte accesses always pass.
        if ((address & (byteCount - 1)) != 0)
        {
            throw new ArgumentException(
                $"Address 0x{address:X8} is not aligned for a {byteCount}-byte access.",
                nameof(address));
        }
    }

    private static void ValidateWordBlock(uint address, int wordCount)
    {
        if ((address & 3) != 0)
        {
            throw new ArgumentException("Block addresses must be word aligned.", nameof(address));
        }

        if (wordCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(wordCount));
        }

        // End is the address of the last word, computed in 64 bits so a block running past
        // 0xFFFFFFFF is caught: one word at 0xFFFFFFFC passes, two words there give 0x100000000
        // and throw; zero words check only the start.
        ulong end = address + (ulong)Math.Max(0, wordCount - 1) * 4UL;
        if (end > uint.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(wordCount),
                "The block crosses the end of the 32-bit address space.");
        }
    }
}
