namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// RAM测试结果
/// </summary>
/// <param name="Address">测试地址</param>
/// <param name="OriginalValue">原始值</param>
/// <param name="WasInitiallyHalted">是否初始处于停止状态</param>
public sealed record RamTestResult(uint Address, uint OriginalValue, bool WasInitiallyHalted);
