namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// Packed Commands offer a number of operations that are targeted to accelerate common data sequences
/// in CMSIS-DAP communication. The most important property that is utilized is that multiple operations result
/// in only one response message.
/// </summary>
public readonly record struct CmsisDapTransfer(bool IsAp, bool IsRead, byte Address, uint Value = 0);
