using NetOcd.Probes.CmsisDap;

namespace NetOcd.Api;

/// <summary>A CMSIS-DAP probe found on USB.</summary>
public sealed record NetOcdProbeInfo(string UniqueId, string Vendor, string Product, string Transport);

public sealed record NetOcdTargetStatusResult(CortexMExecutionState State, uint Dhcsr);

/// <param name="ImageBytes">Bytes of firmware in the HEX image.</param>
/// <param name="Programming">What the flash algorithm runner did.</param>
/// <param name="UnchangedPages">Pages whose flash already held the image's bytes.</param>
/// <param name="ProgrammingSpeedKiBPerSecond">Programmed KiB over the runner's program time.</param>
public sealed record NetOcdFlashResult(
    long ImageBytes,
    FlashProgrammingResult Programming,
    int UnchangedPages,
    double ProgrammingSpeedKiBPerSecond);
