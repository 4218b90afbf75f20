using System.Text;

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

    /// <summary>Total number of data bytes.</summary>
    internal long ByteCount => Segments.Sum(segment => (long)segment.Data.Length);

    /// <summary>
    /// Reads record types 00 (data), 01 (end), 02 (extended segment address) and 04 (extended
    /// linear address); 03 and 05 (start addresses) are accepted and ignored.
    /// </summary>
    public static IntelHexImage Parse(ReadOnlySpan<byte> text)
    {
        var records = new List<(uint Address, byte[] Data)>();
        uint baseAddress = 0;
        var ended = false;
        var lineNumber = 0;
        foreach (var rawLine in Encoding.ASCII.GetString(text).Split('\n'))
        {
            if (ended)
            {
                break;
            }

            lineNumber++;
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var bytes = DecodeLine(line, lineNumber);
            var count = bytes[0];
            var offset = (uint)(bytes[1] << 8 | bytes[2]);
            var type = bytes[3];
            var data = bytes.AsSpan(4, count);
            switch (type)
            {
                case 0x00:
                    if (count > 0)
                    {
                        records.Add((baseAddress + offset, data.ToArray()));
                    }
                    break;
                case 0x01:
                    ended = true;
                    break;
                case 0x02 when count == 2:
                    baseAddress = (uint)(data[0] << 8 | data[1]) << 4;
                    break;
                case 0x04 when count == 2:
                    baseAddress = (uint)(data[0] << 8 | data[1]) << 16;
                    break;
                case 0x03 or 0x05:
                    break;
                default:
                    throw new InvalidDataException($"Intel HEX line {lineNumber} has an invalid record of type {type:X2}.");
            }
        }

        if (!ended)
        {
            throw new InvalidDataException("The Intel HEX file has no end record.");
        }

        // Records are merged in address order; a record that starts at or before the end of the
        // current segment extends it (a later record overwrites bytes it overlaps).
        var segments = new List<IntelHexSegment>();
        uint segmentStart = 0;
        MemoryStream? segment = null;
        foreach (var (address, data) in records.OrderBy(record => record.Address))
        {
            if (segment is null || address > segmentStart + (uint)segment.Length)
            {
                if (segment is not null)
                {
                    segments.Add(new IntelHexSegment(segmentStart, segment.ToArray()));
                }
                segment = new MemoryStream();
                segmentStart = address;
            }

            segment.Position = address - segmentStart;
            segment.Write(data);
        }

        if (segment is not null)
        {
            segments.Add(new IntelHexSegment(segmentStart, segment.ToArray()));
        }

        return new IntelHexImage(segments);
    }

    /// <summary>Decodes ':' and the hex pairs of one line, checking its length and checksum.</summary>
    private static byte[] DecodeLine(string line, int lineNumber)
    {
        byte[] bytes;
        try
        {
            if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
            {
                throw new FormatException();
            }
            bytes = Convert.FromHexString(line.AsSpan(1));
        }
        catch (FormatException)
        {
            throw new InvalidDataException($"Intel HEX line {lineNumber} is malformed.");
        }

        if (bytes.Length != bytes[0] + 5)
        {
            throw new InvalidDataException($"Intel HEX line {lineNumber} is malformed: its length does not match its byte count.");
        }

        byte sum = 0;
        foreach (var value in bytes)
        {
            sum += value;
        }
        if (sum != 0)
        {
            throw new InvalidDataException($"Intel HEX line {lineNumber} has a bad checksum.");
        }

        return bytes;
    }
}
