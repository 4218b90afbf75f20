using System.Text;

namespace Alrero.Offline.Tests;

/// <summary>Every test class that touches the libusb stand-in (process-wide state) joins this collection.</summary>
[CollectionDefinition("StandIn", DisableParallelization = true)]
public sealed class StandInCollection;

/// <summary>The stand-in's bench and pack, as a run of the tests finds them.</summary>
public static class StandIn
{
    public const string TargetDetached = "target-detached";
    public const string AlreroUnplugged = "alrero-unplugged";

    /// <summary>stubs/out/StandIn.DemoMCU_DFP.1.0.0.pack of this checkout.</summary>
    public static string PackPath
    {
        get
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "Alrero.Offline.sln")))
            {
                folder = folder.Parent ?? throw new DirectoryNotFoundException("The checkout root was not found.");
            }
            return Path.Combine(folder.FullName, "stubs", "out", "StandIn.DemoMCU_DFP.1.0.0.pack");
        }
    }

    /// <summary>Creates (present) or removes the bench file in $LIBUSB_STANDIN_CONTROL.</summary>
    public static void Bench(string file, bool present)
    {
        var folder = Environment.GetEnvironmentVariable("LIBUSB_STANDIN_CONTROL")
            ?? throw new InvalidOperationException("LIBUSB_STANDIN_CONTROL is not set.");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, file);
        if (present)
            File.WriteAllBytes(path, []);
        else
            File.Delete(path);
    }
}

/// <summary>
/// Writes Intel HEX text: 16-byte data records, an extended linear address record wherever the
/// upper 16 address bits change, and the end record.
/// </summary>
public static class TestHex
{
    public static string Write(uint address, byte[] data) => Write((address, data));

    public static string Write(params (uint Address, byte[] Data)[] segments)
    {
        var text = new StringBuilder();
        uint? block = null;
        foreach (var (address, data) in segments)
        {
            for (int offset = 0, count; offset < data.Length; offset += count)
            {
                var at = address + (uint)offset;
                if (block != at >> 16)
                {
                    block = at >> 16;
                    Record(text, 0x04, 0, [(byte)(at >> 24), (byte)(at >> 16)]);
                }
                // A record stops at the end of its 64 KiB block.
                count = Math.Min(Math.Min(16, data.Length - offset), 0x10000 - (int)(at & 0xFFFF));
                Record(text, 0x00, (ushort)at, data.AsSpan(offset, count));
            }
        }
        Record(text, 0x01, 0, []);
        return text.ToString();
    }

    private static void Record(StringBuilder text, byte type, ushort offset, ReadOnlySpan<byte> data)
    {
        byte[] bytes = [(byte)data.Length, (byte)(offset >> 8), (byte)offset, type, .. data, 0];
        bytes[^1] = (byte)-bytes.Sum(value => (int)value);
        text.Append(':').Append(Convert.ToHexString(bytes)).Append('\n');
    }
}
