/*
 * Drives a Cortex-M core's debug and system-control registers through word-sized reads and writes
 * on an ITargetMemory. It halts, resumes and resets the core, reads and writes core registers,
 * runs a target function up to a return breakpoint, and tests one RAM word while preserving its
 * contents. Core register access goes through the DCRSR select register and the DCRDR data
 * register, then polls the DHCSR ready flag. The public register and call methods require an
 * already halted core and throw InvalidOperationException otherwise. Call StartCallAsync before
 * CompleteCallAsync, or use CallAsync to run both.
 */
namespace NetOcd.Probes.CmsisDap;

public sealed class CortexMCore
{
    public const uint DhcsrAddress = 0xE000_EDF0;
    public const uint DcrsrAddress = 0xE000_EDF4;
    public const uint DcrdrAddress = 0xE000_EDF8;
    public const uint DfsrAddress = 0xE000_ED30;
    public const uint AircrAddress = 0xE000_ED0C;
    public const uint DemcrAddress = 0xE000_EDFC;

    /// <summary>
    /// Every DHCSR write in this class ORs this key into the upper half with the control bits,
    /// because the architecture ignores DHCSR writes without it.
    /// </summary>
    private const uint DebugKey = 0xA05F_0000;
    private const uint ControlDebugEnable = 1u << 0;
    private const uint ControlHalt = 1u << 1;
    private const uint StatusHalt = 1u << 17;
    private const uint StatusRegisterReady = 1u << 16;
    private const uint StatusSleep = 1u << 18;
    private const uint StatusLockup = 1u << 19;
    private const uint StatusRetire = 1u << 24;
    private const uint StatusReset = 1u << 25;
    /// <summary>
    /// Bit 16 of DCRSR picks write direction; it shares its bit position with StatusRegisterReady
    /// but lives in a different register.
    /// </summary>
    private const uint RegisterWrite = 1u << 16;
    private const uint DfsrBreakpoint = 1u << 1;
    /// <summary>
    /// Bit 0 of DEMCR makes the core halt as it leaves reset; only SystemResetAndHaltAsync sets it.
    /// </summary>
    private const uint VectorCatchCoreReset = 1u << 0;
    private readonly ITargetMemory _memory;

    public CortexMCore(ITargetMemory memory) => _memory = memory ?? throw new ArgumentNullException(nameof(memory));

    public async Task<bool> IsHaltedAsync(CancellationToken cancellationToken = default)
    {
        var dhcsr = await _memory.ReadAsync(DhcsrAddress, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        return (dhcsr & StatusHalt) != 0;
    }

    /// <summary>
    /// If the first read shows lockup together with sleep or halt, the result is Lockup, because
    /// lockup wins. If it shows both sleep and halt, the result is Sleeping. A reset on the first
    /// read is reported only when the second read still shows reset with retire clear; otherwise
    /// the first read's other bits decide.
    /// </summary>
    public async Task<CortexMStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var dhcsr = await _memory.ReadAsync(DhcsrAddress, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        if ((dhcsr & StatusReset) != 0)
        {
            // Confirm with a second read instead of reporting a reset if retire remains clear.
            var confirmed = await _memory.ReadAsync(DhcsrAddress, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
            if ((confirmed & StatusReset) != 0 && (confirmed & StatusRetire) == 0)
                return new CortexMStatus(CortexMExecutionState.Reset, confirmed);
        }

        var state = (dhcsr & StatusLockup) != 0 ? CortexMExecutionState.Lockup
            : (dhcsr & StatusSleep) != 0 ? CortexMExecutionState.Sleeping
            : (dhcsr & StatusHalt) != 0 ? CortexMExecutionState.Halted
            : CortexMExecutionState.Running;
        return new CortexMStatus(state, dhcsr);
    }

    /// <summary>
    /// With no timeout given, WaitForHaltStateAsync polls for one second before it throws
    /// CmsisDapException.
    /// </summary>
    public async Task HaltAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        await _memory.WriteAsync(DhcsrAddress, DebugKey | ControlHalt | ControlDebugEnable, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        await WaitForHaltStateAsync(true, timeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the halt request but keeps debug enabled, then polls until the halt flag drops.
    /// </summary>
    public async Task ResumeAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        await _memory.WriteAsync(DhcsrAddress, DebugKey | ControlDebugEnable, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        await WaitForHaltStateAsync(false, timeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Does the same write as ResumeAsync but does not wait. After StartCallAsync the target may
    /// hit its return breakpoint before any poll, so a wait for the running state could time out;
    /// CompleteCallAsync polls for the halt instead.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
        => _memory.WriteAsync(DhcsrAddress, DebugKey | ControlDebugEnable, MemoryAccessWidth.Word, cancellationToken);

    /// <summary>
    /// A single AIRCR write that neither halts nor waits; SystemResetAndHaltAsync wraps it with a
    /// vector catch.
    /// </summary>
    public Task SystemResetAsync(CancellationToken cancellationToken = default)
        => _memory.WriteAsync(AircrAddress, 0x05FA_0004, MemoryAccessWidth.Word, cancellationToken);

    /// <summary>
    /// Halts first and saves DEMCR, then sets the reset vector catch so the core stops as soon as
    /// it leaves reset. If HaltAsync or either DEMCR access fails, that exception propagates
    /// unwrapped and DEMCR is not restored.
    /// </summary>
    public async Task SystemResetAndHaltAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        await HaltAsync(timeout, cancellationToken).ConfigureAwait(false);
        var originalDemcr = await _memory.ReadAsync(DemcrAddress, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        await _memory.WriteAsync(DemcrAddress, originalDemcr | VectorCatchCoreReset, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        Exception? failure = null;
        try
        {
            await SystemResetAsync(cancellationToken).ConfigureAwait(false);
            await WaitUntilHaltedAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            try
            {
                // Uses CancellationToken.None so a cancelled caller still gets the original DEMCR
                // back and the vector catch does not stay set.
                await _memory.WriteAsync(DemcrAddress, originalDemcr, MemoryAccessWidth.Word, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Keeps both the reset failure and the restore failure, so neither hides the
                // other.
                failure = failure is null ? exception : new AggregateException(failure, exception);
            }
        }
        if (failure is not null)
            throw new CmsisDapException("Unable to reset and halt the Cortex-M core.", failure);
    }

    public Task WaitUntilHaltedAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        => WaitForHaltStateAsync(true, timeout, cancellationToken);

    public async Task<uint> ReadCoreRegisterAsync(CortexMRegister register, CancellationToken cancellationToken = default)
    {
        await EnsureHaltedAsync(cancellationToken).ConfigureAwait(false);
        return await ReadCoreRegisterUncheckedAsync(register, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writing only the register number with the write bit clear starts a read. DCRDR is read only
    /// after the ready flag is set; reading it earlier could return stale data.
    /// </summary>
    private async Task<uint> ReadCoreRegisterUncheckedAsync(CortexMRegister register, CancellationToken cancellationToken)
    {
        await _memory.WriteAsync(DcrsrAddress, (uint)register, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        await WaitForRegisterReadyAsync(cancellationToken).ConfigureAwait(false);
        return await _memory.ReadAsync(DcrdrAddress, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteCoreRegisterAsync(CortexMRegister register, uint value, CancellationToken cancellationToken = default)
    {
        await EnsureHaltedAsync(cancellationToken).ConfigureAwait(false);
        await WriteCoreRegisterUncheckedAsync(register, value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// DCRDR is loaded before the select write, because the select write starts the transfer from
    /// DCRDR's current contents.
    /// </summary>
    private async Task WriteCoreRegisterUncheckedAsync(CortexMRegister register, uint value, CancellationToken cancellationToken)
    {
        await _memory.WriteAsync(DcrdrAddress, value, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        await _memory.WriteAsync(DcrsrAddress, RegisterWrite | (uint)register, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        await WaitForRegisterReadyAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<uint> CallAsync(uint entryPoint, uint stackPointer, uint staticBase, uint returnBreakpoint,
        uint argument0, uint argument1, uint argument2, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        await StartCallAsync(entryPoint, stackPointer, staticBase, returnBreakpoint, argument0, argument1, argument2, cancellationToken).ConfigureAwait(false);
        return await CompleteCallAsync(timeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads arguments into R0 to R2, the static base into R9, and sets SP and PC. LR gets bit 0
    /// forced on as the Thumb bit, so a breakpoint at 0x20000100 becomes 0x20000101. xPSR gets bit
    /// 24 set, the Thumb state bit. The core is then released without waiting.
    /// </summary>
    public async Task StartCallAsync(uint entryPoint, uint stackPointer, uint staticBase, uint returnBreakpoint,
        uint argument0, uint argument1, uint argument2, CancellationToken cancellationToken = default)
    {
        await EnsureHaltedAsync(cancellationToken).ConfigureAwait(false);
        // Clear DFSR by writing BKPT, DWTTRAP, VCATCH, EXTERNAL, and HALTED (W1C).
        await _memory.WriteAsync(DfsrAddress, 0xFFFF_FFFF, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        await WriteCoreRegistersUncheckedAsync(new[]
        {
            (CortexMRegister.R0, argument0),
            (CortexMRegister.R1, argument1),
            (CortexMRegister.R2, argument2),
            (CortexMRegister.R9, staticBase),
            (CortexMRegister.Sp, stackPointer),
            (CortexMRegister.Lr, returnBreakpoint | 1),
            (CortexMRegister.Pc, entryPoint),
            (CortexMRegister.Xpsr, StatusRetire),
        }, cancellationToken).ConfigureAwait(false);
        await StartAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Without batching support, each register is written and polled in turn. With it, each
    /// register adds three transfers: a DCRDR write, a DCRSR write and one DHCSR read. Eight
    /// registers make 24 transfers that return 8 values.
    /// </summary>
    private async Task WriteCoreRegistersUncheckedAsync(IReadOnlyList<(CortexMRegister Register, uint Value)> registers,
        CancellationToken cancellationToken)
    {
        if (_memory is not IBatchedTargetMemory batch)
        {
            foreach (var (register, value) in registers)
                await WriteCoreRegisterUncheckedAsync(register, value, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Keep each write-then-probe sequence adjacent.
        var transfers = new List<TargetMemoryTransfer>(registers.Count * 3);
        foreach (var (register, value) in registers)
        {
            transfers.Add(new(DcrdrAddress, false, value));
            transfers.Add(new(DcrsrAddress, false, RegisterWrite | (uint)register));
            transfers.Add(new(DhcsrAddress, true, 0));
        }

        var values = await batch.Transfer32Async(transfers, cancellationToken).ConfigureAwait(false);
        // One read is queued per register, so any other count means the values cannot be matched
        // to registers.
        if (values.Length != registers.Count)
            throw new CmsisDapException("Core register batch returned an unexpected status count.");
        // Relies on read results coming back in request order. Each register gets a single ready
        // check with no retry, unlike the polling path.
        for (var index = 0; index < values.Length; ++index)
        {
            // The DHCSR value read right after each register's select write must show the
            // register-ready flag.
            if ((values[index] & StatusRegisterReady) == 0)
                throw new CmsisDapException($"Core register {registers[index].Register} did not become ready.");
        }
    }

    /// <summary>
    /// Waits for the halt, one second by default, then requires the breakpoint bit in DFSR. Any
    /// other halt cause throws, leaving DFSR uncleared. R0 is read without a halt check because the
    /// halt was just confirmed.
    /// </summary>
    public async Task<uint> CompleteCallAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        await WaitUntilHaltedAsync(timeout, cancellationToken).ConfigureAwait(false);
        var dfsr = await _memory.ReadAsync(DfsrAddress, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        if ((dfsr & DfsrBreakpoint) == 0)
        {
            throw new CmsisDapException($"Target halted without reaching the FLM return breakpoint (DFSR=0x{dfsr:X8}).");
        }
        // Clear only the observed W1C source(s).
        await _memory.WriteAsync(DfsrAddress, dfsr, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        return await ReadCoreRegisterUncheckedAsync(CortexMRegister.R0, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An unaligned address such as 0x20000002, which leaves a remainder of 2, is rejected before
    /// the target is touched. A running core is halted for the test and resumed afterwards; an
    /// already halted core stays halted. The result carries the saved original value and the
    /// initial halt state.
    /// </summary>
    public async Task<RamTestResult> TestRamWordAsync(uint address, CancellationToken cancellationToken = default)
    {
        if (address % 4 != 0)
            throw new ArgumentException("The RAM test address must be word aligned.", nameof(address));
        var wasHalted = await IsHaltedAsync(cancellationToken).ConfigureAwait(false);
        var originalRead = false;
        uint original = 0;
        Exception? testFailure = null;
        var safeToResume = true;
        try
        {
            if (!wasHalted)
                await HaltAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            original = await _memory.ReadAsync(address, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
            originalRead = true;
            // The two patterns are bitwise complements, so every bit of the word is written both
            // as 0 and as 1.
            await WriteAndVerifyAsync(address, 0xA5A5_5A5A, cancellationToken).ConfigureAwait(false);
            await WriteAndVerifyAsync(address, 0x5A5A_A5A5, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            testFailure = exception;
        }
        finally
        {
            // Restores only when a value was actually saved. It uses CancellationToken.None so
            // cancellation cannot skip the restore.
            if (originalRead)
            {
                try
                {
                    await _memory.WriteAsync(address, original, MemoryAccessWidth.Word, CancellationToken.None).ConfigureAwait(false);
                    var restored = await _memory.ReadAsync(address, MemoryAccessWidth.Word, CancellationToken.None).ConfigureAwait(false);
                    if (restored != original)
                    {
                        throw new CmsisDapException(
                            $"RAM restoration failed at 0x{address:X8}: expected 0x{original:X8}, read 0x{restored:X8}.");
                    }
                }
                catch (Exception exception)
                {
                    // A failed restore leaves the core halted rather than letting it run over
                    // altered RAM.
                    safeToResume = false;
                    testFailure = testFailure is null ? exception : new AggregateException(testFailure, exception);
                }
            }
            // Resumes only a core this method halted itself. If HaltAsync failed, a resume is
            // still attempted.
            if (!wasHalted && safeToResume)
            {
                try { await ResumeAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false); }
                catch (Exception exception) { testFailure = testFailure is null ? exception : new AggregateException(testFailure, exception); }
            }
        }
        if (testFailure is not null)
            throw new CmsisDapException($"Protected RAM test failed at 0x{address:X8}.", testFailure);
        return new RamTestResult(address, original, wasHalted);
    }

    private async Task WriteAndVerifyAsync(uint address, uint pattern, CancellationToken cancellationToken)
    {
        await _memory.WriteAsync(address, pattern, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        var value = await _memory.ReadAsync(address, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
        if (value != pattern)
        {
            throw new CmsisDapException(
                $"RAM verification failed at 0x{address:X8}: wrote 0x{pattern:X8}, read 0x{value:X8}.");
        }
    }

    /// <summary>
    /// The do-while loop reads at least once, so a zero or negative timeout still succeeds if the
    /// core is already in the expected state. The loop has no delay between polls.
    /// </summary>
    private async Task WaitForHaltStateAsync(bool expectedHalted, TimeSpan? timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(1));
        do
        {
            if (await IsHaltedAsync(cancellationToken).ConfigureAwait(false) == expectedHalted)
                return;
        } while (DateTime.UtcNow < deadline);
        throw new CmsisDapException(expectedHalted
            ? "The Cortex-M core did not halt before the timeout."
            : "The Cortex-M core did not resume before the timeout.");
    }

    /// <summary>
    /// Checks once with no wait, which is why the register and call methods need the core halted in
    /// advance.
    /// </summary>
    private async Task EnsureHaltedAsync(CancellationToken cancellationToken)
    {
        if (!await IsHaltedAsync(cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("The Cortex-M core must be halted.");
    }

    /// <summary>
    /// The deadline is fixed at one second. Status is read before the deadline is checked, so a
    /// ready flag seen on a late read still counts. Polls are spaced 1 ms apart, and cancellation
    /// ends the wait through Task.Delay.
    /// </summary>
    private async Task WaitForRegisterReadyAsync(CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(1);
        while (true)
        {
            var dhcsr = await _memory.ReadAsync(DhcsrAddress, MemoryAccessWidth.Word, cancellationToken).ConfigureAwait(false);
            if ((dhcsr & StatusRegisterReady) != 0)
                return;
            if (DateTime.UtcNow >= deadline)
                throw new CmsisDapException("Cortex-M core register transfer timed out.");
            await Task.Delay(TimeSpan.FromMilliseconds(1), cancellationToken).ConfigureAwait(false);
        }
    }
}
