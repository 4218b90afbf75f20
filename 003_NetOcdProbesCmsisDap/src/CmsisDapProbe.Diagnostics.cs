/*
 * Declares immutable records for one target memory transfer and a protected-RAM load result.
 */
namespace NetOcd.Probes.CmsisDap;

public readonly record struct TargetMemoryTransfer(uint Address, bool IsRead, uint Value = 0);

public sealed record ProtectedRamLoadResult(uint Address, int ByteCount, bool WasInitiallyHalted);
