namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// A request to verify data at a specific flash memory address.
/// </summary>
/// <param name="Address">The address into flash memory, in Target Address Space.</param>
/// <param name="Data">The data to be verified.</param>
public sealed record FlashVerifyRequest(uint Address, ReadOnlyMemory<byte> Data);
