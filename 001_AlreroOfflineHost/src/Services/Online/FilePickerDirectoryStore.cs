using Microsoft.Extensions.Logging;

namespace Alrero.Offline.Host.Services.Online;

/// <summary>The folder the HEX picker last used, kept in one file.</summary>
public sealed class FilePickerDirectoryStore(string path, ILogger<FilePickerDirectoryStore> logger)
{
    public string? Read() => File.Exists(path) ? File.ReadAllText(path).Trim() : null;

    /// <summary>A failed write is logged, not thrown: the picker works without it.</summary>
    public void Write(string directory)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "无法保存固件选择目录：{Path}", path);
        }
    }
}
