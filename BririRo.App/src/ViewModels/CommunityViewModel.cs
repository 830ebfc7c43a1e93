/*
 * Community page view model that opens site pages, copies the server address, and shows server
 * status and an announcement fetched through TorsavexCommunityService. Pages open through
 * NavigationService when one was injected. Otherwise the URL is resolved and handed to the desktop
 * service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririRo.App.Services;
using System.Runtime.InteropServices;

namespace BririRo.App.ViewModels;

public partial class CommunityViewModel : PageViewModel
{
    private readonly TorsavexCommunityService _community;
    private readonly IDesktopService _desktop;
    private readonly NavigationService? _navigation;

    [ObservableProperty] private string serverStatus = "尚未查询 · " + TorsavexCommunityService.Address;
    [ObservableProperty] private string serverVersion = "";
    [ObservableProperty] private string announcement = "点击刷新，查看官网公开公告。";
    [ObservableProperty] private string announcementDate = "";
    [ObservableProperty] private string actionStatus = "";

    public CommunityViewModel(TorsavexCommunityService community, IDesktopService desktop, NavigationService? navigation = null) : base("TORSAVEX 社区", "官网与游戏，在一个入口连接")
    { _community = community; _desktop = desktop; _navigation = navigation; }

    [RelayCommand]
    private void OpenPage(string? page)
    {
        // With no NavigationService, for example when the constructor's optional argument is
        // omitted, the page name is resolved to a URL here.
        if (_navigation is not null) _navigation.OpenWebsite(page);
        else _desktop.OpenWebsite(TorsavexCommunityService.ResolvePage(page));
    }

    [RelayCommand]
    private void CopyAddress()
    {
        // Clipboard.SetText can throw COMException while another process holds the clipboard. The
        // address is then shown in the status so it can still be copied by hand.
        try { System.Windows.Clipboard.SetText(TorsavexCommunityService.Address); ActionStatus = "已复制 " + TorsavexCommunityService.Address; }
        catch (COMException) { ActionStatus = "剪贴板正忙，地址：" + TorsavexCommunityService.Address; }
    }

    /// <summary>
    /// Sets a pending status before awaiting, then copies all four result fields. Passing default
    /// means the query cannot be cancelled, and the caching mentioned in the message is not done in
    /// this class.
    /// </summary>
    [RelayCommand] private async Task RefreshAsync()
    { ServerStatus = "正在查询服务器…"; var result = await _community.GetAsync(default); ServerStatus = result.Status; ServerVersion = result.Version; Announcement = result.Announcement; AnnouncementDate = result.AnnouncementDate; ActionStatus = "已查询 · 状态缓存 30 秒"; }
}
