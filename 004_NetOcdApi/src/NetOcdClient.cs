/*
 * Serves as the public entry point for listing probes, reading core status, chip erase and
 * flashing from an Intel HEX file. Each operation first does its offline work: parsing the SWD
 * clock, loading pack and FLM data and, for flashing, parsing and range-checking the firmware.
 * Only then does it open a NetOcdConnection, so bad input fails before USB is touched. The
 * connection runs under a token linked to the caller's and cancelled after OperationTimeout, and
 * await using closes the probe when the call ends. FlashAsync reads every sector the image touches
 * and hands only sectors with a changed page to FlashAlgorithmRunner.
 */
using NetOcd.Abstractions;
using NetOcd.Probes.CmsisDap;

namespace NetOcd.Api;

/// <summary>
/// Lists CMSIS-DAP probes and reads, erases and flashes the target behind one of them.
/// </summary>
public sealed class NetOcdClient
{
    /// <summary>
    /// The list is not filtered by IsBulk, while NetOcdConnection.OpenAsync accepts only bulk
    /// probes.
    /// </summary>
    public IReadOnlyList<NetOcdProbeInfo> ListProbes()
        => CmsisDapUsbTransport.Enumerate().Select(probe => probe.Info).ToList();

    /// <summary>
    /// Reads the core's state. When packPath and target are given, the target must be a device of
    /// that pack.
    /// </summary>
    public async Task<NetOcdTargetStatusResult> GetTargetStatusAsync(
        NetOcdConnectionOptions options,
        string? packPath,
        string? target,
        CancellationToken cancellationToken = default)
    {
        // A bad clock string throws ArgumentException before any pack or probe work.
        var frequency = ParseFrequency(options);
        if (packPath is not null && target is not null)
        {
            // The result is discarded; the call only makes a missing pack or device throw. When
            // either argument is null, no check is done.
            CmsisPack.Load(packPath).GetDevice(target);
        }

        // The one bounded token covers both opening the connection and the status read.
        using var timeout = Bound(options, cancellationToken);
        await using var connection = await NetOcdConnection.OpenAsync(options, frequency, timeout.Token).ConfigureAwait(false);
        var status = await connection.Core.GetStatusAsync(timeout.Token).ConfigureAwait(false);
        return new NetOcdTargetStatusResult(status.State, status.Dhcsr);
    }

    /// <summary>Erases the whole chip with the target's default flash algorithm.</summary>
    public async Task<FlashEraseResult> EraseAsync(
        NetOcdEraseOptions options,
        IProgress<FlashProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var frequency = ParseFrequency(options);
        // Loads the pack, the FLM and the sector list before connecting, so pack errors never open
        // the probe.
        var algorithm = TargetAlgorithm.Load(options.PackPath, options.Target);
        using var timeout = Bound(options, cancellationToken);
        await using var connection = await NetOcdConnection.OpenAsync(options, frequency, timeout.Token).ConfigureAwait(false);
        var runner = new FlashAlgorithmRunner(connection.Core, connection.Memory);
        // FlashDevice gives no chip-erase time, so the sector erase time is allowed per sector.
        var eraseTimeout = TimeSpan.FromMilliseconds((double)algorithm.Descriptor.EraseTimeoutMs * algorithm.Sectors.Count);
        return await runner.EraseAsync(
            algorithm.Layout,
            algorithm.Descriptor.Image,
            algorithm.Device.Algorithm.Start,
            algorithm.Device.Clock,
            null,
            eraseTimeout,
            options.ResetAfterErase,
            progress is null ? null : progress.Report,
            timeout.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Programs the HEX firmware: every sector it touches is read first, and only sectors with a
    /// changed page are erased and reprogrammed with all of the image's pages in them.
    /// </summary>
    public async Task<NetOcdFlashResult> FlashAsync(
        NetOcdFlashOptions options,
        IProgress<FlashProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var frequency = ParseFrequency(options);
        var algorithm = TargetAlgorithm.Load(options.PackPath, options.Target);
        // The whole firmware file is read and parsed before connecting; a file without an end
        // record throws here.
        var image = IntelHexImage.Parse(File.ReadAllBytes(options.FirmwarePath));
        var flashStart = algorithm.Device.Algorithm.Start;
        // The end is held as ulong so that Start + Size of 0x1_0000_0000 does not wrap. For Start
        // 0x08000000 and Size 0x10000, flashEnd is 0x08010000, exclusive.
        var flashEnd = (ulong)flashStart + algorithm.Device.Algorithm.Size;
        foreach (var segment in image.Segments)
        {
            if (segment.StartAddress < flashStart || segment.StartAddress + (ulong)segment.Data.Length > flashEnd)
            {
                // The reported address is the segment start when it lies below flash, and
                // otherwise the first byte past flash. With flash ending at 0x08010000, a segment
                // at 0x0800FF00 of 0x200 bytes reports 0x08010000.
                var outside = segment.StartAddress < flashStart ? segment.StartAddress : Math.Max(segment.StartAddress, (uint)flashEnd);
                throw new ArgumentException(
                    $"Firmware data at 0x{outside:X8} lies outside the flash 0x{flashStart:X8}-0x{flashEnd - 1:X8} of {algorithm.Device.Name}.",
                    nameof(options));
            }
        }

        // Only sectors that overlap at least one segment are read and analyzed; they keep the
        // order of algorithm.Sectors.
        var touched = algorithm.Sectors
            .Where(sector => image.Segments.Any(segment => Overlaps(segment, sector.Address, sector.Size)))
            .ToList();
        using var timeout = Bound(options, cancellationToken);
        await using var connection = await NetOcdConnection.OpenAsync(options, frequency, timeout.Token).ConfigureAwait(false);

        var pageSize = algorithm.Descriptor.PageSize;
        var erase = new List<FlashEraseRequest>();
        var program = new List<FlashProgramRequest>();
        var unchangedPages = 0;
        for (var index = 0; index < touched.Count; index++)
        {
            var (sectorAddress, sectorSize) = touched[index];
            progress?.Report(new FlashProgress(FlashProgressStage.Analyze, index, touched.Count, sectorAddress));
            // Reads the sector as sectorSize / 4 words. BlockCopy then copies the words' bytes as
            // they lie in host memory into a byte array of the sector's size.
            var words = await connection.Memory.ReadBlock32Async(sectorAddress, (int)(sectorSize / 4), timeout.Token).ConfigureAwait(false);
            var current = new byte[sectorSize];
            Buffer.BlockCopy(words, 0, current, 0, current.Length);
            var pages = new List<FlashProgramRequest>();
            var changed = false;
            // For example, a 0x4000-byte sector with 0x400-byte pages gives 16 pages at offsets
            // 0x0, 0x400, and so on up to 0x3C00.
            for (uint pageOffset = 0; pageOffset < sectorSize; pageOffset += pageSize)
            {
                var pageAddress = sectorAddress + pageOffset;
                var data = new byte[pageSize];
                // Bytes of the page that no segment covers are written as EmptyValue, because each
                // page is programmed whole.
                Array.Fill(data, algorithm.Descriptor.EmptyValue);
                var inImage = false;
                var same = true;
                foreach (var segment in image.Segments.Where(segment => Overlaps(segment, pageAddress, pageSize)))
                {
                    // The segment is clipped to the page. A page at 0x08000400 of size 0x400 and a
                    // segment spanning 0x08000300 to 0x08000500 give start 0x08000400 and end
                    // 0x08000500. That copies 0x100 bytes from segment offset 0x100 to page offset
                    // 0.
                    var start = Math.Max(segment.StartAddress, pageAddress);
                    var end = Math.Min((ulong)segment.EndAddress, (ulong)pageAddress + pageSize);
                    var bytes = segment.Data.AsSpan((int)(start - segment.StartAddress), (int)(end - start));
                    bytes.CopyTo(data.AsSpan((int)(start - pageAddress)));
                    // Only the image's own bytes are compared with flash; the EmptyValue filler is
                    // never compared.
                    same &= bytes.SequenceEqual(current.AsSpan((int)(start - sectorAddress), bytes.Length));
                    inImage = true;
                }

                // A page with no image bytes is left out of the program list, even when its sector
                // is erased.
                if (!inImage)
                {
                    continue;
                }

                pages.Add(new FlashProgramRequest(pageAddress, data));
                // The count also includes unchanged pages that are rewritten because another page
                // in their sector changed.
                unchangedPages += same ? 1 : 0;
                changed |= !same;
            }

            // One changed page causes the whole sector to be erased, so all of that sector's image
            // pages are programmed again, unchanged ones included.
            if (changed)
            {
                erase.Add(new FlashEraseRequest(sectorAddress, sectorSize));
                program.AddRange(pages);
            }
            progress?.Report(new FlashProgress(FlashProgressStage.Analyze, index + 1, touched.Count, sectorAddress));
        }

        // When nothing changed, no runner is created, and this all-zero result is returned
        // alongside the unchanged-page count.
        var programming = new FlashProgrammingResult(0, 0, 0, false);
        if (erase.Count > 0)
        {
            var runner = new FlashAlgorithmRunner(connection.Core, connection.Memory);
            // Verification, when enabled, covers exactly the pages being programmed. The erase and
            // program timeouts apply per operation, unlike EraseAsync's total.
            programming = await runner.ProgramAsync(
                algorithm.Layout,
                algorithm.Descriptor.Image,
                flashStart,
                algorithm.Device.Clock,
                erase,
                program,
                options.Verify ? program.Select(page => new FlashVerifyRequest(page.Address, page.Data)).ToList() : [],
                TimeSpan.FromMilliseconds(algorithm.Descriptor.EraseTimeoutMs),
                TimeSpan.FromMilliseconds(algorithm.Descriptor.ProgramTimeoutMs),
                options.ResetAfterProgramming,
                progress is null ? null : progress.Report,
                timeout.Token).ConfigureAwait(false);
        }

        var seconds = programming.Timings.Program.TotalSeconds;
        // For example, 65,536 programmed bytes over 2 seconds gives 32 KiB/s. The guards return 0
        // instead of dividing by zero.
        var speed = programming.ProgrammedBytes > 0 && seconds > 0 ? programming.ProgrammedBytes / 1024.0 / seconds : 0;
        return new NetOcdFlashResult(image.ByteCount, programming, unchangedPages, speed);
    }

    /// <summary>
    /// The test is half-open: a segment spanning 0x100 to 0x200 and a range at 0x200 of size 0x100
    /// give 0x100 &lt; 0x300 but not 0x200 &gt; 0x200, so they do not overlap. The ulong sum keeps
    /// address + size from wrapping.
    /// </summary>
    private static bool Overlaps(IntelHexSegment segment, uint address, uint size)
        => segment.StartAddress < (ulong)address + size && segment.EndAddress > address;

    private static uint ParseFrequency(NetOcdConnectionOptions options)
        => DebugFrequency.TryParse(options.Frequency, out var frequency)
            ? frequency
            : throw new ArgumentException($"'{options.Frequency}' is not a valid SWD clock.", nameof(options));

    /// <summary>OperationTimeout bounds the whole call.</summary>
    private static CancellationTokenSource Bound(NetOcdConnectionOptions options, CancellationToken cancellationToken)
    {
        // Either caller cancellation or the OperationTimeout cancels the token; the caller
        // disposes the source through using.
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(options.OperationTimeout);
        return source;
    }
}
