namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// CortexM状态检查结果
/// </summary>
/// <param name="State">执行状态</param>
/// <param name="Dhcsr">DHCSR值</param>
public sealed record CortexMStatus(CortexMExecutionState State, uint Dhcsr);
