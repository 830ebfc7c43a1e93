/*
 * Page view model that mirrors the shared LauncherSession's offline accounts and selection, passes
 * add, select, rename, delete and set-default actions to the session, and reports each outcome in
 * StatusMessage. The constructor subscribes to session property changes and to the account
 * collection, so the selection and the computed labels follow changes the session makes. A
 * selection made in the view is pushed back to the session only when it differs from the session's
 * own, which stops session-driven updates from looping. Expected exceptions from the session
 * become status text rather than propagating.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririRo.App.Services;
using BririRo.Core.Models;

namespace BririRo.App.ViewModels;

public partial class AccountsViewModel : PageViewModel
{
    private readonly LauncherSession _session;
    private readonly IDesktopService _desktop;
    /// <summary>
    /// Reads through to _session.Accounts on each access, so additions and removals made by the
    /// session show here directly.
    /// </summary>
    public ObservableCollection<PlayerAccount> Accounts => _session.Accounts;
    public bool HasNoAccount => Accounts.Count == 0;
    public bool HasSelectedAccount => SelectedAccount is not null;
    /// <summary>
    /// Looks up the account whose Id matches the session's default id, and falls back to a
    /// placeholder label when none matches or the list is empty.
    /// </summary>
    public string DefaultAccountName => Accounts.FirstOrDefault(a => a.Id == _session.DefaultAccountId)?.PlayerName ?? "尚未设置";
    public string RecentAccountName => Accounts.FirstOrDefault(a => a.Id == _session.RecentAccountId)?.PlayerName ?? "暂无";
    [ObservableProperty] private PlayerAccount? selectedAccount;
    [ObservableProperty] private string newPlayerName = "";
    [ObservableProperty] private string editPlayerName = "";
    [ObservableProperty] private string statusMessage = "离线账户仅用于本地游戏，不提供正版服务器认证。";
    public AccountsViewModel(LauncherSession session, IDesktopService desktop) : base("离线账户", "为本地游戏管理玩家身份")
    {
        _session = session; _desktop = desktop; SelectedAccount = session.SelectedAccount;
        // Assigning SelectedAccount here re-enters OnSelectedAccountChanged, but no second select
        // is sent because the value now equals the session's selection.
        session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LauncherSession.SelectedAccount)) SelectedAccount = session.SelectedAccount;
            if (e.PropertyName is nameof(LauncherSession.DefaultAccountId) or nameof(LauncherSession.RecentAccountId)) UpdateLabels();
        };
        // HasNoAccount and the two name labels are computed, so the view only refreshes them when
        // they are raised by hand on every collection change.
        Accounts.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasNoAccount)); UpdateLabels(); };
    }
    private void UpdateLabels() { OnPropertyChanged(nameof(DefaultAccountName)); OnPropertyChanged(nameof(RecentAccountName)); }
    /// <summary>
    /// Refills the edit box from the new selection, or clears it on null. Only a non-null value
    /// that differs from the session's is sent back, and its task is discarded.
    /// </summary>
    partial void OnSelectedAccountChanged(PlayerAccount? value) { EditPlayerName = value?.PlayerName ?? ""; OnPropertyChanged(nameof(HasSelectedAccount)); if (value is not null && value != _session.SelectedAccount) _ = SelectAccountAsync(value); }
    [RelayCommand]
    private async Task AddOfflineAsync()
    {
        // NewPlayerName is cleared only after success, so a rejected name stays in the box for
        // correction.
        try { await _session.AddOfflineAccountAsync(NewPlayerName); NewPlayerName = ""; StatusMessage = "离线玩家已添加并选中。"; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException) { StatusMessage = ex.Message; }
    }
    [RelayCommand]
    private async Task SelectAccountAsync(PlayerAccount account)
    {
        // The command parameter can still arrive null from the view despite the non-nullable type.
        if (account is null) return;
        // Catches every exception type, unlike the other commands. The call from
        // OnSelectedAccountChanged discards its task, so errors can only reach the user through
        // StatusMessage.
        try { await _session.SelectAccountAsync(account); StatusMessage = $"已选择 {account.PlayerName}"; }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
    [RelayCommand]
    private async Task RenameAccountAsync()
    {
        if (SelectedAccount is null) return;
        // Compares the trimmed input, so "Steve " against "Steve" counts as unchanged. The
        // untrimmed text is what is passed to the session below.
        if (EditPlayerName.Trim() == SelectedAccount.PlayerName) { StatusMessage = "玩家名没有变化。"; return; }
        if (!_desktop.Confirm("确认修改离线玩家名", $"将 {SelectedAccount.PlayerName} 改为 {EditPlayerName.Trim()}？\n\n离线 UUID 会重新计算，旧世界中的玩家数据可能被识别为另一个玩家。", "修改玩家名")) return;
        // Re-reads the session's selection and re-raises the labels, since the renamed account may
        // be the default or recent one whose name they show.
        try { await _session.RenameAccountAsync(SelectedAccount, EditPlayerName); SelectedAccount = _session.SelectedAccount; UpdateLabels(); StatusMessage = "玩家名已修改，离线 UUID 已重新生成。"; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException) { StatusMessage = ex.Message; }
    }
    [RelayCommand]
    private async Task DeleteAccountAsync()
    {
        if (SelectedAccount is null) return;
        if (!_desktop.Confirm("删除离线账户", $"从 BririRo 删除 {SelectedAccount.PlayerName}？\n\n这只删除启动器中的账户，不会删除 Minecraft 存档或游戏文件。", "删除账户")) return;
        // Afterwards the selection follows whatever the session now holds, possibly null, which
        // clears EditPlayerName.
        try { await _session.DeleteAccountAsync(SelectedAccount); SelectedAccount = _session.SelectedAccount; StatusMessage = "账户已删除，游戏文件和存档未改动。"; }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { StatusMessage = ex.Message; }
    }
    [RelayCommand]
    private async Task SetDefaultAsync()
    {
        if (SelectedAccount is null) return;
        try { await _session.SetDefaultAccountAsync(SelectedAccount); StatusMessage = $"{SelectedAccount.PlayerName} 已设为默认账户。"; }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { StatusMessage = ex.Message; }
    }
}
