namespace BririRo.App.Services;

/// <summary>Windows 桌面 UI 操作接口。</summary>
public interface IDesktopService
{
    /// <summary>选择一个带提示的目录。</summary>
    string ChooseDirectory(string current);

    /// <summary>选择一个带提示的 Java 可执行文件。</summary>
    string ChooseJavaExecutable();

    /// <summary>通过文件资源管理器打开目录。</summary>
    void OpenDirectory(string path);

    /// <summary>打开一个 URL。</summary>
    void OpenWebsite(string url);

    /// <summary>显示确认的 Windows UI 提示框。</summary>
    bool Confirm(string title, string message, string acceptLabel = "确认");
}
