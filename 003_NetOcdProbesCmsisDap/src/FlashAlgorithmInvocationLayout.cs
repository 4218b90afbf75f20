namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// A record that can be used to invoke functions on a program.
/// </summary>
/// <param name="LoadAddress">The address at which the Flash Algorithm is loaded.</param>
/// <param name="StaticBase">The address of the static data section.</param>
/// <param name="StackPointer">The address of the stack pointer.</param>
/// <param name="PageBufferAddress">The address of the RAM buffer with a size of (FlashDevice.PageSize) bytes.</param>
/// <param name="BreakpointAddress">Address of a breakpoint instruction. The Link Register gets set to this value to capture function exit.</param>
/// <param name="InitAddress">The address of the <c>Init</c> function.</param>
/// <param name="UnInitAddress">The address of the <c>UnInit</c> function.</param>
/// <param name="EraseChipAddress">The address of the <c>EraseChip</c> function.</param>
/// <param name="EraseSectorAddress">The address of the <c>EraseSector</c> function.</param>
/// <param name="ProgramPageAddress">The address of the <c>ProgramPage</c> function.</param>
public sealed record FlashAlgorithmInvocationLayout(
    uint LoadAddress,
    uint StaticBase,
    uint StackPointer,
    uint PageBufferAddress,
    uint BreakpointAddress,
    uint InitAddress,
    uint UnInitAddress,
    uint EraseChipAddress,
    uint EraseSectorAddress,
    uint ProgramPageAddress
    )
{
    /// <summary>
    /// Gets the address of the second RAM buffer with a size of (FlashDevice.PageSize) bytes, used for double buffering.
    /// </summary>
    public uint SecondPageBufferAddress { get; init; }
}
