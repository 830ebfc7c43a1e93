/*
 * Imports a modpack archive as a new instance in three steps: inspect it into a plan, find or
 * prepare a compatible installed base version, then import it after the user confirms. The
 * inspected plan in _preview and the token source in _cancel are shared by the commands. IsBusy
 * gates the choose, prepare and import commands, and its change hook refreshes the derived Can*
 * flags. Progress callbacks ignore reports that arrive after IsBusy has been reset.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririRo.App.Services;
using BririRo.Core.Models;
using BririRo.Update;

namespace BririRo.App.ViewModels;

public partial class PackImportViewModel : ObservableObject
{
    private readonly MrpackImportService _service;
    private readonly SettingsViewModel _settings;
    private readonly LauncherSession _session;
    private readonly IDesktopService _desktop;
    /// <summary>
    /// Returns a path, or null when nothing was chosen; null ends ChooseAsync with no state change.
    /// </summary>
    private readonly Func<string?> _chooseFile;
    /// <summary>
    /// Checked before preparing or importing; false blocks both and leaves a status message
    /// instead.
    /// </summary>
    private readonly Func<bool> _canStart;
    /// <summary>
    /// When null, CanPrepareBase stays false, so the prepare command does nothing.
    /// </summary>
    private readonly IPackBaseInstaller? _baseInstaller;
    /// <summary>
    /// Current plan, replaced by ChooseAsync and cleared after a successful import; CheckBaseAsync
    /// compares against it to drop results for an older plan.
    /// </summary>
    private MrpackPlan? _preview;
    /// <summary>
    /// Set only while a choose, prepare or import run is in progress; Cancel signals it.
    /// </summary>
    private CancellationTokenSource? _cancel;

    [ObservableProperty] private string summary =
        "支持 Modrinth MRPack，以及普通 Prism / MultiMC 实例 ZIP。创建独立实例，原有存档与配置保留；自定义补丁与启动脚本不导入。";
    [ObservableProperty] private string status = "选择整合包后预览所需版本与文件。";
    [ObservableProperty] private string progressText = "";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool hasCompatibleBase;
    [ObservableProperty] private bool includeOptional;

    public PackImportViewModel(
        MrpackImportService service,
        SettingsViewModel settings,
        LauncherSession session,
        IDesktopService desktop,
        Func<string?> chooseFile,
        Func<bool> canStart,
        IPackBaseInstaller? baseInstaller = null)
    {
        _service = service;
        _settings = settings;
        _session = session;
        _desktop = desktop;
        _chooseFile = chooseFile;
        _canStart = canStart;
        _baseInstaller = baseInstaller;
    }

    /// <summary>
    /// Importing needs an inspected plan and a base version that CheckBaseAsync found.
    /// </summary>
    public bool CanImport => !IsBusy && _preview is not null && HasCompatibleBase;
    public bool CanChoose => !IsBusy;

    /// <summary>
    /// A null loader means vanilla; any loader outside the four listed disables preparing.
    /// </summary>
    public bool CanPrepareBase =>
        !IsBusy && _preview is not null && _baseInstaller is not null &&
        _preview.Loader is null or "fabric" or "forge" or "neoforge" or "quilt";

    /// <summary>
    /// The Can* members are computed properties, so each IsBusy change must raise their
    /// notifications by hand.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(CanChoose));
        OnPropertyChanged(nameof(CanPrepareBase));
    }

    partial void OnHasCompatibleBaseChanged(bool value) => OnPropertyChanged(nameof(CanImport));

    [RelayCommand]
    private async Task ChooseAsync()
    {
        if (IsBusy) return;
        var path = _chooseFile();
        if (path is null) return;
        IsBusy = true;
        _cancel = new CancellationTokenSource();
        // Clearing the plan first means a failed read leaves nothing importable; _preview is a
        // plain field, so CanImport is raised explicitly below.
        _preview = null;
        HasCompatibleBase = false;
        OnPropertyChanged(nameof(CanImport));
        try
        {
            // The token only stops the task from starting; Inspect itself gets no token, so the
            // next line discards its result if Cancel was pressed meanwhile.
            var plan = await Task.Run(() => MrpackImportService.Inspect(path), _cancel.Token);
            _cancel.Token.ThrowIfCancellationRequested();
            _preview = plan;
            // For example, 10 files with 3 optional give 7 required and 3 optional downloads; the
            // skipped-files line is added only when the count is positive.
            Summary = $"{plan.Name} · {(plan.Format == "prism" ? "Prism / MultiMC" : "MRPack")}\n" +
                      $"Minecraft {plan.Minecraft} · {plan.Loader ?? "原版"} {plan.LoaderVersion}\n" +
                      $"{plan.Files.Count(x => !x.Optional)} 个必选下载、{plan.Files.Count(x => x.Optional)} 个可选下载、{plan.Overrides} 个包内文件" +
                      (plan.SkippedFiles > 0 ? $"\n跳过 {plan.SkippedFiles} 个日志、缓存或启动器配置文件。" : "");
            // Awaited while IsBusy is still true, so controls re-enable only after the base search
            // finishes.
            await CheckBaseAsync();
        }
        catch (OperationCanceledException) { Status = "预览已取消。"; }
        catch (Exception ex) { Status = "无法读取整合包：" + ex.Message; }
        finally
        {
            _cancel.Dispose();
            _cancel = null;
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CheckBaseAsync()
    {
        // Also exposed as a command for rechecking; without a plan it does nothing.
        if (_preview is null) return;
        var plan = _preview;
        try
        {
            var config = _settings.Snapshot();
            // FindParent returns the found version or throws, and the exception message becomes
            // the status.
            var found = await Task.Run(() => _service.FindParent(plan, config));
            // If _preview was replaced or cleared during the wait, this result belongs to an old
            // plan and is dropped.
            if (_preview != plan) return;
            HasCompatibleBase = true;
            Status = $"使用已安装版本：{found}。可创建新的独立实例。";
        }
        catch (Exception ex) 
        {
            if (_preview != plan) return;
            HasCompatibleBase = false;
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task PrepareBaseAsync()
    {
        // The repeated null checks let the compiler treat both fields as non-null below.
        if (!CanPrepareBase || _preview is null || _baseInstaller is null) return;
        if (!_canStart())
        {
            Status = "请先结束游戏、下载或 Java 安装任务。";
            return;
        }
        var plan = _preview;
        // The plan and settings are captured once, so later changes do not affect this run.
        var config = _settings.Snapshot();
        var extra = plan.Loader is "forge" or "neoforge" ? "\nForge / NeoForge 会运行经校验的官方 Java 安装器，可能打开项目支持页面。" : "";
        if (!_desktop.Confirm("准备整合包所需版本",
            $"Minecraft {plan.Minecraft} · {plan.Loader ?? "原版"} {plan.LoaderVersion}\n\n目录：{config.GameDirectory}\n将安装或校验客户端、依赖与资源，复用已下载文件。不会导入包内模组、启动游戏或改动已有存档。{extra}",
            "下载并准备")) return;

        IsBusy = true;
        _cancel = new CancellationTokenSource();
        ProgressText = "";
        try
        {
            // Reports can be delivered after the finally block resets IsBusy; ignoring them keeps
            // the final status from being overwritten.
            var status = new Progress<string>(s => { if (IsBusy) Status = s; });
            var progress = new Progress<GameInstallStatus>(p =>
            {
                if (!IsBusy) return;
                Status = p.Message;
                ProgressText =
                    $"{p.CompletedFiles}/{p.TotalFiles} 文件 · " +
                    $"{p.CompletedBytes / 1048576.0:F1}/{p.TotalBytes / 1048576.0:F1} MiB · " +
                    $"{p.BytesPerSecond / 1048576.0:F2} MiB/s";
            });
            var result = await Task.Run(() => _baseInstaller.PrepareAsync(plan, config, status, progress, _cancel.Token));
            // Only a newly created version is marked isolated; the with expression copies its
            // current preferences and changes only that flag.
            if (result.IsNew) await _session.SetInstancePreferencesAsync(result.VersionId, _session.GetInstancePreferences(result.VersionId, config.GameDirectory) with { Isolated = true }, config.GameDirectory);
            // Rerunning the search updates HasCompatibleBase; the ready message replaces its
            // status only when a base was found.
            await CheckBaseAsync();
            if (HasCompatibleBase) Status = "基础版本已准备好。点击「创建整合包实例」完成导入，不会自动启动游戏。";
        }
        catch (OperationCanceledException) { Status = "准备已取消，已下载文件保留，可再次准备以检查缺失文件。"; }
        catch (Exception ex) { Status = "基础版本未准备完成：" + ex.Message; }
        finally
        {
            _cancel.Dispose();
            _cancel = null;
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!CanImport || _preview is null) return;
        if (!_canStart())
        {
            Status = "请先结束游戏、下载或 Java 安装任务。";
            return;
        }
        var plan = _preview;
        var config = _settings.Snapshot();
        var source = plan.Format == "prism"
            ? "复制包内游戏文件，来源需要由你确认。Java / LWJGL 由 BririRo 匹配；不导入实例脚本、启动器账号或 Java 路径。"
            : "下载源限定 Modrinth 官方 CDN，逐文件校验。";
        if (!_desktop.Confirm("导入整合包",
            $"{plan.Name}\n\n将在 {config.GameDirectory} 下创建新实例，不覆盖现有实例。{source}\n\n包内模组可能包含游戏代码；仅导入你信任的来源。导入后由你选择何时启动游戏。",
            "创建独立实例")) return;

        IsBusy = true;
        _cancel = new CancellationTokenSource();
        try
        {
            var progress = new Progress<UpdateProgress>(p =>
            {
                if (!IsBusy) return;
                Status = p.Stage;
                // During extraction no byte counts are shown, only a fixed note.
                ProgressText = p.Stage.StartsWith("解压", StringComparison.Ordinal)
                    ? "正在处理归档中的游戏文件；原有实例保留。"
                    : $"{p.Bytes / 1048576.0:F1}/{p.Total / 1048576.0:F1} MiB · {p.BytesPerSecond / 1048576.0:F2} MiB/s";
            });
            // IncludeOptional is read when this call starts, so toggling it later has no effect on
            // the run.
            var result = await Task.Run(() => _service.ImportAsync(plan, config, IncludeOptional, progress, _cancel.Token));
            await _session.SetInstancePreferencesAsync(result.VersionId, new InstancePreferences(result.Name, null, null, null, null, null, true), config.GameDirectory);
            // The new version is selected only if the settings still point at the directory used
            // for the import, compared case-insensitively.
            if (string.Equals(_settings.GameDirectory, config.GameDirectory, StringComparison.OrdinalIgnoreCase)) await _session.SelectVersionAsync(result.VersionId);
            Status = $"已导入 {result.Name}，创建 {result.Files} 个文件。可刷新版本列表并启动。";
            ProgressText = result.RunDirectory;
            // Clearing the plan disables CanImport until a pack is chosen again.
            _preview = null;
            HasCompatibleBase = false;
        }
        catch (OperationCanceledException) { Status = "导入已取消，未完成的新实例已清理，原有游戏保留。"; }
        catch (Exception ex) { Status = "导入未完成：" + ex.Message; }
        finally
        {
            _cancel.Dispose();
            _cancel = null;
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Only signals the token; the running command's catch block sets the final status.
        _cancel?.Cancel();
        Status = "正在取消并清理临时文件…";
    }
}
