/*
 * Writes a byte image into target RAM as a checked, temporary upload: it halts the core if it is
 * running, saves the words about to be overwritten, writes the image and reads it back, then
 * writes the saved words back and verifies them. The core is resumed only if it was running at the
 * start and restoration did not fail. Failures from any of these steps, with several combined into
 * an AggregateException, are rethrown wrapped in a CmsisDapException once cleanup has run.
 */
namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// Checked RAM upload. The original words are restored before reporting success.
/// </summary>
public sealed class ProtectedRamLoader
{
    private readonly CortexMCore _core;
    private readonly IBlockTargetMemory _memory;

    public ProtectedRamLoader(CortexMCore core, IBlockTargetMemory memory)
    {
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _memory = memory ?? throw new ArgumentNullException(nameof(memory));
    }

    public async Task<ProtectedRamLoadResult> ValidateAsync(
        uint address,
        ReadOnlyMemory<byte> image,
        CancellationToken cancellationToken = default)
    {
        if ((address & 3) != 0)
        {
            throw new ArgumentException(
                "The protected load address must be word aligned.",
                nameof(address));
        }

        if (image.Length == 0)
        {
            throw new ArgumentException("The protected load image is empty.", nameof(image));
        }

        var words = ToWords(image.Span);
        // Read before the try block, so a failure here propagates unwrapped and nothing is halted,
        // written or restored.
        var wasHalted = await _core.IsHaltedAsync(cancellationToken).ConfigureAwait(false);
        // Stays null until the original words are read; while null nothing has been written, so
        // the finally block skips restoration.
        uint[]? original = null;
        Exception? failure = null;
        // Cleared only when restoration fails, which leaves the core halted over RAM whose
        // contents are uncertain.
        var safeToResume = true;

        try
        {
            if (!wasHalted)
            {
                await _core.HaltAsync(null, cancellationToken).ConfigureAwait(false);
            }

            original = await _memory
                .ReadBlock32Async(address, words.Length, cancellationToken)
                .ConfigureAwait(false);
            await _memory
                .WriteBlock32Async(address, words, cancellationToken)
                .ConfigureAwait(false);
            var readback = await _memory
                .ReadBlock32Async(address, words.Length, cancellationToken)
                .ConfigureAwait(false);
            Verify(words, readback, address, "upload");
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            if (original is not null)
            {
                try
                {
                    // Restoration and resume use CancellationToken.None so cancelling the upload
                    // cannot skip cleanup.
                    await _memory
                        .WriteBlock32Async(address, original, CancellationToken.None)
                        .ConfigureAwait(false);
                    var restored = await _memory
                        .ReadBlock32Async(address, original.Length, CancellationToken.None)
                        .ConfigureAwait(false);
                    Verify(original, restored, address, "restoration");
                }
                catch (Exception exception)
                {
                    safeToResume = false;
                    failure = failure is null
                        ? exception
                        : new AggregateException(failure, exception);
                }
            }

            // Resume runs even after a failed halt, upload or verification, as long as restoration
            // succeeded or was not needed.
            if (!wasHalted && safeToResume)
            {
                try
                {
                    await _core.ResumeAsync(null, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failure = failure is null
                        ? exception
                        : new AggregateException(failure, exception);
                }
            }
        }

        if (failure is not null)
        {
            throw new CmsisDapException(
                $"Protected RAM upload failed at 0x{address:X8}.",
                failure);
        }

        // The reported length is the image's byte count, not the padded word count.
        return new ProtectedRamLoadResult(address, image.Length, wasHalted);
    }

    private static uint[] ToWords(ReadOnlySpan<byte> image)
    {
        // Packs bytes little-endian, rounding up to whole words: 5 bytes give 2 words, with byte 4
        // in bits 0-7 of words[1] and its upper three bytes zero; that zero padding is written to
        // the target too and restored with the rest.
        var words = new uint[(image.Length + 3) / 4];
        for (var index = 0; index < image.Length; index++)
        {
            words[index / 4] |= (uint)image[index] << ((index & 3) * 8);
        }

        return words;
    }

    private static void Verify(
        ReadOnlySpan<uint> expected,
        ReadOnlySpan<uint> actual,
        uint address,
        string operation)
    {
        // A length mismatch is reported before any word is compared.
        if (expected.Length != actual.Length)
        {
            throw new CmsisDapException(
                $"RAM {operation} returned {actual.Length} words instead of {expected.Length}.");
        }

        for (var index = 0; index < expected.Length; index++)
        {
            // Only the first differing word is reported, at its target address: index 3 from
            // 0x20000000 is reported at 0x2000000C.
            if (expected[index] != actual[index])
            {
                throw new CmsisDapException(
                    $"RAM {operation} mismatch at 0x{address + (uint)index * 4:X8}: " +
                    $"expected 0x{expected[index]:X8}, read 0x{actual[index]:X8}.");
            }
        }
    }
}
