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
/// Writes Intel HEX text: an extended linear address record, 16-byte data records and the end
/// record; the data must lie within one 64 KiB block.
/// </summary>
public static class TestHex
{
    public static string Write(uint address, byte[] data)
    {
        var text = new StringBuilder();
        Record(text, 0x04, 0, [(byte)(address >> 24), (byte)(address >> 16)]);
        for (var offset = 0; offset < data.Length; offset += 16)
            Record(text, 0x00, (ushort)(address + offset), data.AsSpan(offset, Math.Min(16, data.Length - offset)));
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
