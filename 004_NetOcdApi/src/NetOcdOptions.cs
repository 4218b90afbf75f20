namespace NetOcd.Api;

/// <summary>
/// Selects the probe and how the target is reached through it.
/// </summary>
public class NetOcdConnectionOptions
{
    /// <summary>The probe's serial string.</summary>
    public string ProbeUid { get; init; } = "";

    /// <summary>SWD clock, as <see cref="NetOcd.Abstractions.DebugFrequency"/> parses it.</summary>
    public string Frequency { get; init; } = "1MHz";

    /// <summary>Moves word blocks with DAP_TransferBlock.</summary>
    public bool UseTransferBlock { get; init; } = true;

    /// <summary>Bounds the whole call.</summary>
    public TimeSpan OperationTimeout { get; init; } = TimeSpan.FromMinutes(1);
}

public sealed class NetOcdEraseOptions : NetOcdConnectionOptions
{
    public string Target { get; init; } = "";
    public string PackPath { get; init; } = "";
    public bool ResetAfterErase { get; init; } = true;
}

public sealed class NetOcdFlashOptions : NetOcdConnectionOptions
{
    public string FirmwarePath { get; init; } = "";
    public string Target { get; init; } = "";
    public string PackPath { get; init; } = "";
    public bool Verify { get; init; } = true;
    public bool ResetAfterProgramming { get; init; } = true;
}
