/*
 * Lets the user pick a Minecraft version and loader kind, fetch compatible loader versions, and
 * install one. Loading asks the service for versions matching the kind, Minecraft version and game
 * directory, fills Versions and preselects the first entry. Installing asks the user to confirm,
 * runs the service install on a worker thread and selects the resulting version. Both operations
 * set IsBusy and share one cancellation source in _operation, which Cancel signals.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririRo.App.Services;

namespace BririRo.App.ViewModels;

public partial class LoaderInstallViewModel : ObservableObject
{
    private readonly ModLoaderService _service;
    private readonly SettingsViewModel _settings;
    private readonly LauncherSession _session;
    private readonly IDesktopService _desktop;
    /// <summary>
    /// Non-null only while a load or install runs; each operation's finally block disposes and
    /// clears it.
    /// </summary>
    private CancellationTokenSource? _operation;
    [ObservableProperty] public partial string MinecraftVersion { get; set; }
    [ObservableProperty] public partial string SelectedKind { get; set; }
    [ObservableProperty] public partial LoaderVersion? SelectedVersion { get; set; }
    [ObservableProperty] public partial string Status { get; set; }
    [ObservableProperty] public partial string ProgressText { get; set; }
    [ObservableProperty]
    public partial bool IsBusy { get; set; }
    [ObservableProperty]
    public partial bool IsBlocked { get; set; }

    public LoaderInstallViewModel(ModLoaderService service, SettingsViewModel settings, LauncherSession session, IDesktopService desktop)
    {
        _service=service; _settings=settings; _session=session; _desktop=desktop;
        Kinds=["fabric","forge","neoforge","quilt"]; Versions=[];
        MinecraftVersion=""; SelectedKind="fabric"; Status="选择 Minecraft 版本，再获取兼容的加载器。"; ProgressText="";
    }

    /// <summary>
    /// Optional outside gate checked before installing; when null, nothing blocks the install.
    /// </summary>
    public Func<bool>? CanStart { get; init; }
    public string[] Kinds { get; }
    public ObservableCollection<LoaderVersion> Versions { get; }
    /// <summary>
    /// The listed loaders were fetched for the old Minecraft version, so they are dropped and the
    /// load command's availability is re-evaluated.
    /// </summary>
    partial void OnMinecraftVersionChanged(string value) { Versions.Clear(); SelectedVersion=null; OnPropertyChanged(nameof(CanLoad)); LoadVersionsCommand.NotifyCanExecuteChanged(); }
    partial void OnSelectedKindChanged(string value) { Versions.Clear(); SelectedVersion=null; Status="点击获取兼容版本。"; }
    partial void OnSelectedVersionChanged(LoaderVersion? value) => OnPropertyChanged(nameof(CanInstall));
    /// <summary>
    /// CanInstall, CanEdit and CanLoad are computed, so their change notifications must be raised
    /// by hand here and in the handler below.
    /// </summary>
    partial void OnIsBusyChanged(bool value) { OnPropertyChanged(nameof(CanInstall)); OnPropertyChanged(nameof(CanEdit)); OnPropertyChanged(nameof(CanLoad)); LoadVersionsCommand.NotifyCanExecuteChanged(); }
    partial void OnIsBlockedChanged(bool value) { OnPropertyChanged(nameof(CanInstall)); OnPropertyChanged(nameof(CanEdit)); OnPropertyChanged(nameof(CanLoad)); LoadVersionsCommand.NotifyCanExecuteChanged(); }
    public bool CanInstall => CanEdit && SelectedVersion is not null;
    public bool CanEdit => !IsBusy && !IsBlocked;
    public bool CanLoad => CanEdit && !string.IsNullOrWhiteSpace(MinecraftVersion);

    [RelayCommand(CanExecute=nameof(CanLoad))]
    private async Task LoadVersionsAsync()
    {
        if (IsBusy || string.IsNullOrWhiteSpace(MinecraftVersion)) { return; }
        IsBusy=true; _operation=new CancellationTokenSource(); Status="正在查询官方加载器清单…";
        try
        {
            var result=await _service.GetVersionsAsync(SelectedKind, MinecraftVersion, _settings.GameDirectory, _operation.Token);
            Versions.Clear(); foreach(var v in result){ Versions.Add(v); }
            // Yields null when the list is empty, which keeps CanInstall false.
            SelectedVersion=Versions.FirstOrDefault();
            Status=result.Length==0 ? "此 Minecraft 版本没有可安装的该类加载器。" : $"找到 {result.Length} 个兼容版本。";
        }
        catch(OperationCanceledException){ Status="查询已取消。"; }
        catch(Exception exception){ Status="获取失败："+exception.Message; }
        finally{ _operation.Dispose(); _operation=null; IsBusy=false; }
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        if (!CanInstall) { return; }
        if (CanStart?.Invoke()==false) { Status="请先等待游戏、下载或 Java 安装任务结束。"; return; }
        // Copied before the confirmation so the install uses exactly the values shown in the
        // dialog.
        var minecraft=MinecraftVersion; var kind=SelectedKind; var loader=SelectedVersion!.Name;
        if (!_desktop.Confirm("安装模组加载器", $"Minecraft {minecraft} · {kind} {loader}\n\n将检查原版与依赖，新版本使用独立实例，已有版本保留原设置。原存档和配置不移动。Forge / NeoForge 将运行官方 Java 安装器，可能打开项目支持页面。", "安装加载器")) { return; }
        // The settings snapshot is taken once and used for both the install and the instance
        // preferences below.
        IsBusy=true; _operation=new CancellationTokenSource(); var config=_settings.Snapshot();
        try
        {
            // Progress<T> created here posts its callbacks back to the captured synchronization
            // context, so Status and ProgressText can be set from the worker thread.
            var status=new Progress<string>(s=>Status=s);
            // Byte counts are divided by 1048576 to show MiB, e.g. 5242880 completed bytes shows
            // as 5.0.
            var progress=new Progress<GameInstallStatus>(p=>ProgressText=$"{p.CompletedFiles}/{p.TotalFiles} 文件 · {p.CompletedBytes/1048576d:F1}/{p.TotalBytes/1048576d:F1} MiB · {p.BytesPerSecond/1048576d:F2} MiB/s");
            var result=await Task.Run(()=>_service.InstallAsync(kind,minecraft,loader,config,status,progress,_operation.Token));
            var id=result.VersionId;
            // Only a newly created version is switched to an isolated instance; an existing
            // version keeps its stored preferences.
            if(result.IsNew) await _session.SetInstancePreferencesAsync(id,_session.GetInstancePreferences(id,config.GameDirectory)with{Isolated=true},config.GameDirectory);
            await _session.SelectVersionAsync(id);
            Status="安装完成并选中 "+id+"。可在模组分类安装兼容内容。"+(kind=="quilt"?"Quilt Loader 不自动附带 API，请按模组实际依赖选择安装。":"");
        }
        catch(OperationCanceledException){ Status="安装已取消，原有游戏与存档保留。可重新安装以检查缺失文件。"; }
        catch(Exception exception){ Status="安装未完成："+exception.Message; }
        finally{ _operation.Dispose(); _operation=null; IsBusy=false; }
    }

    [RelayCommand]
    private void Cancel() { if (_operation is not null){ Status="正在取消，等待当前安装器安全退出…"; _operation.Cancel(); } }
}
