using System.Diagnostics;
using System.Text;

namespace Alrero.Offline.Host.Services.Online;

/// <summary>
/// The platform's open-file dialog for *.hex, opened in the folder last used: the Windows Forms
/// dialog through PowerShell on Windows, zenity on Linux. Elsewhere, where the dialog cannot
/// start, or on Linux without a display (neither DISPLAY nor WAYLAND_DISPLAY set), it throws.
/// </summary>
public sealed class SystemFilePicker(FilePickerDirectoryStore store)
{
    private const string WindowsScript = """
        [Console]::OutputEncoding = [Text.Encoding]::UTF8
        Add-Type -AssemblyName System.Windows.Forms
        $dialog = New-Object System.Windows.Forms.OpenFileDialog
        $dialog.Title = '选择 HEX 固件'
        $dialog.Filter = 'HEX 文件 (*.hex)|*.hex'
        if ($env:ALRERO_PICKER_DIRECTORY) { $dialog.InitialDirectory = $env:ALRERO_PICKER_DIRECTORY }
        if ($dialog.ShowDialog() -eq [System.Windows.Forms.DialogResult]::OK) { [Console]::Out.Write($dialog.FileName) }
        """;

    /// <summary>The chosen path, or null when the dialog was cancelled.</summary>
    public async Task<string?> SelectHexFileAsync(CancellationToken token)
    {
        string? directory = store.Read();
        ProcessStartInfo start;
        if (OperatingSystem.IsWindows())
        {
            start = new ProcessStartInfo("powershell.exe") { ArgumentList = { "-NoProfile", "-STA", "-Command", WindowsScript } };
            start.Environment["ALRERO_PICKER_DIRECTORY"] = directory ?? "";
        }
        else if (OperatingSystem.IsLinux())
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
                && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
                throw new InvalidOperationException("无法打开文件选择对话框：没有图形界面，请直接填写固件路径。");
            start = new ProcessStartInfo("zenity")
            {
                ArgumentList = { "--file-selection", "--title=选择 HEX 固件", "--file-filter=HEX 文件 (*.hex) | *.hex *.HEX" },
            };
            if (directory is not null)
                start.ArgumentList.Add("--filename=" + Path.TrimEndingDirectorySeparator(directory) + "/");
        }
        else
        {
            throw new PlatformNotSupportedException("当前系统没有可用的文件选择对话框，请直接填写固件路径。");
        }

        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.StandardOutputEncoding = Encoding.UTF8;
        Process? started;
        try
        {
            started = Process.Start(start);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new InvalidOperationException("无法打开文件选择对话框：" + start.FileName + " 无法启动。", ex);
        }
        using Process process = started ?? throw new InvalidOperationException("无法打开文件选择对话框。");
        string output = await process.StandardOutput.ReadToEndAsync(token);
        await process.WaitForExitAsync(token);
        string path = output.Trim();
        // zenity exits with 1 when cancelled; any other failure means the dialog could not open.
        if (process.ExitCode is not 0 and not 1)
            throw new InvalidOperationException("无法打开文件选择对话框（退出码 " + process.ExitCode + "）。");
        if (process.ExitCode != 0 || path.Length == 0)
            return null;
        store.Write(Path.GetDirectoryName(path)!);
        return path;
    }
}
