/*
 * Reads a CMSIS-Pack ZIP into memory as a list of devices, each with its Dclock and one chosen
 * flash algorithm. Load opens the archive once, parses the first entry whose name ends in .pdsc,
 * and resolves every device element against itself and its enclosing elements. GetDevice then
 * picks a device by name, and ReadFile reopens the ZIP at Path on each call to pull out a file
 * such as the algorithm's FLM. Numeric attributes go through ParseNumber, which accepts
 * 0x-prefixed hex or decimal.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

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
    /// <summary>
    /// Devices are kept in the pdsc's document order, because Descendants walks the tree in that
    /// order.
    /// </summary>
    public required IReadOnlyList<CmsisPackDevice> Devices { get; init; }

    /// <summary>vendor.name, as the pack names itself.</summary>
    public string DisplayName => Vendor + "." + Name;

    /// <summary>
    /// Throws InvalidDataException when there is no .pdsc, no root, a device without an algorithm,
    /// or a missing numeric attribute; ZIP and XML errors pass through unchanged.
    /// </summary>
    public static CmsisPack Load(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // The match is a case-insensitive suffix test, so when there are several .pdsc entries the
        // first in the ZIP's entry order is used.
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".pdsc", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"The pack '{path}' holds no .pdsc file.");
        XDocument document;
        using (var stream = entry.Open())
        {
            document = XDocument.Load(stream);
        }

        var package = document.Root ?? throw new InvalidDataException($"The pack '{path}' has an empty .pdsc file.");
        // Devices inherit processor and algorithm elements from their subFamily and family, so
        // each device looks at itself first and then its ancestors.
        var devices = package.Descendants()
            .Where(element => element.Name.LocalName == "device")
            .Select(device =>
            {
                // Ancestors runs from the parent upward, so the list goes device, subFamily,
                // family, up to the root, and the nearest scope is searched first.
                var scopes = new[] { device }.Concat(device.Ancestors()).ToList();
                // Processor elements without a Dclock attribute are skipped, so a family-level
                // Dclock still applies under a device processor that omits it.
                var clock = scopes
                    .SelectMany(scope => Children(scope, "processor"))
                    .Select(processor => (string?)processor.Attribute("Dclock"))
                    .FirstOrDefault(value => value is not null);
                var algorithms = scopes.SelectMany(scope => Children(scope, "algorithm")).ToList();
                // A default algorithm anywhere in the scopes beats a nearer one without the flag.
                // For example, device algorithm A with no default and family algorithm B with
                // default="1" gives B. Only the exact strings "1" and "true" count.
                var algorithm = algorithms.FirstOrDefault(a => (string?)a.Attribute("default") is "1" or "true")
                    ?? algorithms.FirstOrDefault()
                    ?? throw new InvalidDataException($"Device '{(string?)device.Attribute("Dname")}' has no flash algorithm.");
                // A missing Dname gives an empty name, but start, size, RAMstart and RAMsize are
                // required, because ParseNumber throws on null.
                return new CmsisPackDevice(
                    (string?)device.Attribute("Dname") ?? "",
                    clock is null ? 0 : ParseNumber(clock),
                    new CmsisPackAlgorithm(
                        (string?)algorithm.Attribute("name") ?? "",
                        ParseNumber((string?)algorithm.Attribute("start")),
                        ParseNumber((string?)algorithm.Attribute("size")),
                        ParseNumber((string?)algorithm.Attribute("RAMstart")),
                        ParseNumber((string?)algorithm.Attribute("RAMsize"))));
            })
            .ToList();
        // Vendor and name are direct children of the root, trimmed, and empty when absent.
        return new CmsisPack
        {
            Path = path,
            Vendor = Children(package, "vendor").FirstOrDefault()?.Value.Trim() ?? "",
            Name = Children(package, "name").FirstOrDefault()?.Value.Trim() ?? "",
            Devices = devices,
        };
    }

    /// <summary>The device named <paramref name="name"/>, matched case-insensitively.</summary>
    internal CmsisPackDevice GetDevice(string name)
        => Devices.FirstOrDefault(device => string.Equals(device.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Target '{name}' is not a device of pack {DisplayName}.");

    /// <summary>Reads a file of the pack by its pdsc path ('\' or '/' separated).</summary>
    internal byte[] ReadFile(string relativePath)
    {
        // "\Flash\X.FLM" becomes "Flash/X.FLM". TrimStart removes any leading run of '.' and '/'
        // characters, so "./X.FLM" becomes "X.FLM".
        var wanted = relativePath.Replace('\\', '/').TrimStart('.', '/');
        using var zip = ZipFile.OpenRead(Path);
        // The lookup is a case-insensitive suffix match on the full entry name, and the first
        // entry in ZIP order wins.
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The pack {DisplayName} holds no '{relativePath}'.");
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        // The entry is copied out completely before the using declarations dispose the stream and
        // the archive.
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Matches by local name only, ignoring any XML namespace, and looks at direct children, not
    /// deeper descendants.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement element, string localName)
        => element.Elements().Where(child => child.Name.LocalName == localName);

    private static uint ParseNumber(string? text)
    {
        // A null attribute throws here. Surrounding whitespace is trimmed, so " 0x20000000 " still
        // parses.
        var value = (text ?? throw new InvalidDataException("A pdsc number attribute is missing.")).Trim();
        // The prefix test ignores case, so "0X1000" gives 4096 like "0x1000", while "1000" is read
        // as decimal 1000. Bad digits or values above uint.MaxValue throw from uint.Parse.
        return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.Parse(value[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : uint.Parse(value, CultureInfo.InvariantCulture);
    }
}
