namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// The results of initializing and uninitializing a flash algorithm.
/// </summary>
/// <param name="InitResult">The result of the Init call.</param>
/// <param name="UnInitResult">The result of the UnInit call.</param>
/// <param name="WasInitiallyHalted">The run state of the CPU before running the program.</param>
public sealed record FlashAlgorithmInitResult(uint InitResult, uint UnInitResult, bool WasInitiallyHalted);
