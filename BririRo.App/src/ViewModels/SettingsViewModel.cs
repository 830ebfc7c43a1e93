/*
 * Backs the settings page: it loads a LauncherSettings object into observable fields, lets the
 * user edit them, and writes them back through the JSON settings store. Some actions write the
 * whole page at once (Save, built from Snapshot). Others reload the stored settings and replace
 * only one part: memory, Java path or game directory. The Java actions, diagnostic export and
 * resource refresh are async. Flags such as IsJavaWorking, IsExportingDiagnostics and
 * IsRefreshingResources block overlapping runs and drive the command and button state. Delegates
 * and hooks set by the host supply file choosers, archive creation, Java resolution and work that
 * must happen before a game directory change.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BririRo.App.Models;
using BririRo.App.Services;
using BririRo.Core.Config;
using BririRo.Core.Models;

namespace BririRo.App.ViewModels;

public partial class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// Non-null only while an export runs; CancelDiagnosticExport cancels through it, and the
    /// finally block clears it.
    /// </summary>
    private CancellationTokenSource? _diagnosticCancel;

    public Func<string?>? ChooseDiagnosticArchive { get; set; }
    public Func<string, bool, CancellationToken, Task>? CreateDiagnosticArchive { get; set; }
    /// <summary>
    /// This is computed rather than observable, so OnIsExportingDiagnosticsChanged raises its
    /// change and refreshes the command by hand.
    /// </summary>
    public bool CanExportDiagnostics => !IsExportingDiagnostics && ChooseDiagnosticArchive is not null && CreateDiagnosticArchive is not null;
    
    [ObservableProperty]
    private bool includeDiagnosticLogs;
    
    [ObservableProperty]
    private bool isExportingDiagnostics;

    partial void OnIsExportingDiagnosticsChanged(bool value)
    {
        OnPropertyChanged(nameof(CanExportDiagnostics));
        ExportDiagnosticsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanExportDiagnostics))]
    private async Task ExportDiagnosticsAsync()
    {
        // Checked again so that a direct call does nothing while an export is running or when
        // either delegate is missing.
        if (!CanExportDiagnostics) return;
        var path = ChooseDiagnosticArchive!();
        // A null path means the chooser was dismissed, so no state changes.
        if (path is null) return;
        
        // Read before awaiting so the final message describes the option actually used, even if
        // the checkbox changes during export.
        var logs = IncludeDiagnosticLogs;
        IsExportingDiagnostics = true;
        _diagnosticCancel = new CancellationTokenSource();
        StatusMessage = "正在创建诊断包…";
        try
        {
            await CreateDiagnosticArchive!(path, logs, _diagnosticCancel.Token);
            StatusMessage = "诊断包已保存：" + path + (logs
                ? "。含过滤后的近期日志，请检查后再分享。"
                : "。只含摘要，不含账号或日志；没有自动上传。");
        }
        catch (OperationCanceledException) { StatusMessage = "诊断导出已取消，未完成的临时包已清理。"; }
        catch (Exception ex) { StatusMessage = "无法导出诊断包：" + ex.Message; }
        finally
        {
            // Cleared before the flag drops, so a late Cancel finds null and does nothing rather
            // than reaching a disposed source.
            _diagnosticCancel.Dispose(); 
            _diagnosticCancel = null; 
            IsExportingDiagnostics = false;
        }
    }

    [RelayCommand]
    private void CancelDiagnosticExport() => _diagnosticCancel?.Cancel();

    [ObservableProperty]
    private MachineResources? systemResources;
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRefreshResources))]
    [NotifyCanExecuteChangedFor(nameof(RefreshResourcesCommand))]
    private bool isRefreshingResources;
    
    [ObservableProperty] 
    private string resourceStatus = "按需读取一次，不在后台持续采样，不会上报。";

    public bool CanRefreshResources => !IsRefreshingResources;
    [RelayCommand(CanExecute = nameof(CanRefreshResources))]
    private async Task RefreshResourcesAsync()
    {
        // The trimmed directory is captured and compared again after the await. If the user edited
        // GameDirectory meanwhile (case ignored), the sample is discarded instead of shown against
        // the wrong directory.
        var directory = GameDirectory.Trim();
        IsRefreshingResources = true; 
        // Cleared first so stale figures are not shown during the read; after a failure it stays
        // null.
        SystemResources = null; 
        ResourceStatus = "正在读取本机资源…";
        try
        {
            var resources = await MachineResources.ReadAsync(directory);
            if (!GameDirectory.Trim().Equals(directory, StringComparison.OrdinalIgnoreCase))
            { ResourceStatus = "游戏目录已变化，请重新刷新资源信息。"; return; }
            SystemResources = resources;
            // The hint recalculates its suggestion each time it is read, so raising this refreshes
            // the displayed number.
            OnPropertyChanged(nameof(AutoMemoryHint));
            ResourceStatus = $"采样时间 {resources.CapturedAt:HH:mm:ss} · 不会持续刷新或修改设置。";
        }
        catch (Exception ex) { ResourceStatus = "资源信息读取失败：" + ex.Message; }
        finally { IsRefreshingResources = false; }
    }

    public UpdateViewModel? Updates { get; set; }

    private readonly JsonSettingsStore _store;
    private readonly ThemeService _theme;
    private readonly IDesktopService _desktop;
    private readonly ILogger _logger;

    /// <summary>
    /// Apply and the theme-changed handler look up options with First, so each theme value they
    /// receive needs an entry here, or they throw.
    /// </summary>
    public ObservableCollection<ThemeOption> Themes { get; } =
    [
        new(AppTheme.Light, "浅色"),
        new(AppTheme.Dark, "深色"),
        new(AppTheme.System, "跟随 Windows")
    ];

    /// <summary>
    /// Set by Apply in the constructor before anything reads it.
    /// </summary>
    [ObservableProperty]
    private ThemeOption selectedTheme = null!;

    [ObservableProperty]
    private bool enableAnimations = true;

    public string[] UpdateChannels { get; } = ["stable", "beta"];

    [ObservableProperty]
    private string updateChannel = "stable";

    public ObservableCollection<JavaInstallation> JavaInstallations { get; } = [];

    [ObservableProperty] private JavaInstallation? selectedJavaInstallation;
    [ObservableProperty]
    private bool autoMemory;
    public bool CanEditMemory => !AutoMemory;
    /// <summary>
    /// MemoryBudget.ForCurrentMachine runs on every read of this property.
    /// </summary>
    public string AutoMemoryHint => AutoMemory
        ? $"当前建议 {Core.Services.MemoryBudget.ForCurrentMachine()} MiB；启动时重新计算，保留系统内存余量。"
        : "使用下方的手动内存值。";
    [ObservableProperty] private bool isJavaWorking;
    public bool CanConfigureJava => !IsJavaWorking;

    partial void OnIsJavaWorkingChanged(bool value) => OnPropertyChanged(nameof(CanConfigureJava));

    [RelayCommand]
    private async Task ScanJavaInstallationsAsync()
    {
        // Shares IsJavaWorking with ResolveJavaSelectionAsync, so a scan and a detect or install
        // never run at the same time.
        if (IsJavaWorking) return;
        IsJavaWorking = true;
        StatusMessage = "正在扫描游戏运行时、PATH 与常见 Java 安装目录…";
        try
        {
            var found = await JavaCatalog.ScanAsync(GameDirectory, JavaPath, CancellationToken.None);
            JavaInstallations.Clear();
            foreach (var item in found) JavaInstallations.Add(item);
            // Prefers the entry whose path matches the current JavaPath, ignoring case. Otherwise
            // it takes the first entry, and it leaves the selection null when the scan found
            // nothing.
            SelectedJavaInstallation = JavaInstallations.FirstOrDefault(
                x => x.Path.Equals(JavaPath, StringComparison.OrdinalIgnoreCase))
                ?? JavaInstallations.FirstOrDefault();
            StatusMessage = found.Length == 0
                ? "未发现本机 Java，可点击自动安装。"
                : $"发现 {found.Length} 个 Java，选择后点击“使用所选”。";
        }
        catch (Exception ex) { StatusMessage = "扫描失败：" + ex.Message; }
        finally { IsJavaWorking = false; }
    }

    [RelayCommand]
    private async Task SaveMemoryAsync()
    {
        try
        {
            // Only AutoMemory and MemoryMiB are merged into freshly loaded settings, so other
            // unsaved edits on the page are not written. A load warning aborts the save rather
            // than overwriting that file.
            var load = await _store.LoadAsync();
            if (load.Warning is not null) throw new InvalidDataException(load.Warning);
            // The range applies only to manual mode. In auto mode the stored MemoryMiB is kept,
            // e.g. a stored 4096 stays 4096 whatever the field shows.
            if (!AutoMemory && (MemoryMiB < 512 || MemoryMiB > 65536)) throw new InvalidDataException("游戏内存应在 512–65536 MiB 之间。");
            await _store.SaveAsync(load.Settings with { AutoMemory = AutoMemory, MemoryMiB = AutoMemory ? load.Settings.MemoryMiB : MemoryMiB });
            StatusMessage = "内存设置已保存。";
        }
        catch (Exception ex) { StatusMessage = "内存设置未保存：" + ex.Message; }
    }

    [RelayCommand]
    private async Task UseSelectedJavaAsync()
    {
        if (SelectedJavaInstallation is null) return;
        JavaPath = SelectedJavaInstallation.Path;
        await SaveJavaAsync();
    }

    public Func<bool, IProgress<string>, CancellationToken, Task<string>>? JavaResolver { get; set; }

    [RelayCommand]
    private async Task SaveJavaAsync()
    {
        try
        {
            // Whitespace is trimmed first, then quotes: `  "C:\jdk\bin\javaw.exe" ` becomes
            // C:\jdk\bin\javaw.exe. An empty result means automatic selection and skips the probe.
            var path = JavaPath.Trim().Trim('"');
            if (path.Length > 0 &&
                await MinecraftGameService.GetJavaMajorAsync(path) is null)
                throw new InvalidDataException("所选文件不是可运行的 Java。请检测或自动安装。");
            var load = await _store.LoadAsync();
            if (load.Warning is not null) throw new InvalidDataException(load.Warning);
            await _store.SaveAsync(load.Settings with { JavaPath = path });
            // Writes the normalized path back so the field matches what was stored.
            JavaPath = path;
            StatusMessage = path.Length == 0 ? "已保存：自动选择兼容 Java。" : "Java 路径已保存，无需再点击底部保存。";
        }
        catch (Exception ex)
        {
            StatusMessage = "Java 设置未保存：" + ex.Message;
            _logger.LogWarning(ex, "Save Java selection failed.");
        }
    }

    [RelayCommand]
    private Task InstallJavaAsync() => ResolveJavaSelectionAsync(true);

    /// <summary>
    /// Serves both install (true) and detect (false). It returns silently when Java work is already
    /// running or no resolver was provided.
    /// </summary>
    private async Task ResolveJavaSelectionAsync(bool install)
    {
        if (IsJavaWorking || JavaResolver is null) return;
        IsJavaWorking = true;
        try
        {
            // Progress<T> posts reports to the synchronization context captured here, so resolver
            // updates reach StatusMessage on the creating thread.
            var progress = new Progress<string>(s => StatusMessage = s);
            StatusMessage = install ? "正在准备适配当前游戏的 Java…" : "正在检测兼容的本机 Java…";
            JavaPath = await JavaResolver(install, progress, CancellationToken.None);
            // SaveJavaAsync validates the resolved path and catches its own errors, so a rejected
            // path ends up in StatusMessage rather than in the catch below.
            await SaveJavaAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            _logger.LogWarning(ex, "Java detection/installation failed.");
        }
        finally { IsJavaWorking = false; }
    }

    public SettingsViewModel(
        JsonSettingsStore store,
        LauncherSettings settings,
        ThemeService theme,
        IDesktopService desktop,
        ILogger logger,
        string? warning) : base("设置", "运行环境、外观与本地配置")
    {
        _store = store;
        _theme = theme;
        _desktop = desktop;
        _logger = logger;
        // Apply also sets SelectedTheme, which previews that theme immediately. Only afterwards is
        // the status replaced by any load warning and the handler subscribed.
        Apply(settings);
        StatusMessage = warning ?? "配置保存在当前 Windows 用户目录。";
        _theme.Changed += (_, _) =>
        {
            // Keeps the picker in step when the theme changes elsewhere; First throws if the
            // current theme has no option.
            var match = Themes.First(x => x.Value == _theme.Current);
            if (SelectedTheme != match) SelectedTheme = match;
        };
    }

    public string DataDirectory => _store.DataDirectory;
    /// <summary>
    /// Awaited before a new game directory is written, both from SaveAsync and
    /// UseExistingGameDirectoryAsync.
    /// </summary>
    public Func<Task>? BeforeGameDirectoryChange { get; set; }

    [ObservableProperty] private string gameDirectory = "";
    [ObservableProperty] private string javaPath = "";
    [ObservableProperty] private bool addCommunityServerAfterInstall;
    [ObservableProperty] private int memoryMiB;
    [ObservableProperty] private int windowWidth;
    [ObservableProperty] private int windowHeight;
    [ObservableProperty] private int downloadConcurrency;
    [ObservableProperty] private string jvmArguments = "";
    [ObservableProperty] private string statusMessage = "";

    partial void OnAutoMemoryChanged(bool value)
    {
        // Turning auto on with an out-of-range manual value resets it, e.g. 100 becomes 4096.
        // During Apply, MemoryMiB is later overwritten with the loaded value.
        if (value && MemoryMiB is < 512 or > 65536)
            MemoryMiB = 4096;
        OnPropertyChanged(nameof(CanEditMemory));
        OnPropertyChanged(nameof(AutoMemoryHint));
    }

    partial void OnSelectedThemeChanged(ThemeOption value)
    {
        // Preview immediately while the user explores themes. Persistence still
        // happens only when they save the settings page.
        if (value is not null) _theme.Apply(value.Value);
    }

    /// <summary>
    /// Writes a static flag, so the change applies beyond this view model as soon as the toggle
    /// moves.
    /// </summary>
    partial void OnEnableAnimationsChanged(bool value) => MotionSettings.UserEnabled = value;

    private void Apply(LauncherSettings value)
    {
        // AutoMemory is set before MemoryMiB so any reset from OnAutoMemoryChanged is replaced by
        // the loaded value.
        AutoMemory = value.AutoMemory;
        UpdateChannel = value.UpdateChannel;
        SelectedTheme = Themes.First(x => x.Value == value.Theme);
        EnableAnimations = value.EnableAnimations;
        AddCommunityServerAfterInstall = value.AddCommunityServerAfterInstall;
        GameDirectory = value.GameDirectory;
        JavaPath = value.JavaPath;
        MemoryMiB = value.MemoryMiB;
        WindowWidth = value.WindowWidth;
        WindowHeight = value.WindowHeight;
        DownloadConcurrency = value.DownloadConcurrency;
        JvmArguments = value.JvmArguments;
    }

    /// <summary>
    /// The text fields are trimmed. SelectedTheme must be non-null here, which Apply guarantees
    /// unless something clears it later.
    /// </summary>
    public LauncherSettings Snapshot() => new()
    {
        AutoMemory = AutoMemory,
        UpdateChannel = UpdateChannel,
        Theme = SelectedTheme.Value,
        EnableAnimations = EnableAnimations,
        GameDirectory = GameDirectory.Trim(),
        JavaPath = JavaPath.Trim(),
        MemoryMiB = MemoryMiB,
        WindowWidth = WindowWidth,
        WindowHeight = WindowHeight,
        DownloadConcurrency = DownloadConcurrency,
        JvmArguments = JvmArguments.Trim(),
        AddCommunityServerAfterInstall = AddCommunityServerAfterInstall
    };

    /// <summary>
    /// Exceptions are not caught here; they reach the caller. A relative directory is resolved
    /// against the process's current directory by Path.GetFullPath.
    /// </summary>
    public async Task UseExistingGameDirectoryAsync(string directory)
    {
        // The settings are loaded before the hook runs. The save then writes that loaded state
        // with only the directory replaced; as in the memory save, a load warning stops the write.
        var current = await _store.LoadAsync();
        if (current.Warning is not null) throw new InvalidDataException(current.Warning);
        // Because it runs after the warning check, the hook is skipped when loading fails.
        if (BeforeGameDirectoryChange is not null) await BeforeGameDirectoryChange();
        await _store.SaveAsync(current.Settings with { GameDirectory = Path.GetFullPath(directory) });
        GameDirectory = Path.GetFullPath(directory);
        StatusMessage = "已保存引用的游戏目录；原有文件保留。";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            var next = Snapshot();
            // Validation runs before anything is loaded or saved, so invalid input never triggers
            // the directory hook.
            next.Validate();
            var current = await _store.LoadAsync();
            // The hook runs only when the directory differs from the stored one, compared without
            // regard to case.
            if (!string.Equals(current.Settings.GameDirectory, next.GameDirectory, StringComparison.OrdinalIgnoreCase)
                && BeforeGameDirectoryChange is not null)
                await BeforeGameDirectoryChange();
            await _store.SaveAsync(next);
            StatusMessage = "设置已保存。";
            _logger.LogInformation("Launcher settings saved.");
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            StatusMessage = ex.Message;
            _logger.LogError(ex, "Settings save failed.");
        }
    }

    [RelayCommand]
    private void Reset()
    {
        // Only the fields are reset; nothing is persisted until Save runs.
        Apply(new LauncherSettings());
        StatusMessage = "已恢复默认选项，点击保存后生效。";
    }

    [RelayCommand]
    private void BrowseGameDirectory()
    {
        // The current directory seeds the dialog, and a null result (cancelled) leaves the field
        // unchanged.
        var path = _desktop.ChooseDirectory(GameDirectory);
        if (path is not null) GameDirectory = path;
    }

    [RelayCommand]
    private void BrowseJava()
    {
        var path = _desktop.ChooseJavaExecutable();
        if (path is not null) JavaPath = path;
    }

    [RelayCommand]
    private async Task DetectJavaAsync()
    {
        if (JavaResolver is not null)
        {
            await ResolveJavaSelectionAsync(false);
            return;
        }
        // Without a resolver, only look for a runnable runtime; never install
        // from this fallback path.
        var candidates = new List<string>();
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(javaHome)) candidates.Add(Path.Combine(javaHome, "bin", "javaw.exe"));
        foreach (var item in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            if (!string.IsNullOrWhiteSpace(item)) candidates.Add(Path.Combine(item.Trim('"'), "java.exe"));

        // Duplicates are dropped ignoring case while first-seen order is kept, so a JAVA_HOME
        // candidate is probed before PATH entries and the first runnable one wins.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var major = await MinecraftGameService.GetJavaMajorAsync(candidate);
            if (major is null) continue;
            JavaPath = candidate;
            await SaveJavaAsync();
            // SaveJavaAsync reports failure only through StatusMessage, so its prefix is checked
            // and its error message is kept.
            if (StatusMessage.StartsWith("Java 设置未保存", StringComparison.Ordinal)) return;
            StatusMessage = $"检测到 Java {major} 并保存：{candidate}。启动时会检查与所选版本是否兼容。";
            return;
        }

        // Reached when there are no candidates or none of them reports a Java version.
        StatusMessage = "没有在 JAVA_HOME 或 PATH 中找到可运行的 Java；安装游戏时可下载 Mojang 运行时。";
    }

    [RelayCommand]
    private void OpenLogs()
    {
        // The logs folder is expected under the store's data directory; any failure to open it is
        // shown and logged.
        try { _desktop.OpenDirectory(Path.Combine(_store.DataDirectory, "logs")); }
        catch (Exception ex) { StatusMessage = "无法打开日志目录：" + ex.Message; _logger.LogError(ex, "Open logs failed."); }
    }
}
