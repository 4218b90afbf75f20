namespace NetOcd.Api;

/// <summary>One run of contiguous bytes; EndAddress is exclusive.</summary>
public sealed record IntelHexSegment(uint StartAddress, byte[] Data)
{
    public uint EndAddress => StartAddress + (uint)Data.Length;
}

/// <summary>An Intel HEX file's data, merged into contiguous segments in address order.</summary>
public sealed class IntelHexImage
{
    private IntelHexImage(IReadOnlyList<IntelHexSegment> segments) => Segments = segments;

    /// <summary>The lowest data address.</summary>
    public uint StartAddress => Segments.Count == 0 ? 0 : Segments[0].StartAddress;

    public IReadOnlyList<IntelHexSegment> Segments { get; }

    public static IntelHexImage Parse(ReadOnlySpan<byte> text) => throw new NotImplementedException();
}
