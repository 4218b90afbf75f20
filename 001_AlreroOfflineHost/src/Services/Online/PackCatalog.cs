/*
 * Presents the device library's non-deleted sources as packs, each with the device names it
 * provides, and resolves a target chip name to a single pack file path and family name.
 */
namespace Alrero.Offline.Host.Services.Online;

/// <summary>Bridges the existing Device Library to NetOCD's CMSIS-Pack loader.</summary>
public sealed class PackCatalog
{
    private readonly DeviceLibrary _library;

    public PackCatalog(DeviceLibrary library)
    {
        _library = library;
    }

    public IReadOnlyList<PackView> GetPacks()
    {
        // Devices are listed once, then filtered by SourceId for each source to fill that pack's
        // target list.
        IReadOnlyList<DeviceLibraryDevice> sharedDevices = _library.ListDevices();
        return _library.ListSources(includeDeleted: false)
            .Select(source => new PackView(
                source.Id,
                source.OriginalFileName,
                source.DisplayName,
                sharedDevices.Where(device => device.SourceId == source.Id).Select(device => device.Name).ToArray()))
            .ToArray();
    }

    public string ResolvePath(string id) => _library.ResolveSourcePath(id);

    public (string PackPath, string Family) ResolveTarget(string target)
    {
        // Matching ignores case, and the packs are rebuilt from the library on every call.
        var matches = GetPacks()
            .Where(pack => pack.Targets.Contains(target, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (matches.Count == 0)
        {
            throw new KeyNotFoundException("所有已解析的 CMSIS-Pack 中都找不到目标芯片：" + target);
        }

        // Duplicate target names across different pack families would make automatic
        // selection ambiguous; require the user to disable or delete one source.
        List<string> familyNames = matches.Select(pack => pack.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Several matching sources that share one display name count as a single family, and in
        // that case the first match's path is returned.
        if (familyNames.Count > 1)
        {
            throw new InvalidOperationException(
                "目标芯片 " + target + " 同时存在于多个 Pack：" + string.Join(", ", matches.Select(pack => pack.DisplayName)));
        }

        return (ResolvePath(matches[0].Id), matches[0].DisplayName);
    }
}
