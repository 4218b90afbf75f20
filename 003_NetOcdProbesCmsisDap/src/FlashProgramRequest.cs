namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// A request to program data into flash memory.
/// </summary>
/// <param name="Address">The address into flash memory, in Target Address Space.</param>
/// <param name="Data">The data to be programmed.</param>
public sealed record FlashProgramRequest(uint Address, ReadOnlyMemory<byte> Data);
