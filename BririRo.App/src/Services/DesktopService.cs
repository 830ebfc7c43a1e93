/*
 * Wraps the Windows file, folder and confirmation dialogs, plus shell launches, behind
 * IDesktopService. Each Choose method opens a modal dialog and returns the picked path, or null
 * when the user cancels or closes it, so callers must treat null as no selection.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using BririRo.App.Views;
namespace BririRo.App.Services;
public sealed class DesktopService : IDesktopService
{
    public string? ChooseSchematic()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择本地建筑蓝图",
            Filter = "支持的蓝图|*.schem;*.litematic|WorldEdit Sponge v3|*.schem|Litematica v6/v7|*.litematic",
            CheckFileExists = true,
            Multiselect = false
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? ChooseDataPack()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择可信的本地数据包",
            Filter = "Minecraft 数据包 ZIP|*.zip",
            CheckFileExists = true,
            Multiselect = false
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The default name drops characters Windows forbids in file names, is cut to 40 characters and
    /// gets a local-time stamp, giving World-&lt;name&gt;-yyyyMMdd-HHmmss.zip. An empty name leaves
    /// World--&lt;stamp&gt;.zip.
    /// </summary>
    public string? ChooseWorldBackup(string name)
    {
        string safe = string.Concat(name.Where(x => !Path.GetInvalidFileNameChars().Contains(x)));
        if (safe.Length > 40) safe = safe[..40];
        // OverwritePrompt is off, so picking an existing file returns its path without a warning,
        // and the caller decides what happens to it.
        var dialog = new SaveFileDialog
        {
            Title = "保存世界 ZIP 备份（新文件）",
            Filter = "ZIP 压缩包|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            CheckPathExists = true,
            OverwritePrompt = false,
            FileName = $"World-{safe}-{DateTime.Now:yyyyMMdd-HHmmss}.zip"
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? ChooseDiagnosticArchive()
    {
        var dialog = new SaveFileDialog
        {
            Title = "导出诊断包（仅创建新文件）",
            Filter = "ZIP 压缩包|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            CheckPathExists = true,
            OverwritePrompt = false,
            FileName = $"TORSAVEX-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip"
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? ChooseModpack()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 MRPack / Prism / MultiMC 整合包",
            Filter = "支持的整合包|*.mrpack;*.zip",
            CheckFileExists = true,
            Multiselect = false,
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? ChooseDirectory(string current)
    {
        var dialog = new OpenFolderDialog { Title = "选择 Minecraft 游戏目录", Multiselect = false };
        if (Directory.Exists(current)) dialog.InitialDirectory = current;
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public string? ChooseJavaExecutable()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 Java 可执行文件",
            Filter = "Java 可执行文件|javaw.exe;java.exe|可执行文件|*.exe",
            CheckFileExists = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public void OpenDirectory(string path)
    {
        // Creating the folder first lets explorer open the location even if it did not exist. The
        // full path goes through ArgumentList, so spaces are quoted.
        Directory.CreateDirectory(path);
        var startInfo = new ProcessStartInfo("explorer.exe") { UseShellExecute = true };
        startInfo.ArgumentList.Add(Path.GetFullPath(path));
        Process.Start(startInfo);
    }

    public void OpenWebsite(string url)
    {
        // With shell execution the string is handed to the system's default handler for its scheme
        // rather than started as a program file.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public bool Confirm(string title, string message, string acceptLabel = "确认")
    {
        // Only an explicit true from the modal dialog counts as acceptance. Cancel or closing the
        // window both give false.
        return new ConfirmDialog(title, message, acceptLabel).ShowDialog() == true;
    }
}
