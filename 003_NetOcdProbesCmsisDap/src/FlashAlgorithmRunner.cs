/*
 * Runs routines of a CMSIS flash algorithm (FLM) image on a Cortex-M target, using a core
 * controller for execution and registers and a block memory interface for target RAM and flash.
 * Each public operation follows one transaction: halt the core if it is running, save the
 * registers in SavedRegisters, back up target RAM from the load address through the breakpoint
 * word, upload the image plus a BKPT halfword, verify the upload, then call entry points that must
 * return 0. A finally block halts the core, closes any open Init with UnInit, restores and
 * re-verifies the RAM, then restores registers and resets or resumes depending on whether flash
 * may have changed. Failures are accumulated with Combine and rethrown wrapped in one
 * CmsisDapException.
 */
using System.Diagnostics;

namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// Invokes an external CMSIS-FLM entry point on a halted Cortex-M core.
/// </summary>
public sealed class FlashAlgorithmRunner
{
    /// <summary>
    /// Thumb encoding of BKPT #0, which halts the core when executed under a debugger; it is
    /// written as a halfword at layout.BreakpointAddress, and that address is passed to every call
    /// made by this class.
    /// </summary>
    private const uint BkptInstruction = 0xBE00;

    /// <summary>
    /// Twenty registers saved before the algorithm runs; RestoreContextAsync writes them back in
    /// this order and then reads each one again, so an entry added here is both restored and
    /// checked.
    /// </summary>
    private static readonly CortexMRegister[] SavedRegisters =
    [
        CortexMRegister.R0, CortexMRegister.R1, CortexMRegister.R2, CortexMRegister.R3,
        CortexMRegister.R4, CortexMRegister.R5, CortexMRegister.R6, CortexMRegister.R7,
        CortexMRegister.R8, CortexMRegister.R9, CortexMRegister.R10, CortexMRegister.R11,
        CortexMRegister.R12, CortexMRegister.Sp, CortexMRegister.Lr, CortexMRegister.Pc,
        CortexMRegister.Xpsr, CortexMRegister.Msp, CortexMRegister.Psp, CortexMRegister.Special
    ];

    /// <summary>
    /// Used for halting, resuming, calling entry points, register access and system reset, while
    /// _memory handles word and halfword transfers to target memory.
    /// </summary>
    private readonly CortexMCore _core;
    private readonly IBlockTargetMemory _memory;

    public FlashAlgorithmRunner(CortexMCore core, IBlockTargetMemory memory)
    {
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _memory = memory ?? throw new ArgumentNullException(nameof(memory));
    }

    /// <summary>
    /// Uploads an algorithm image, invokes Init/UnInit, and restores the overwritten RAM.
    /// </summary>
    public async Task<FlashAlgorithmInitResult> ValidateInitAsync(
        FlashAlgorithmInvocationLayout layout,
        ReadOnlyMemory<byte> image,
        uint flashAddress,
        uint clockHz,
        uint operation = CortexMFlashAlgorithmDescriptor.OperationErase,
        CancellationToken cancellationToken = default)
    {
        // The layout is checked before any target access, so a bad layout throws ArgumentException
        // directly, not wrapped in CmsisDapException, and the core is left untouched.
        ValidateLayout(layout, image.Length);
        // Records the run state on entry; the finally block resumes the core only if this method
        // was the one that halted it.
        bool wasHalted = await _core.IsHaltedAsync(cancellationToken).ConfigureAwait(false);
        Dictionary<CortexMRegister, uint>? context = null;
        uint[]? originalRam = null;
        Exception? failure = null;
        bool safeToResume = true;
        bool initSucceeded = false;
        // uint.MaxValue marks a result not obtained yet; since any non-zero result throws, a
        // successful return always carries 0 for both.
        uint initResult = uint.MaxValue;
        uint unInitResult = uint.MaxValue;
        // Word count from LoadAddress through the word that holds the BKPT halfword: LoadAddress
        // 0x20000000 and BreakpointAddress 0x20000400 give (0x400 + 4) / 4 = 257 words, so the
        // backup covers the image area and the breakpoint slot.
        int protectedWordCount = checked((int)((layout.BreakpointAddress + 4u - layout.LoadAddress) / 4u));

        try
        {
            if (!wasHalted)
            {
                await _core.HaltAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            // Registers are saved before the RAM backup; if either read fails, its variable stays
            // null and the finally block skips that restoration step.
            context = await SaveContextAsync(cancellationToken).ConfigureAwait(false);
            originalRam = await _memory.ReadBlock32Async(
                layout.LoadAddress,
                protectedWordCount,
                cancellationToken).ConfigureAwait(false);

            uint[] algorithmWords = ToWords(image.Span);
            await _memory.WriteBlock32Async(
                layout.LoadAddress,
                algorithmWords,
                cancellationToken).ConfigureAwait(false);
            // The breakpoint is written separately at halfword width because ValidateLayout puts
            // it at or past the end of the image, outside the uploaded words.
            await _memory.WriteAsync(
                layout.BreakpointAddress,
                BkptInstruction,
                MemoryAccessWidth.HalfWord,
                cancellationToken).ConfigureAwait(false);

            // Reads back only the image words; as BreakpointAddress is word-aligned and at or past
            // the image end, even the zero-padded last word stops before it, so the BKPT halfword
            // is not part of this check.
            uint[] actualWords = await _memory.ReadBlock32Async(
                layout.LoadAddress,
                algorithmWords.Length,
                cancellationToken).ConfigureAwait(false);
            Verify(algorithmWords, actualWords, layout.LoadAddress, "FLM upload");

            // Init receives the flash base, clock and function code (erase by default), with a
            // fixed 5-second timeout.
            initResult = await _core.CallAsync(
                layout.InitAddress,
                layout.StackPointer,
                layout.StaticBase,
                layout.BreakpointAddress,
                flashAddress,
                clockHz,
                operation,
                timeout: TimeSpan.FromSeconds(5),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (initResult != 0)
            {
                throw new CmsisDapException($"FLM Init returned 0x{initResult:X8}.");
            }

            // Set before UnInit runs, so if the UnInit call itself throws (timeout or transfer
            // error) unInitResult is still uint.MaxValue and the finally block calls UnInit again;
            // a non-zero UnInit result is stored first and so is reported without a retry.
            initSucceeded = true;
            unInitResult = await _core.CallAsync(
                layout.UnInitAddress,
                layout.StackPointer,
                layout.StaticBase,
                layout.BreakpointAddress,
                operation,
                0,
                0,
                TimeSpan.FromSeconds(5),
                cancellationToken).ConfigureAwait(false);
            if (unInitResult != 0)
            {
                throw new CmsisDapException($"FLM UnInit returned 0x{unInitResult:X8}.");
            }
        }
        catch (Exception exception)
        {
            // Every exception from the main steps, cancellation included, is kept in failure so
            // that cleanup still runs; it is rethrown at the end inside a CmsisDapException.
            failure = exception;
        }
        finally
        {
            // Cleanup passes CancellationToken.None throughout, so a cancelled caller cannot
            // interrupt halting, UnInit or restoration; a failure in this block is combined into
            // failure but leaves safeToResume unchanged.
            try
            {
                if (!(await _core.IsHaltedAsync(CancellationToken.None).ConfigureAwait(false)))
                {
                    await _core.HaltAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }

                if (initSucceeded && unInitResult == uint.MaxValue)
                {
                    unInitResult = await _core.CallAsync(
                        layout.UnInitAddress,
                        layout.StackPointer,
                        layout.StaticBase,
                        layout.BreakpointAddress,
                        operation,
                        0,
                        0,
                        TimeSpan.FromSeconds(5),
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                failure = Combine(failure, exception);
            }

            // Restores the backed-up RAM and reads it back; if either step fails the RAM contents
            // are unknown, so safeToResume is cleared and the core is not resumed.
            if (originalRam is not null)
            {
                try
                {
                    await _memory.WriteBlock32Async(
                        layout.LoadAddress,
                        originalRam,
                        CancellationToken.None).ConfigureAwait(false);
                    uint[] restored = await _memory.ReadBlock32Async(
                        layout.LoadAddress,
                        originalRam.Length,
                        CancellationToken.None).ConfigureAwait(false);
                    Verify(originalRam, restored, layout.LoadAddress, "SRAM restoration");
                }
                catch (Exception exception)
                {
                    safeToResume = false;
                    failure = Combine(failure, exception);
                }
            }

            // Here registers are restored whenever they were saved, since this method calls only
            // Init and UnInit; the step follows RAM restoration so both are back in place before
            // any resume.
            if (context is not null)
            {
                try
                {
                    await RestoreContextAsync(context).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    safeToResume = false;
                    failure = Combine(failure, exception);
                }
            }

            // Resumes only a core that was running on entry and only when both restorations
            // succeeded; a core that was already halted stays halted.
            if (!wasHalted && safeToResume)
            {
                try
                {
                    await _core.ResumeAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failure = Combine(failure, exception);
                }
            }
        }

        // The inner exception may be an AggregateException when cleanup failed as well.
        if (failure is not null)
        {
            throw new CmsisDapException("Protected FLM Init/UnInit validation failed.", failure);
        }

        return new FlashAlgorithmInitResult(initResult, unInitResult, wasHalted);
    }

    /// <summary>
    /// Erases the configured flash or only the requested sector using the same
    /// core-owned safety protocol as <see cref="ValidateInitAsync"/>.
    /// </summary>
    public async Task<FlashEraseResult> EraseAsync(
        FlashAlgorithmInvocationLayout layout,
        ReadOnlyMemory<byte> algorithmImage,
        uint flashAddress,
        uint clockHz,
        uint? sectorAddress,
        TimeSpan eraseTimeout,
        bool resetAfterErase = true,
        Action<FlashProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A sector erase reuses ProgramAsync's transaction with one erase request and no program
        // or verify requests; the 1-second program timeout is never used because no page is
        // programmed, and the result marks a sector erase (false) for that sector.
        if (sectorAddress is uint sector)
        {
            await ProgramAsync(
                layout,
                algorithmImage,
                flashAddress,
                clockHz,
                eraseRequests: [new FlashEraseRequest(sector, 0)],
                programRequests: [],
                verifyRequests: [],
                eraseTimeout,
                TimeSpan.FromSeconds(1),
                resetAfterErase,
                progress,
                cancellationToken).ConfigureAwait(false);
            return new FlashEraseResult(false, sector, resetAfterErase);
        }

        // Only a full chip erase reaches this point; preparation mirrors ValidateInitAsync.
        ValidateLayout(layout, algorithmImage.Length);
        bool wasHalted = await _core.IsHaltedAsync(cancellationToken).ConfigureAwait(false);
        Dictionary<CortexMRegister, uint>? context = null;
        uint[]? originalRam = null;
        Exception? failure = null;
        // Once set, flash content is treated as changed: the finally block then no longer restores
        // registers or resumes, and the core stays halted unless the reset succeeds; initialized
        // marks an Init(Erase) that has no completed UnInit yet.
        bool modificationAttempted = false;
        bool safeToResume = true;
        bool initialized = false;
        // The two 4UL constants widen the sum to ulong, so a breakpoint near the top of the
        // address space cannot wrap to a small count; checked still throws if the word count
        // exceeds int.
        int protectedWordCount = checked((int)((layout.BreakpointAddress + 4UL - layout.LoadAddress) / 4UL));

        try
        {
            if (!wasHalted)
            {
                await _core.HaltAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            context = await SaveContextAsync(cancellationToken).ConfigureAwait(false);
            originalRam = await _memory.ReadBlock32Async(
                layout.LoadAddress,
                protectedWordCount,
                cancellationToken).ConfigureAwait(false);

            uint[] algorithmWords = ToWords(algorithmImage.Span);
            await _memory.WriteBlock32Async(
                layout.LoadAddress,
                algorithmWords,
                cancellationToken).ConfigureAwait(false);
            await _memory.WriteAsync(
                layout.BreakpointAddress,
                BkptInstruction,
                MemoryAccessWidth.HalfWord,
                cancellationToken).ConfigureAwait(false);
            uint[] actualWords = await _memory.ReadBlock32Async(
                layout.LoadAddress,
                algorithmWords.Length,
                cancellationToken).ConfigureAwait(false);
            Verify(algorithmWords, actualWords, layout.LoadAddress, "FLM upload");

            await InvokeRequiredAsync(
                layout.InitAddress,
                layout,
                flashAddress,
                clockHz,
                CortexMFlashAlgorithmDescriptor.OperationErase,
                TimeSpan.FromSeconds(5),
                "Init(Erase)",
                cancellationToken).ConfigureAwait(false);
            initialized = true;
            // Any successful transfer from Init until pre-reset UnInit may modify
            // the target.
            modificationAttempted = true;
            // Chip erase is a single call, so progress goes from 0 of 1 to 1 of 1, both reported
            // at flashAddress.
            progress?.Invoke(new FlashProgress(FlashProgressStage.Erase, 0, 1, flashAddress));
            // EraseChip takes no arguments, and it is the only call in this path that uses the
            // caller's eraseTimeout instead of the fixed 5 seconds.
            await InvokeRequiredAsync(
                layout.EraseChipAddress,
                layout,
                0,
                0,
                0,
                eraseTimeout,
                "EraseChip",
                cancellationToken).ConfigureAwait(false);
            progress?.Invoke(new FlashProgress(FlashProgressStage.Erase, 1, 1, flashAddress));
            await InvokeRequiredAsync(
                layout.UnInitAddress,
                layout,
                CortexMFlashAlgorithmDescriptor.OperationErase,
                0,
                0,
                TimeSpan.FromSeconds(5),
                "UnInit(Erase)",
                cancellationToken).ConfigureAwait(false);
            // Cleared only after UnInit succeeds; if UnInit fails or returns non-zero, initialized
            // stays true and the finally block tries UnInit once more as cleanup.
            initialized = false;
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            // A failed halt clears safeToResume, which also skips the cleanup UnInit, so no code
            // is run on a core whose state is unknown.
            try
            {
                if (!(await _core.IsHaltedAsync(CancellationToken.None).ConfigureAwait(false)))
                {
                    await _core.HaltAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                safeToResume = false;
                failure = Combine(failure, exception);
            }

            // Closes an Init(Erase) left open by a failure between Init and the final UnInit.
            if (initialized && safeToResume)
            {
                try
                {
                    await InvokeRequiredAsync(
                        layout.UnInitAddress,
                        layout,
                        CortexMFlashAlgorithmDescriptor.OperationErase,
                        0,
                        0,
                        TimeSpan.FromSeconds(5),
                        "UnInit(Erase) cleanup",
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    safeToResume = false;
                    failure = Combine(failure, exception);
                }
            }

            if (originalRam is not null)
            {
                try
                {
                    await _memory.WriteBlock32Async(
                        layout.LoadAddress,
                        originalRam,
                        CancellationToken.None).ConfigureAwait(false);
                    uint[] restored = await _memory.ReadBlock32Async(
                        layout.LoadAddress,
                        originalRam.Length,
                        CancellationToken.None).ConfigureAwait(false);
                    Verify(originalRam, restored, layout.LoadAddress, "SRAM restoration");
                }
                catch (Exception exception)
                {
                    safeToResume = false;
                    failure = Combine(failure, exception);
                }
            }

            // After a flash call has run the saved registers are not written back; the core is
            // either reset below or left halted with the algorithm's register state.
            if (!modificationAttempted && context is not null)
            {
                try
                {
                    await RestoreContextAsync(context).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    safeToResume = false;
                    failure = Combine(failure, exception);
                }
            }

            // Reset happens only when every step succeeded, so a reset failure becomes the sole
            // failure. Example: if Init(Erase) fails, no flash call ran, registers are restored
            // and a core that was running is resumed; if EraseChip fails, the core is left halted;
            // with resetAfterErase false, a successful erase also leaves the core halted.
            if (failure is null && resetAfterErase)
            {
                try
                {
                    await _core.SystemResetAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
            }
            else if (!modificationAttempted && !wasHalted && safeToResume)
            {
                try
                {
                    await _core.ResumeAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failure = Combine(failure, exception);
                }
            }
        }

        if (failure is not null)
        {
            // The note is added whenever a flash call ran, matching the branches above that keep
            // the core halted in that case.
            string resetNote = modificationAttempted ? " Flash modification was attempted; the core has been left halted." : string.Empty;
            throw new CmsisDapException("Flash erase failed." + resetNote, failure);
        }

        // Only the chip-erase path returns here, so the first flag is true and sectorAddress is
        // null.
        return new FlashEraseResult(!sectorAddress.HasValue, sectorAddress, resetAfterErase);
    }

    /// <summary>
    /// Executes Init, sector erase, optional page programming, and relative
    /// flash verification within one core-owned safety transaction.
    /// </summary>
    public async Task<FlashProgrammingResult> ProgramAsync(
        FlashAlgorithmInvocationLayout layout,
        ReadOnlyMemory<byte> algorithmImage,
        uint flashAddress,
        uint clockHz,
        IReadOnlyList<FlashEraseRequest> eraseRequests,
        IReadOnlyList<FlashProgramRequest> programRequests,
        IReadOnlyList<FlashVerifyRequest> verifyRequests,
        TimeSpan eraseTimeout,
        TimeSpan programTimeout,
        bool resetAfterProgramming = true,
        Action<FlashProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // phaseWatch is restarted at each phase boundary so that each timing covers one phase; the
        // timings reach the caller only on success, since any failure throws.
        Stopwatch phaseWatch = Stopwatch.StartNew();
        TimeSpan prepareTime = TimeSpan.Zero;
        TimeSpan eraseTime = TimeSpan.Zero;
        TimeSpan programTime = TimeSpan.Zero;
        TimeSpan verifyTime = TimeSpan.Zero;
        TimeSpan cleanupTime = TimeSpan.Zero;

        ValidateLayout(layout, algorithmImage.Length);
        ArgumentNullException.ThrowIfNull(eraseRequests);
        ArgumentNullException.ThrowIfNull(programRequests);
        ArgumentNullException.ThrowIfNull(verifyRequests);
        // At least one erase request is required, and eraseRequests[0] is read for the first
        // progress report; these checks throw before the core is touched.
        if (eraseRequests.Count == 0)
        {
            throw new ArgumentException("Flash programming requires at least one erase operation.");
        }

        bool wasHalted = await _core.IsHaltedAsync(cancellationToken).ConfigureAwait(false);
        Dictionary<CortexMRegister, uint>? context = null;
        uint[]? originalRam = null;
        Exception? failure = null;
        bool flashModificationAttempted = false;
        bool safeToResume = true;
        // Holds the function code of the Init that still lacks a matching UnInit, or 0 when none
        // is open; the finally block passes it to the cleanup UnInit.
        uint activeOperation = 0;
        int protectedWordCount = checked((int)((layout.BreakpointAddress + 4UL - layout.LoadAddress) / 4UL));

        try
        {
            if (!wasHalted)
            {
                await _core.HaltAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            context = await SaveContextAsync(cancellationToken).ConfigureAwait(false);
            originalRam = await _memory.ReadBlock32Async(
                layout.LoadAddress,
                protectedWordCount,
                cancellationToken).ConfigureAwait(false);

            uint[] algorithmWords = ToWords(algorithmImage.Span);
            await _memory.WriteBlock32Async(
                layout.LoadAddress,
                algorithmWords,
                cancellationToken).ConfigureAwait(false);
            await _memory.WriteAsync(
                layout.BreakpointAddress,
                BkptInstruction,
                MemoryAccessWidth.HalfWord,
                cancellationToken).ConfigureAwait(false);
            uint[] actualWords = await _memory.ReadBlock32Async(
                layout.LoadAddress,
                algorithmWords.Length,
                cancellationToken).ConfigureAwait(false);
            Verify(algorithmWords, actualWords, layout.LoadAddress, "FLM upload");

            await InvokeRequiredAsync(
                layout.InitAddress,
                layout,
                flashAddress,
                clockHz,
                CortexMFlashAlgorithmDescriptor.OperationErase,
                TimeSpan.FromSeconds(5),
                "Init(Erase)",
                cancellationToken).ConfigureAwait(false);
            // Set only after Init(Erase) succeeds, so a failed Init leaves it at 0 and no cleanup
            // UnInit is attempted.
            activeOperation = CortexMFlashAlgorithmDescriptor.OperationErase;
            prepareTime = phaseWatch.Elapsed;
            phaseWatch.Restart();

            progress?.Invoke(new FlashProgress(FlashProgressStage.Erase, 0, eraseRequests.Count, eraseRequests[0].Address));
            // Sectors are erased in request order, each with eraseTimeout; the modification flag
            // is set before each call, so a failed or timed-out erase also counts as a possible
            // flash change.
            for (int index = 0; index < eraseRequests.Count; index++)
            {
                FlashEraseRequest erase = eraseRequests[index];
                flashModificationAttempted = true;
                await InvokeRequiredAsync(
                    layout.EraseSectorAddress,
                    layout,
                    erase.Address,
                    0,
                    0,
                    eraseTimeout,
                    $"EraseSector(0x{erase.Address:X8})",
                    cancellationToken).ConfigureAwait(false);
                progress?.Invoke(new FlashProgress(FlashProgressStage.Erase, index + 1, eraseRequests.Count, erase.Address));
            }

            // Erase is closed with UnInit(Erase) before the separate Init(Program), so at most one
            // operation is open at a time.
            await InvokeRequiredAsync(
                layout.UnInitAddress,
                layout,
                CortexMFlashAlgorithmDescriptor.OperationErase,
                0,
                0,
                TimeSpan.FromSeconds(5),
                "UnInit(Erase)",
                cancellationToken).ConfigureAwait(false);
            activeOperation = 0;
            eraseTime = phaseWatch.Elapsed;
            phaseWatch.Restart();

            // With no program requests this phase is skipped and programTime measures only the gap
            // up to the next restart.
            if (programRequests.Count > 0)
            {
                await InvokeRequiredAsync(
                    layout.InitAddress,
                    layout,
                    flashAddress,
                    clockHz,
                    CortexMFlashAlgorithmDescriptor.OperationProgram,
                    TimeSpan.FromSeconds(5),
                    "Init(Program)",
                    cancellationToken).ConfigureAwait(false);
                activeOperation = CortexMFlashAlgorithmDescriptor.OperationProgram;

                progress?.Invoke(new FlashProgress(FlashProgressStage.Program, 0, programRequests.Count, programRequests[0].Address));
                // Double-buffered execution overlaps target programming with the
                // upload of the next page.
                uint[] buffers = layout.SecondPageBufferAddress != 0 && layout.SecondPageBufferAddress != layout.PageBufferAddress
                    ? [layout.PageBufferAddress, layout.SecondPageBufferAddress]
                    : [layout.PageBufferAddress];
                // Two buffers are used only when a second, non-zero and distinct buffer address is
                // configured; the first page is uploaded before the loop so the loop can start
                // programming at once.
                await _memory.WriteBlock32Async(
                    buffers[0],
                    ToWords(programRequests[0].Data.Span),
                    cancellationToken).ConfigureAwait(false);

                // Example with three pages and buffers A and B: page 0 goes to A before the loop;
                // index 0 programs from A while page 1 is uploaded to B; index 1 programs from B
                // while page 2 goes to A; index 2 programs from A with no upload.
                for (int index = 0; index < programRequests.Count; index++)
                {
                    FlashProgramRequest program = programRequests[index];
                    uint bufferAddress = buffers[index % buffers.Length];
                    // With a single buffer, each page after the first is uploaded only after the
                    // previous ProgramPage call has completed, because that call reads from the
                    // same buffer.
                    if (buffers.Length == 1 && index > 0)
                    {
                        await _memory.WriteBlock32Async(
                            bufferAddress,
                            ToWords(program.Data.Span),
                            cancellationToken).ConfigureAwait(false);
                    }

                    flashModificationAttempted = true;
                    // Starts ProgramPage with the flash address, the request's byte length and the
                    // buffer address without waiting for it; the buffer upload itself is padded by
                    // ToWords to whole words.
                    await _core.StartCallAsync(
                        layout.ProgramPageAddress,
                        layout.StackPointer,
                        layout.StaticBase,
                        layout.BreakpointAddress,
                        program.Address,
                        (uint)program.Data.Length,
                        bufferAddress,
                        cancellationToken).ConfigureAwait(false);

                    // The next page goes into the other buffer, which the previous call read from
                    // and which has already completed; the buffer in use by the running call is
                    // not written.
                    if (buffers.Length > 1 && (index + 1) < programRequests.Count)
                    {
                        FlashProgramRequest nextProgram = programRequests[index + 1];
                        await _memory.WriteBlock32Async(
                            buffers[(index + 1) % buffers.Length],
                            ToWords(nextProgram.Data.Span),
                            cancellationToken).ConfigureAwait(false);
                    }

                    // Waits for the call begun by StartCallAsync within programTimeout; a non-zero
                    // result or failure throws for that page.
                    await CompleteRequiredCallAsync(
                        programTimeout,
                        $"ProgramPage(0x{program.Address:X8})",
                        cancellationToken).ConfigureAwait(false);
                    progress?.Invoke(new FlashProgress(FlashProgressStage.Program, index + 1, programRequests.Count, program.Address));
                }

                await InvokeRequiredAsync(
                    layout.UnInitAddress,
                    layout,
                    CortexMFlashAlgorithmDescriptor.OperationProgram,
                    0,
                    0,
                    TimeSpan.FromSeconds(5),
                    "UnInit(Program)",
                    cancellationToken).ConfigureAwait(false);
                activeOperation = 0;
            }

            programTime = phaseWatch.Elapsed;
            phaseWatch.Restart();

            // Verification reads flash through the memory interface after UnInit(Program), so no
            // algorithm routine is involved and a mismatch throws before the remaining requests
            // are checked.
            if (verifyRequests.Count > 0)
            {
                progress?.Invoke(new FlashProgress(FlashProgressStage.Verify, 0, verifyRequests.Count, verifyRequests[0].Address));
            }
            for (int index = 0; index < verifyRequests.Count; index++)
            {
                FlashVerifyRequest verify = verifyRequests[index];
                byte[] actual = await ReadBytesAsync(verify.Address, verify.Data.Length, cancellationToken).ConfigureAwait(false);
                if (!actual.AsSpan().SequenceEqual(verify.Data.Span))
                {
                    // ReadBytesAsync returns exactly Data.Length bytes, so the common prefix marks
                    // the first differing byte; a request at 0x08000100 that differs at byte 6
                    // reports 0x08000106.
                    int invalidIndex = actual.AsSpan().CommonPrefixLength(verify.Data.Span);
                    throw new CmsisDapException($"Flash verification failed at 0x{verify.Address + (uint)invalidIndex:X8}.");
                }
                progress?.Invoke(new FlashProgress(FlashProgressStage.Verify, index + 1, verifyRequests.Count, verify.Address));
            }
            verifyTime = phaseWatch.Elapsed;
            phaseWatch.Restart();
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            try
            {
                if (!(await _core.IsHaltedAsync(CancellationToken.None).ConfigureAwait(false)))
                {
                    await _core.HaltAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                safeToResume = false;
                failure = Combine(failure, exception);
            }

            // Closes whichever operation was open at the failure; a failure during page
            // programming, for example, leads to UnInit with the program function code, whose
            // numeric value appears in the step name.
            if (activeOperation != 0 && safeToResume)
            {
                try
                {
                    await InvokeRequiredAsync(
                        layout.UnInitAddress,
                        layout,
                        activeOperation,
                        0,
                        0,
                        TimeSpan.FromSeconds(5),
                        $"UnInit({activeOperation}) cleanup",
                        CancellationToken.None).ConfigureAwait(false);
                    activeOperation = 0;
                }
                catch (Exception exception)
                {
                    safeToResume = false;
                    failure = Combine(failure, exception);
                }
            }

            if (originalRam is not null)
            {
                try
                {
                    await _memory.WriteBlock32Async(
                        layout.LoadAddress,
                        originalRam,
                        CancellationToken.None).ConfigureAwait(false);
                    uint[] restored = await _memory.ReadBlock32Async(
                        layout.LoadAddress,
                        originalRam.Length,
                        CancellationToken.None).ConfigureAwait(false);
                    Verify(originalRam, restored, layout.LoadAddress, "SRAM restoration");
                }
                catch (Exception exception)
                {
                    safeToResume = false;
                    failure = Combine(failure, exception);
                }
            }

            // As in EraseAsync, registers are written back only if no erase or program call ran.
            if (!flashModificationAttempted && context is not null)
            {
                try
                {
                    await RestoreContextAsync(context).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    safeToResume = false;
                    failure = Combine(failure, exception);
                }
            }

            // A successful run with resetAfterProgramming false leaves the core halted, since a
            // flash call has run and the resume branch requires that none did.
            if (failure is null && resetAfterProgramming)
            {
                try
                {
                    await _core.SystemResetAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
            }
            else if (!flashModificationAttempted && !wasHalted && safeToResume)
            {
                try
                {
                    await _core.ResumeAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failure = Combine(failure, exception);
                }
            }

            // Measured from the last restart, so on success this covers the whole cleanup,
            // including the reset.
            cleanupTime = phaseWatch.Elapsed;
        }

        if (failure is not null)
        {
            string modification = flashModificationAttempted ? " Flash modification was attempted; the core has been left halted." : string.Empty;
            throw new CmsisDapException("Flash programming failed." + modification, failure);
        }

        // Byte totals are summed as long, so many large requests cannot overflow an int count.
        return new FlashProgrammingResult(eraseRequests.Count, programRequests.Count, verifyRequests.Sum(request => (long)request.Data.Length), resetAfterProgramming)
        {
            ProgrammedBytes = programRequests.Sum(request => (long)request.Data.Length),
            Timings = new FlashProgrammingTimings
            {
                Prepare = prepareTime,
                Erase = eraseTime,
                Program = programTime,
                Verify = verifyTime,
                Cleanup = cleanupTime,
            },
        };
    }

    /// <summary>
    /// Calls one entry point with up to three arguments and requires a 0 result. A non-zero result
    /// throws "returned" inside the try, and the filter then wraps it as "failed" with that
    /// exception as inner; OperationCanceledException passes through unwrapped, and the public
    /// methods still collect it as a failure.
    /// </summary>
    private async Task InvokeRequiredAsync(
        uint entryPoint,
        FlashAlgorithmInvocationLayout layout,
        uint argument0,
        uint argument1,
        uint argument2,
        TimeSpan timeout,
        string operation,
        CancellationToken cancellationToken)
    {
        try
        {
            uint result = await _core.CallAsync(
                entryPoint,
                layout.StackPointer,
                layout.StaticBase,
                layout.BreakpointAddress,
                argument0,
                argument1,
                argument2,
                timeout,
                cancellationToken).ConfigureAwait(false);
            if (result != 0)
            {
                throw new CmsisDapException($"FLM {operation} returned 0x{result:X8}.");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new CmsisDapException($"FLM {operation} failed.", exception);
        }
    }

    /// <summary>
    /// Counterpart of InvokeRequiredAsync for a call begun with StartCallAsync: it takes the result
    /// from CompleteCallAsync within the timeout and applies the same zero check and wrapping.
    /// </summary>
    private async Task CompleteRequiredCallAsync(
        TimeSpan timeout,
        string operation,
        CancellationToken cancellationToken)
    {
        try
        {
            uint result = await _core.CompleteCallAsync(
                timeout,
                cancellationToken).ConfigureAwait(false);
            if (result != 0)
            {
                throw new CmsisDapException($"FLM {operation} returned 0x{result:X8}.");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new CmsisDapException($"FLM {operation} failed.", exception);
        }
    }

    /// <summary>
    /// Reads an arbitrary byte range with word transfers. Example: address 0x08000003 and count 6
    /// give alignedAddress 0x08000000, prefix 3 and (3 + 6 + 3) / 4 = 3 words; the 12 bytes are
    /// unpacked little-endian and bytes 3 to 8 are returned.
    /// </summary>
    private async Task<byte[]> ReadBytesAsync(uint address, int count, CancellationToken cancellationToken)
    {
        uint alignedAddress = address & ~3U;
        int prefix = checked((int)(address - alignedAddress));
        int wordCount = checked(prefix + count + 3) / 4;
        uint[] words = await _memory.ReadBlock32Async(alignedAddress, wordCount, cancellationToken).ConfigureAwait(false);
        byte[] bytes = new byte[words.Length * 4];
        for (int index = 0; index < words.Length; index++)
        {
            uint word = words[index];
            bytes[index * 4] = (byte)word;
            bytes[index * 4 + 1] = (byte)(word >> 8);
            bytes[index * 4 + 2] = (byte)(word >> 16);
            bytes[index * 4 + 3] = (byte)(word >> 24);
        }
        return bytes.AsSpan(prefix, count).ToArray();
    }

    /// <summary>
    /// Reads each register in SavedRegisters order with the caller's token; a failed read throws
    /// and leaves the caller's context null.
    /// </summary>
    private async Task<Dictionary<CortexMRegister, uint>> SaveContextAsync(CancellationToken cancellationToken)
    {
        Dictionary<CortexMRegister, uint> values = [];
        foreach (CortexMRegister register in SavedRegisters)
        {
            values[register] = await _core.ReadCoreRegisterAsync(register, cancellationToken).ConfigureAwait(false);
        }

        return values;
    }

    /// <summary>
    /// Writes all registers first and only then reads all of them back, using
    /// CancellationToken.None so a cancelled caller cannot leave a partial restore; the first value
    /// that differs throws with the register name and both values.
    /// </summary>
    private async Task RestoreContextAsync(IReadOnlyDictionary<CortexMRegister, uint> context)
    {
        foreach (CortexMRegister register in SavedRegisters)
        {
            await _core.WriteCoreRegisterAsync(
                register,
                context[register],
                CancellationToken.None).ConfigureAwait(false);
        }

        foreach (CortexMRegister register in SavedRegisters)
        {
            uint value = await _core.ReadCoreRegisterAsync(
                register,
                CancellationToken.None).ConfigureAwait(false);
            if (value != context[register])
            {
                throw new CmsisDapException(
                    $"Core register {register} restoration failed: expected " +
                    $"0x{context[register]:X8}, read 0x{value:X8}.");
            }
        }
    }

    /// <summary>
    /// Requires word-aligned load and breakpoint addresses and a breakpoint at or past the image
    /// end. LoadAddress + imageLength mixes uint and int and is therefore evaluated as long, so it
    /// cannot wrap; a 0x100-byte image at 0x20000000 needs a breakpoint of at least 0x20000100.
    /// </summary>
    private static void ValidateLayout(FlashAlgorithmInvocationLayout layout, int imageLength)
    {
        if ((layout.LoadAddress & 3U) != 0 ||
            (layout.BreakpointAddress & 3U) != 0 ||
            layout.BreakpointAddress < layout.LoadAddress + imageLength)
        {
            throw new ArgumentException("The FLM invocation layout is invalid.", nameof(layout));
        }
    }

    /// <summary>
    /// Packs bytes little-endian into 32-bit words, zero-padding the last word: five bytes give two
    /// words, with byte 4 in the low byte of the second; an empty span gives an empty array.
    /// </summary>
    private static uint[] ToWords(ReadOnlySpan<byte> image)
    {
        uint[] words = new uint[(image.Length + 3) / 4];
        for (int index = 0; index < image.Length; index++)
        {
            words[index / 4] |= (uint)image[index] << ((index & 3) * 8);
        }

        return words;
    }

    /// <summary>
    /// Compares word by word and reports the first mismatch by address: index 3 at base 0x20000000
    /// reports 0x2000000C; a length difference throws before any word is compared.
    /// </summary>
    private static void Verify(ReadOnlySpan<uint> expected, ReadOnlySpan<uint> actual, uint address, string operation)
    {
        if (expected.Length != actual.Length)
        {
            throw new CmsisDapException($"{operation} returned an unexpected word count.");
        }

        for (int index = 0; index < expected.Length; index++)
        {
            if (expected[index] != actual[index])
            {
                throw new CmsisDapException($"{operation} mismatch at 0x{address + (uint)(index * 4):X8}.");
            }
        }
    }

    /// <summary>
    /// Returns the second exception alone when there is no earlier one; otherwise pairs both in an
    /// AggregateException, so a third failure nests the earlier aggregate inside a new one.
    /// </summary>
    private static Exception? Combine(Exception? first, Exception second)
    {
        return first is null ? second : new AggregateException(first, second);
    }
}
