namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// Descriptor of a CMSIS flash algorithm (FLM).
/// </summary>
public sealed class CortexMFlashAlgorithmDescriptor
{
    /// <summary>
    /// Function code passed to Init and UnInit before erasing.
    /// </summary>
    public const uint OperationErase = 1;

    /// <summary>
    /// Function code passed to Init and UnInit before programming.
    /// </summary>
    public const uint OperationProgram = 2;

    /// <summary>
    /// Bytes kept for the algorithm's stack at the top of its RAM.
    /// </summary>
    public const uint StackSize = 0x200;

    /// <summary>PrgCode followed by PrgData, as loaded at the start of the algorithm's RAM.</summary>
    public required byte[] Image { get; init; }

    /// <summary>Offset of PrgData in <see cref="Image"/>; the static base points there.</summary>
    public required uint StaticBaseOffset { get; init; }

    public required uint InitOffset { get; init; }
    public required uint UnInitOffset { get; init; }
    public required uint EraseChipOffset { get; init; }
    public required uint EraseSectorOffset { get; init; }
    public required uint ProgramPageOffset { get; init; }

    /// <summary>FlashDevice.DevAdr.</summary>
    public required uint DeviceAddress { get; init; }

    /// <summary>FlashDevice.szDev.</summary>
    public required uint DeviceSize { get; init; }

    /// <summary>FlashDevice.szPage.</summary>
    public required uint PageSize { get; init; }

    /// <summary>FlashDevice.valEmpty.</summary>
    public required byte EmptyValue { get; init; }

    /// <summary>FlashDevice.toProg, in milliseconds.</summary>
    public required uint ProgramTimeoutMs { get; init; }

    /// <summary>FlashDevice.toErase, in milliseconds.</summary>
    public required uint EraseTimeoutMs { get; init; }

    /// <summary>FlashDevice.sectors: each entry's sector size and its start offset from DevAdr, up to the end marker.</summary>
    public required IReadOnlyList<(uint Size, uint Offset)> Sectors { get; init; }

    /// <summary>
    /// Places the image at ramStart, the BKPT word right after it, a page buffer after that, a
    /// second one when two pages and the stack fit, and the stack at the top of the RAM.
    /// </summary>
    public FlashAlgorithmInvocationLayout GetInvocationLayout(uint ramStart, uint ramSize)
    {
        uint load = ramStart;
        uint breakpoint = load + (((uint)Image.Length + 3u) & ~3u);
        uint pageBuffer = breakpoint + 4;
        ulong stackTop = (ulong)ramStart + ramSize;
        if ((ulong)pageBuffer + PageSize + StackSize > stackTop)
        {
            throw new ArgumentException(
                $"The flash algorithm, one page and the stack do not fit in RAM 0x{ramStart:X8}+0x{ramSize:X}.");
        }

        bool second = (ulong)pageBuffer + 2UL * PageSize + StackSize <= stackTop;
        return new FlashAlgorithmInvocationLayout(
            load,
            load + StaticBaseOffset,
            (uint)stackTop,
            pageBuffer,
            breakpoint,
            load + InitOffset,
            load + UnInitOffset,
            load + EraseChipOffset,
            load + EraseSectorOffset,
            load + ProgramPageOffset)
        {
            SecondPageBufferAddress = second ? pageBuffer + PageSize : 0,
        };
    }
}
