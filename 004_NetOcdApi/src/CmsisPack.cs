namespace NetOcd.Api;

/// <summary>A device's default flash algorithm as the pdsc gives it.</summary>
public sealed record CmsisPackAlgorithm(string Path, uint Start, uint Size, uint RamStart, uint RamSize);

/// <summary>A device of the pack; Clock is its Dclock, 0 when absent.</summary>
public sealed record CmsisPackDevice(string Name, uint Clock, CmsisPackAlgorithm Algorithm);

/// <summary>A CMSIS-Pack: a ZIP holding one .pdsc.</summary>
public sealed class CmsisPack
{
    public required string Path { get; init; }
    public required string Vendor { get; init; }
    public required string Name { get; init; }
    public required IReadOnlyList<CmsisPackDevice> Devices { get; init; }

    /// <summary>vendor.name, as the pack names itself.</summary>
    public string DisplayName => Vendor + "." + Name;

    public static CmsisPack Load(string path) => throw new NotImplementedException();
}
