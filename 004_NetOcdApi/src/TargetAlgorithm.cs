using NetOcd.Probes.CmsisDap;

namespace NetOcd.Api;

/// <summary>A pack device with its parsed default algorithm, its layout in RAM and its sectors.</summary>
internal sealed record TargetAlgorithm(
    CmsisPackDevice Device,
    CortexMFlashAlgorithmDescriptor Descriptor,
    FlashAlgorithmInvocationLayout Layout,
    IReadOnlyList<(uint Address, uint Size)> Sectors)
{
    public static TargetAlgorithm Load(string packPath, string target)
    {
        var pack = CmsisPack.Load(packPath);
        var device = pack.GetDevice(target);
        var descriptor = FlashAlgorithmLoader.Load(pack.ReadFile(device.Algorithm.Path));
        // Each sector entry runs until the next entry's offset, or to the end of the device.
        var sectors = new List<(uint, uint)>();
        for (var index = 0; index < descriptor.Sectors.Count; index++)
        {
            var (size, offset) = descriptor.Sectors[index];
            var end = index + 1 < descriptor.Sectors.Count ? descriptor.Sectors[index + 1].Offset : descriptor.DeviceSize;
            for (var address = offset; address < end; address += size)
            {
                sectors.Add((device.Algorithm.Start + address, size));
            }
        }

        return new TargetAlgorithm(
            device,
            descriptor,
            descriptor.GetInvocationLayout(device.Algorithm.RamStart, device.Algorithm.RamSize),
            sectors);
    }
}
