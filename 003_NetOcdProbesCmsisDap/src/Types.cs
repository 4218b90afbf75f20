namespace NetOcd.Probes.CmsisDap;

/// <summary>
///     Provides per-stage timing for a successful flash operation.
/// </summary>
public sealed record FlashProgrammingTimings
{
    /// <summary>
    ///     Gets the time spent entering programming mode.
    /// </summary>
    public TimeSpan Connect { get; init; }

    /// <summary>
    ///     Gets the time spent resolving the selected image and flash descriptor.
    /// </summary>
    public TimeSpan Analyze { get; init; }

    /// <summary>
    ///     Gets the time spent preparing the target for the requested operation.
    /// </summary>
    public TimeSpan Prepare { get; init; }

    /// <summary>
    ///     Gets the time spent erasing the target.
    /// </summary>
    public TimeSpan Erase { get; init; }

    /// <summary>
    ///     Gets the time spent writing image bytes to the target.
    /// </summary>
    public TimeSpan Program { get; init; }

    /// <summary>
    ///     Gets the time spent verifying programmed bytes.
    /// </summary>
    public TimeSpan Verify { get; init; }

    /// <summary>
    ///     Gets the time spent restoring the target state after flash operation.
    /// </summary>
    public TimeSpan Cleanup { get; init; }
}

/// <summary>
///     Describes an explicit erase request that was accepted by the CMSIS-DAP flash backend.
/// </summary>
/// <param name="ChipErase">Whether the request targets the entire flash region.</param>
/// <param name="SectorAddress">The sector base address when a sector erase was requested.</param>
/// <param name="TargetReset">Whether a post-erase target reset was reported.</param>
public sealed record FlashEraseResult(bool ChipErase, uint? SectorAddress, bool TargetReset);

/// <summary>
///     Represents progress emitted while a flash stage is running.
/// </summary>
/// <param name="Stage">The stage that emitted the progress sample.</param>
/// <param name="Completed">The amount of work that has completed.</param>
/// <param name="Total">The total amount of work in the stage.</param>
/// <param name="Address">The current flash address associated with the sample.</param>
public sealed record FlashProgress(FlashProgressStage Stage, int Completed, int Total, uint Address);
