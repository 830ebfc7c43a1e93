/*
 * Drives the launcher's home page by turning account, version and launch state from the session,
 * settings and game service into status lines and button text. Changes to the session, its account
 * list or the game directory setting all go through UpdateState, which raises change notifications
 * for every derived property and refreshes placeholder status text. The primary command sends the
 * user to accounts, downloads or instances until a launch is possible, then runs LaunchAsync.
 * LaunchAsync keeps IsRunning true for the whole game run and writes progress and the exit result
 * into LaunchStatus.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririRo.App.Models;
using BririRo.App.Helpers;
using BririRo.App.Services;

namespace BririRo.App.ViewModels;

public partial class HomeViewModel : PageViewModel
{
    private readonly NavigationService _navigation;
    private readonly LauncherSession _session;
    private readonly SettingsViewModel _settings;
    private readonly MinecraftGameService _game;
    private readonly IDesktopService _desktop;
    private readonly TorsavexCommunityService _community;
    /// <summary>
    /// Cycled by NextBackground, so _backgroundIndex stays within 0..Length-1 because it only
    /// changes through the modulo step.
    /// </summary>
    private static readonly (string File, string Caption)[] Backgrounds =
    [
        ("Server-Morning.jpg", "世界里的一个清晨"),
        ("Server-Crystal.jpg", "水晶塔"),
        ("Server-Night.jpg", "夜色里的建筑")
    ];
    private int _backgroundIndex;
    [ObservableProperty] private string serverStatus = "尚未查询服务器状态";
    [ObservableProperty] private string communityNotice = "官网公告加载中…";
    [ObservableProperty] private string launchStatus = "需要先创建离线账户。";
    [ObservableProperty] private bool isRunning;
    [ObservableProperty] private bool joinCommunityServer = true;

    public HomeViewModel(NavigationService navigation, LauncherSession session, SettingsViewModel settings, MinecraftGameService game, IDesktopService desktop, TorsavexCommunityService community) : base("首页", "选择版本，开始游戏。")
    {
        _navigation = navigation;
        _session = session;
        _settings = settings;
        _game = game;
        _desktop = desktop;
        _community = community;
        // Any session property change re-notifies everything, because most derived properties read
        // from the session directly.
        session.PropertyChanged += (_, _) => UpdateState();
        session.Accounts.CollectionChanged += (_, _) => UpdateState();
        // Only the game directory matters here, since the installed version list is read from the
        // settings snapshot.
        settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.GameDirectory))
                UpdateState();
        };
        // Sets the initial LaunchStatus placeholder and bindings to match the state at
        // construction.
        UpdateState();
    }

    public string HeroBackground => "pack://application:,,,/BririRo.App;component/Resources/Images/" + Backgrounds[_backgroundIndex].File;
    public string HeroCaption => "TORSAVEX 实拍 · " + Backgrounds[_backgroundIndex].Caption;
    [RelayCommand]
    private void NextBackground()
    {
        // With three backgrounds, index 2 wraps to (2 + 1) % 3 = 0; both hero properties are
        // computed from the index, so they must be re-announced.
        _backgroundIndex = (_backgroundIndex + 1) % Backgrounds.Length;
        OnPropertyChanged(nameof(HeroBackground));
        OnPropertyChanged(nameof(HeroCaption));
    }
    public bool CanUsePrimary => !IsRunning;
    public string PlayerName => _session.SelectedAccount?.PlayerName ?? "未登录";
    public string AccountStatus => _session.SelectedAccount is null ? "请先添加离线账户" : "本地离线账户";
    public string SelectedVersion => _session.SelectedVersionId ?? "尚未安装游戏版本";
    /// <summary>
    /// Each read rescans the installed versions through the game service; nothing is cached.
    /// </summary>
    public IReadOnlyList<string> InstalledVersions => SafeInstalledVersions();
    public string? SelectedGameVersion
    {
        get => _session.SelectedVersionId;
        set
        {
            // Null and re-selecting the current id are ignored; the save is started without being
            // awaited, and its failures are handled inside SelectGameVersionAsync.
            if (value is not null && value != _session.SelectedVersionId)
                _ = SelectGameVersionAsync(value);
        }
    }

    private async Task SelectGameVersionAsync(string id)
    {
        // Rechecked because a launch may have started or the version may have been removed since
        // the binding pushed the value.
        if (IsRunning || !SafeInstalledVersions().Contains(id)) return;
        try { await _session.SelectVersionAsync(id); }
        catch (Exception ex) { LaunchStatus = "保存版本失败：" + PlayerError.Describe(ex); OnPropertyChanged(nameof(SelectedGameVersion)); }
    }
    public bool HasNoAccount => _session.Accounts.Count == 0;
    public bool HasNoVersion => _session.SelectedVersionId is null;
    public int InstalledCount => SafeInstalledVersions().Count;
    public string WelcomeLine => _session.SelectedAccount is null ? "欢迎使用 BririRo" : $"欢迎回来，{_session.SelectedAccount.PlayerName}";
    /// <summary>
    /// Branch order matters: launch-phase status prefixes win over account and version checks, so a
    /// failure status keeps showing the retry text until a new launch replaces it; only the
    /// Java-install branch also requires IsRunning.
    /// </summary>
    public string LaunchButtonText => IsRunning && LaunchStatus.StartsWith("安装 Java", StringComparison.Ordinal) ? "正在安装 Java…"
        : LaunchStatus.StartsWith("检测", StringComparison.Ordinal) ? "检测 Java"
        : LaunchStatus.StartsWith("启动中", StringComparison.Ordinal) ? "启动中"
        : LaunchStatus.StartsWith("游戏运行中", StringComparison.Ordinal) ? "游戏运行中"
        : LaunchStatus.StartsWith("启动失败", StringComparison.Ordinal) ? "重试启动"
        : _session.SelectedAccount is null ? "创建玩家   →"
        : HasNoVersion ? "安装游戏   →"
        : CanLaunch ? (JoinCommunityServer ? "启动并尝试加入  →" : "启动游戏   →")
        : "检查游戏版本   →";
    /// <summary>
    /// The selected id must also be among the versions found in the current game directory, so an
    /// id whose files are gone makes this false.
    /// </summary>
    public bool CanLaunch => !IsRunning
                             && _session.SelectedAccount is not null
                             && _session.SelectedVersionId is not null
                             && SafeInstalledVersions().Contains(_session.SelectedVersionId);
    /// <summary>
    /// Path, I/O and access errors yield an empty list, so a bad game directory disables launching
    /// instead of throwing from a binding getter.
    /// </summary>
    private IReadOnlyList<string> SafeInstalledVersions() { try { return _game.GetInstalledVersionIds(_settings.Snapshot()); } catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return []; } }
    /// <summary>
    /// LaunchButtonText depends on LaunchStatus, IsRunning and JoinCommunityServer, so each of
    /// these hooks re-announces it.
    /// </summary>
    partial void OnLaunchStatusChanged(string value) => OnPropertyChanged(nameof(LaunchButtonText));
    partial void OnIsRunningChanged(bool value) { OnPropertyChanged(nameof(CanLaunch)); OnPropertyChanged(nameof(CanUsePrimary)); OnPropertyChanged(nameof(LaunchButtonText)); }
    partial void OnJoinCommunityServerChanged(bool value) => OnPropertyChanged(nameof(LaunchButtonText));
    private void UpdateState()
    {
        OnPropertyChanged(nameof(PlayerName));
        OnPropertyChanged(nameof(AccountStatus));
        OnPropertyChanged(nameof(SelectedVersion));
        OnPropertyChanged(nameof(HasNoAccount));
        OnPropertyChanged(nameof(HasNoVersion));
        OnPropertyChanged(nameof(InstalledCount));
        OnPropertyChanged(nameof(WelcomeLine));
        OnPropertyChanged(nameof(CanLaunch));
        OnPropertyChanged(nameof(LaunchButtonText));
        OnPropertyChanged(nameof(InstalledVersions));
        OnPropertyChanged(nameof(SelectedGameVersion));
        // Only placeholder statuses starting with "需要", "准备启动" or the unavailable-version line
        // are recomputed. Messages from a launch, such as an exit code or a failure, stay until a
        // new launch replaces them.
        if (!IsRunning && (LaunchStatus.StartsWith("需要", StringComparison.Ordinal) || LaunchStatus is "准备启动" or "所选版本文件不可用，请在版本管理中检查。"))
            LaunchStatus = _session.SelectedAccount is null ? "需要先创建离线账户。"
                : _session.SelectedVersionId is null ? "需要先安装游戏版本。"
                : CanLaunch ? "准备启动" : "所选版本文件不可用，请在版本管理中检查。";
    }

    [RelayCommand]
    private async Task LaunchAsync()
    {
        // Guarded because the command can run without going through PrimaryAsync.
        if (!CanLaunch) return;
        // Set before awaiting, so the primary button disables and progress reports are accepted
        // during the run.
        IsRunning = true;
        try
        {
            // Progress<T> posts each report to the UI context it was created on, so LaunchStatus
            // is set on the UI thread. A report still queued when the launch ended is dropped so it
            // cannot overwrite the exit status.
            var progress = new Progress<string>(value => { if (IsRunning) LaunchStatus = value; });
            // The result is handled as the game's exit code, where 0 means a normal exit; settings
            // are the per-version effective values built from a fresh settings snapshot.
            var code = await _game.LaunchAsync(_session.SelectedVersionId!, _session.SelectedAccount!, _session.GetEffectiveSettings(_session.SelectedVersionId!, _settings.Snapshot()), progress, CancellationToken.None, JoinCommunityServer);
            LaunchStatus = code == 0 ? "游戏已退出。" : $"游戏退出，代码 {code}。请查看启动器日志。";
        }
        catch (Exception ex) { LaunchStatus = "启动失败：" + PlayerError.Describe(ex); }
        finally { IsRunning = false; }
    }
    [RelayCommand]
    private async Task PrimaryAsync()
    {
        // The routing follows the same order as the LaunchButtonText labels, so the button always
        // does what its text says.
        if (IsRunning) return;
        if (_session.SelectedAccount is null) { _navigation.Navigate(PageId.Accounts); return; }
        if (HasNoVersion) { _navigation.Navigate(PageId.Download); return; }
        if (!CanLaunch) { _navigation.Navigate(PageId.Instances); return; }
        await LaunchAsync();
    }
    /// <summary>
    /// Maintenance is nullable, and only an explicit true puts the maintenance message in front of
    /// the announcement.
    /// </summary>
    [RelayCommand] private async Task RefreshCommunityAsync() { ServerStatus = "正在查询服务器…"; var snapshot = await _community.GetAsync(); ServerStatus = snapshot.Status; CommunityNotice = snapshot.Maintenance == true ? snapshot.MaintenanceMessage + " · " + snapshot.Announcement : snapshot.Announcement; }
    [RelayCommand] private void OpenCommunity() => _navigation.OpenWebsite();
    [RelayCommand] private void OpenCommunityPage(string? page) => _navigation.OpenWebsite(page);
    /// <summary>
    /// The clipboard can throw COMException while another process holds it; the address is then
    /// shown in the status line instead.
    /// </summary>
    [RelayCommand] private void CopyAddress() { try { System.Windows.Clipboard.SetText(TorsavexCommunityService.Address); ServerStatus = "已复制 " + TorsavexCommunityService.Address; } catch (System.Runtime.InteropServices.COMException) { ServerStatus = "剪贴板正忙，地址：" + TorsavexCommunityService.Address; } }
    [RelayCommand] private void OpenAccounts() => _navigation.Navigate(PageId.Accounts);
    [RelayCommand] private void OpenDownloads() => _navigation.Navigate(PageId.Download);
    [RelayCommand] private void OpenInstances() => _navigation.Navigate(PageId.Instances);
    [RelayCommand] private void OpenWebsite() => _navigation.OpenWebsite();
}
