/*
 * Holds the state of an embedded website page and relays navigation and browser commands to the
 * view through events, keeping URLs within WebsiteNavigationPolicy. Navigate rejects any address
 * the policy cannot embed before it updates Address and raises NavigationRequested. Back, Forward
 * and Reload raise BrowserActionRequested with a verb string for the view to carry out. External
 * opening goes through IDesktopService only when CanOpenExternally accepts the URL; otherwise
 * nothing happens.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririRo.App.Services;

namespace BririRo.App.ViewModels;

public partial class WebsiteViewModel : PageViewModel
{
    private readonly IDesktopService _desktop;
    [ObservableProperty] private string address;
    [ObservableProperty] private string status;
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool needsRuntime;
    /// <summary>
    /// Back and Forward enable themselves from these flags, which the browser view keeps in sync.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(BackCommand))] private bool canGoBack;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ForwardCommand))] private bool canGoForward;
    /// <summary>
    /// Address starts at the policy's home page, and the profile directory is exposed unchanged
    /// through ProfileDirectory.
    /// </summary>
    public WebsiteViewModel(string profileDirectory, IDesktopService desktop) : base("TORSAVEX 官网", "论坛、商城与我的家园 · 使用官网账户登录")
    { _desktop = desktop; ProfileDirectory = profileDirectory; address = WebsiteNavigationPolicy.Home; status = "正在准备网页…"; }
    public string ProfileDirectory { get; }
    public event Action<string>? NavigationRequested;
    public event Action<string>? BrowserActionRequested;
    public void Navigate(string url)
    { if (!WebsiteNavigationPolicy.CanEmbed(url)) throw new ArgumentException("只允许在启动器内打开 TORSAVEX HTTPS 官网。"); Address = url; NavigationRequested?.Invoke(url); }
    [RelayCommand(CanExecute = nameof(CanGoBack))] private void Back() => BrowserActionRequested?.Invoke("back");
    [RelayCommand(CanExecute = nameof(CanGoForward))] private void Forward() => BrowserActionRequested?.Invoke("forward");
    [RelayCommand] private void Reload() => BrowserActionRequested?.Invoke("reload");
    [RelayCommand] private void OpenBrowser() { if (WebsiteNavigationPolicy.CanOpenExternally(Address)) _desktop.OpenWebsite(Address); }
    /// <summary>
    /// Opens the runtime download page directly, without the CanOpenExternally check used by
    /// OpenBrowser and OpenExternal.
    /// </summary>
    [RelayCommand] private void InstallRuntime() => _desktop.OpenWebsite(WebsiteNavigationPolicy.RuntimeDownload);
    public void OpenExternal(string url) { if (WebsiteNavigationPolicy.CanOpenExternally(url)) _desktop.OpenWebsite(url); }
}
