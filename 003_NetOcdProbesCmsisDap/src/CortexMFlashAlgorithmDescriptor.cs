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
}
