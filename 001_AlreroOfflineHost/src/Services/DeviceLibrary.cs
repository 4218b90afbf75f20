using Microsoft.AspNetCore.Hosting;
using NetOcd.Api;

namespace Alrero.Offline.Host.Services;

/// <summary>An imported CMSIS-Pack; DisplayName is the pack's vendor.name.</summary>
public sealed record DeviceLibrarySource(string Id, string OriginalFileName, string DisplayName);

public sealed record DeviceLibraryDevice(string SourceId, string Name);

/// <summary>
/// The imported CMSIS-Packs in &lt;content root&gt;/.local/device-library/*.pack. A pack moved into
/// the deleted/ subfolder is a deleted source. A source's id is its path below the library folder.
/// </summary>
public sealed class DeviceLibrary(IWebHostEnvironment environment)
{
    private readonly string _root = Path.Combine(environment.ContentRootPath, ".local", "device-library");

    public IReadOnlyList<DeviceLibrarySource> ListSources(bool includeDeleted)
        => SourcePaths(includeDeleted)
            .Select(path => new DeviceLibrarySource(Id(path), Path.GetFileName(path), CmsisPack.Load(path).DisplayName))
            .ToList();

    public IReadOnlyList<DeviceLibraryDevice> ListDevices()
        => SourcePaths(includeDeleted: false)
            .SelectMany(path => CmsisPack.Load(path).Devices.Select(device => new DeviceLibraryDevice(Id(path), device.Name)))
            .ToList();

    /// <summary>Only a listed source resolves, deleted ones included.</summary>
    public string ResolveSourcePath(string id)
        => SourcePaths(includeDeleted: true).FirstOrDefault(path => Id(path) == id)
            ?? throw new KeyNotFoundException("器件库中找不到 Pack：" + id);

    private IEnumerable<string> SourcePaths(bool includeDeleted)
    {
        IEnumerable<string> paths = Packs(_root);
        return includeDeleted ? paths.Concat(Packs(Path.Combine(_root, "deleted"))) : paths;
    }

    private static IEnumerable<string> Packs(string folder)
        => Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.pack").Order(StringComparer.Ordinal)
            : [];

    private string Id(string path) => Path.GetRelativePath(_root, path).Replace('\\', '/');
}
