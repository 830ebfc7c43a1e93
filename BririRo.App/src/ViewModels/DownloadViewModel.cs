/*
 * Runs the game download page: it fetches the version manifest once, rebuilds the bound Versions
 * list from it whenever the filter or search text changes, and runs one install at a time with
 * progress, cancellation and retry. The category command switches between this version list and
 * the content browser. CanInstall combines the selected version, the local install flag and the
 * loader view model's busy flag. Changes to the selected version and to the install flag are
 * pushed to the loader so the two panels do not act at once.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririRo.App.Models;
using BririRo.App.Services;
using BririRo.Core.Models;

namespace BririRo.App.ViewModels;

public partial class DownloadViewModel : PageViewModel
{
    /// <summary>
    /// Assigned only through the init accessor of Loader, so an object initializer must set it
    /// before use.
    /// </summary>
    private LoaderInstallViewModel _loader = null!;
    private readonly MinecraftGameService _game;
    private readonly LauncherSession _session;
    private readonly SettingsViewModel _settings;
    private readonly IDesktopService _desktop;
    private readonly NavigationService _navigation;
    /// <summary>
    /// Non-null only while an install runs: InstallAsync creates it and disposes and clears it in
    /// its finally block, and CancelInstall reads it.
    /// </summary>
    private CancellationTokenSource? _installCancellation;
    public ContentBrowserViewModel Content { get; set; } = null!;
    public LoaderInstallViewModel Loader
    {
        get => _loader;
        init
        {
            _loader = value;
            // Re-raises CanInstall whenever the loader's busy state flips, so the install button
            // tracks loader work too; the handler is never detached.
            if (value is not null) value.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(LoaderInstallViewModel.IsBusy)) OnPropertyChanged(nameof(CanInstall)); };
        }
    }
    public Visibility VanillaVisibility => SelectedCategory == "minecraft" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ContentVisibility => SelectedCategory == "minecraft" ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Unknown kinds are ignored, and the content browser is only told the kind for the three
    /// non-vanilla categories.
    /// </summary>
    [RelayCommand] private void SelectCategory(string kind) { if (kind is not ("minecraft" or "mod" or "shader" or "resourcepack")) return; SelectedCategory = kind; if (kind != "minecraft") Content?.SetKind(kind); }

    [ObservableProperty] private string selectedCategory = "minecraft";
    public ObservableCollection<MinecraftVersion> Versions { get; } = [];
    public string[] Filters { get; } = ["正式版", "快照版", "远古版本"];
    [ObservableProperty] private string selectedFilter = "正式版";
    [ObservableProperty] private string searchText = "";
    /// <summary>
    /// Full manifest from the last successful load; Filter derives Versions from it and never
    /// changes it.
    /// </summary>
    private IReadOnlyList<MinecraftVersion> _all = [];
    [ObservableProperty] private MinecraftVersion? selectedVersion;
    [ObservableProperty] private string statusMessage = "下载来源：BMCLAPI，失败时自动回退 Mojang 官方源。";
    [ObservableProperty] private string progressText = "没有正在进行的下载。";
    [ObservableProperty] private double progressPercent;
    [ObservableProperty] private bool isInstalling;
    [ObservableProperty] private bool addServerThisInstall;
    [ObservableProperty] private bool isProgressIndeterminate;
    [ObservableProperty] private string installPhase = "等待任务";
    [ObservableProperty] private bool canRetry;

    public DownloadViewModel(MinecraftGameService game, LauncherSession session, SettingsViewModel settings,
        IDesktopService desktop, NavigationService navigation) : base("下载游戏", "Minecraft 版本与安装任务")
    {
        _game = game; _session = session; _settings = settings; _desktop = desktop; _navigation = navigation;
        AddServerThisInstall = settings.AddCommunityServerAfterInstall;
        // Not awaited; LoadVersionsAsync catches every exception itself and reports through
        // StatusMessage.
        _ = LoadVersionsAsync();
    }

    private void Filter()
    {
        // Any filter other than the first two maps to OldBeta, but the third filter is handled
        // separately below with both old types, so this value only matters for releases and
        // snapshots.
        var type = SelectedFilter switch { "正式版" => MinecraftVersionType.Release, "快照版" => MinecraftVersionType.Snapshot, _ => MinecraftVersionType.OldBeta };
        // An empty search text matches every id; the result is capped at 250 entries.
        var filtered = _all.Where(v => (SelectedFilter == "远古版本" ? v.Type is MinecraftVersionType.OldAlpha or MinecraftVersionType.OldBeta : v.Type == type) &&
            v.Id.Contains(SearchText, StringComparison.OrdinalIgnoreCase)).Take(250);
        HashSet<string> installed;
        // Installed ids are read fresh on every filter; on path or access errors the set stays
        // empty and every version shows as not installed.
        try { installed = _game.GetInstalledVersionIds(_settings.Snapshot()).ToHashSet(StringComparer.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            installed = new(StringComparer.OrdinalIgnoreCase);
        }
        Versions.Clear();
        // The with expression adds a copy carrying the installed flag, leaving the entries in _all
        // unchanged.
        foreach (var version in filtered) Versions.Add(version with { IsInstalled = installed.Contains(version.Id) });
    }

    [RelayCommand]
    private async Task LoadVersionsAsync()
    {
        try
        {
            StatusMessage = "正在获取真实版本清单…";
            _all = await _game.GetVersionsAsync();
            Filter();
            StatusMessage = $"已获取 {_all.Count} 个版本。下载源：BMCLAPI / Mojang 官方。";
        }
        catch (Exception ex)
        {
            StatusMessage = "无法获取在线版本清单。已安装游戏仍可在“版本管理”中启动。" + Helpers.PlayerError.Describe(ex);
        }
    }

    [RelayCommand] private void OpenInstances() => _navigation.Navigate(PageId.Instances);

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Commands can fire while an install or loader task runs, so this repeats the CanInstall
        // check.
        if (!CanInstall || SelectedVersion is not { } version)
        {
            return;
        }
        _installCancellation = new CancellationTokenSource();
        IsInstalling = true;
        CanRetry = false;
        ProgressPercent = 0;
        IsProgressIndeterminate = true;
        InstallPhase = "准备安装";
        ProgressText = $"正在准备 {version.Id}，请稍候…";
        try
        {
            // Created on the UI thread, so Progress posts each report back to it and the bound
            // properties can be set directly.
            var progress = new Progress<GameInstallStatus>(p =>
            {
                // Reports that arrive after the finally block has run are dropped so they cannot
                // overwrite the final status.
                if (!IsInstalling) return;
                IsProgressIndeterminate = p.TotalBytes <= 0 && p.TotalFiles <= 0;
                InstallPhase = ClassifyPhase(p);
                ProgressPercent = p.Percent;
                // Bytes are shown in MiB, e.g. 52428800 completed of 104857600 total gives
                // "50.0/100.0 MiB".
                ProgressText = IsProgressIndeterminate ? "正在获取元数据并分析所需文件…" :
                    $"{p.CompletedFiles}/{p.TotalFiles} 文件 · {p.CompletedBytes / 1048576.0:F1}/{p.TotalBytes / 1048576.0:F1} MiB · " +
                    $"{p.BytesPerSecond / 1048576.0:F1} MiB/s · {p.Message}";
            });
            // The page checkbox overrides the stored setting for this install only.
            var config = _settings.Snapshot() with { AddCommunityServerAfterInstall = AddServerThisInstall };
            var cancellation = _installCancellation.Token;
            // Task.Run keeps the install work off the UI thread; the same token reaches both the
            // task and the install.
            await Task.Run(() => _game.InstallAsync(version.Id, config, progress, cancellation), cancellation);
            // The version is selected in the session only after the install finished without an
            // exception.
            await _session.SelectVersionAsync(version.Id);
            IsProgressIndeterminate = false;
            InstallPhase = "安装完成";
            ProgressPercent = 100;
            ProgressText = "安装完成 · 文件已验证";
            StatusMessage = $"{version.Id} 已安装并选中。{_game.LastServerPresetStatus}";
            // Refreshes the list so the new version shows as installed.
            Filter();
        }
        catch (OperationCanceledException)
        {
            InstallPhase = "已取消";
            ProgressText = "下载已取消，已下载文件保留。";
            StatusMessage = "下载已取消；再次安装将检查已有文件并继续。";
            CanRetry = true;
        }
        catch (Exception ex)
        {
            InstallPhase = "安装失败";
            ProgressText = "下载失败。";
            StatusMessage = $"安装失败：{Helpers.PlayerError.Describe(ex)}";
            CanRetry = true;
        }
        finally
        {
            IsProgressIndeterminate = false;
            // The source is cleared before IsInstalling turns false, because that change
            // re-enables CanInstall and a new install may create a fresh source.
            _installCancellation.Dispose();
            _installCancellation = null;
            IsInstalling = false;
        }
    }

    [RelayCommand]
    private Task RetryAsync() => CanRetry ? InstallAsync() : Task.CompletedTask;

    /// <summary>
    /// The checks run in order and the first match wins: "runtime/bin/java.json" gives the Java
    /// phase, not the resource phase, while "assets/indexes/17.json" gives the resource phase.
    /// </summary>
    private static string ClassifyPhase(GameInstallStatus value)
    {
        if (value.TotalBytes <= 0 && value.TotalFiles <= 0) return "获取版本元数据并分析文件";
        var message = value.Message.ToLowerInvariant();
        if (message.Contains("runtime") || message.Contains("java") || message.Contains("bin/")) return "准备 Java 环境";
        if (message.Contains("asset") || message.Contains("resource") || message.Contains(".ogg") || message.Contains(".json")) return "处理游戏资源";
        if (message.Contains(".jar") || message.Contains("maven") || message.Contains("library")) return "处理客户端和依赖";
        return "检查、下载与验证游戏文件";
    }

    [RelayCommand]
    private void CancelInstall()
    {
        // Read into a local because the field can be set to null when the install ends, also while
        // the dialog is open, so it is compared again after the confirm; a second cancel is
        // skipped once cancellation is already requested.
        var cancellation = _installCancellation;
        if (cancellation is not null && !cancellation.IsCancellationRequested &&
            _desktop.Confirm("取消安装", "停止当前安装任务？已下载的文件会保留，下次可继续检查并安装。", "停止安装") && cancellation == _installCancellation)
        {
            StatusMessage = "正在取消下载…";
            cancellation.Cancel();
        }
    }

    public string? SelectedVersionDetails => SelectedVersion is null ? "选择左侧版本查看详情" :
        $"{SelectedVersion.Id}  ·  {SelectedFilter}  ·  {SelectedVersion.ReleasedAt:yyyy-MM-dd}{(SelectedVersion.IsInstalled ? "  ·  已安装" : "")}";
    /// <summary>
    /// Loader is compared with != true so that a missing loader does not block installs.
    /// </summary>
    public bool CanInstall => SelectedVersion is not null && !IsInstalling && Loader?.IsBusy != true;
    partial void OnSelectedCategoryChanged(string value) { OnPropertyChanged(nameof(VanillaVisibility)); OnPropertyChanged(nameof(ContentVisibility)); }
    partial void OnSelectedFilterChanged(string value) => Filter();
    partial void OnSearchTextChanged(string value) => Filter();
    /// <summary>
    /// The loader only takes the new version while it is idle, so a running loader task keeps its
    /// version.
    /// </summary>
    partial void OnSelectedVersionChanged(MinecraftVersion? value) { OnPropertyChanged(nameof(CanInstall)); OnPropertyChanged(nameof(SelectedVersionDetails)); if (Loader is { IsBusy: false } loader) loader.MinecraftVersion = value?.Id ?? ""; }
    /// <summary>
    /// Blocks the loader for as long as a game install runs.
    /// </summary>
    partial void OnIsInstallingChanged(bool value) { if (Loader is not null) Loader.IsBlocked = value; OnPropertyChanged(nameof(CanInstall)); }
}
