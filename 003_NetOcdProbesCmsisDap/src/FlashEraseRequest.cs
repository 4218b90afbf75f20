namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// A request to erase a region of flash memory.
/// </summary>
/// <param name="Address">The address in memory to be erased.</param>
/// <param name="Size">The size of memory to be erased.</param>
public sealed record FlashEraseRequest(uint Address, uint Size);
