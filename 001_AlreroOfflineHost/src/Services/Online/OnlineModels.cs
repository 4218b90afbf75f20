using NetOcd.Abstractions;
using NetOcd.Probes.CmsisDap;

namespace Alrero.Offline.Host.Services.Online;

public sealed record ProbeView(string UniqueId, string Vendor, string Product, string Transport);

public sealed record PackView(string Id, string FileName, string DisplayName, string[] Targets);

public sealed record TargetStatusView(string State, uint Dhcsr);

public sealed record FlashResultView(
    long ImageBytes,
    int ErasedSectors,
    long ProgrammedBytes,
    long VerifiedBytes,
    int UnchangedPages,
    double SpeedKiBPerSecond,
    double Seconds);

public interface INetOcdService
{
    IReadOnlyList<ProbeView> ListProbes();

    Task<TargetStatusView> GetTargetStatusAsync(
        FlashRequest request,
        string packPath,
        TimeSpan timeout,
        CancellationToken cancellationToken);

    Task<FlashResultView> FlashAsync(
        FlashRequest request,
        string packPath,
        IProgress<FlashProgress> progress,
        CancellationToken cancellationToken);
}

/// <summary>
/// A flash job as the page posts it. EraseMode "chip" erases the whole chip first; any other value
/// leaves erasing to the flash call. Automatic and FirmwareName are set by the endpoint.
/// </summary>
public sealed record FlashRequest
{
    public string ProbeUid { get; init; } = "";
    public string Target { get; init; } = "";
    public string FirmwarePath { get; init; } = "";
    public string Frequency { get; init; } = "";
    public string EraseMode { get; init; } = "";
    public bool Verify { get; init; }
    public bool ResetAfterFlash { get; init; }
    public bool CompatibilityMode { get; init; }
    public bool Automatic { get; init; }
    public string? FirmwareName { get; init; }

    /// <summary>The message for the first missing or invalid field, else null.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(ProbeUid))
            return "请选择调试器。";
        if (string.IsNullOrWhiteSpace(Target))
            return "请选择目标芯片。";
        if (string.IsNullOrWhiteSpace(FirmwarePath))
            return "请填写固件路径。";
        if (!DebugFrequency.TryParse(Frequency, out _))
            return "调试频率无效：" + Frequency;
        return null;
    }
}
