using System.Text;

namespace Alrero.Offline.Tests;

// TEMPORARY until wt-api's shared helpers land.
[CollectionDefinition("StandIn", DisableParallelization = true)]
public sealed class StandInCollection;

public static class TestHex
{
    public static byte[] Write(params (uint Address, byte[] Data)[] segments)
    {
        var text = new StringBuilder();
        foreach ((uint address, byte[] data) in segments)
            for (int offset = 0; offset < data.Length; offset += 16)
            {
                uint at = address + (uint)offset;
                Line(text, 4, 0, [(byte)(at >> 24), (byte)(at >> 16)]);
                Line(text, 0, (ushort)at, data.Skip(offset).Take(16).ToArray());
            }
        Line(text, 1, 0, []);
        return Encoding.ASCII.GetBytes(text.ToString());
    }

    private static void Line(StringBuilder text, byte type, ushort address, byte[] data)
    {
        byte[] record = [(byte)data.Length, (byte)(address >> 8), (byte)address, type, .. data];
        text.Append(':').Append(Convert.ToHexString(record)).Append(((byte)-record.Sum(b => b)).ToString("X2")).Append('\n');
    }
}

public static class Bench
{
    public static IDisposable Set(string name)
    {
        string path = Path.Combine(Environment.GetEnvironmentVariable("LIBUSB_STANDIN_CONTROL")!, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return new Remover(path);
    }

    private sealed class Remover(string path) : IDisposable
    {
        public void Dispose() => File.Delete(path);
    }
}
