namespace NetOcd.Abstractions;

/// <summary>Logical debug protocol.</summary>
public enum DebugProtocol : byte
{
    /// <summary>Probe default.</summary>
    Default = 0,

    /// <summary>
    /// Serial Wire Debug.
    /// </summary>
    Swd = 1,

    /// <summary>
    /// JTAG boundary-scan wire protocol.
    /// </summary>
    Jtag = 2
}
