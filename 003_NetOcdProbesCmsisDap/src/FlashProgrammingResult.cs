namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// The result of programming a flash image. Contains the number of pages,
/// sectors, and bytes programmed, as well as the number of bytes verified.
/// </summary>
/// <param name="ErasedSectors">The number of flash sectors that were erased.</param>
/// <param name="ProgrammedPages">The number of flash pages that were programmed.</param>
/// <param name="VerifiedBytes">The number of bytes that were successfully verified.</param>
/// <param name="TargetReset">Whether the MCU reboot command was issued or not.</param>
public sealed record FlashProgrammingResult(int ErasedSectors, int ProgrammedPages, long VerifiedBytes, bool TargetReset)
{
    /// <summary>
    /// Gets the number of bytes that were programmed in the flash memory.
    /// </summary>
    public long ProgrammedBytes { get; init; }

    /// <summary>
    /// Gets the various timings for the programming process.
    /// </summary>
    public FlashProgrammingTimings Timings { get; init; } = new();
}
