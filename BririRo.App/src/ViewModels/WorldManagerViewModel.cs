/*
 * Drives a world-save screen for one selected game instance: it lists the instance's worlds, lists
 * the data packs of the selected world, makes ZIP backups, and inspects and installs local
 * data-pack ZIPs after an automatic backup. All file work runs on `Task.Run` through
 * `WorldSaveService`, and only one operation runs at a time, guarded by `IsBusy` and a shared
 * `_cancel` source. When an instance change or a refresh arrives mid-operation, it is recorded and
 * the operation is cancelled. The `finally` block of the listing and inspection commands then
 * replays it. Results are discarded when the game directory or selection changed while work was in
 * flight.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririRo.App.Services;
using BririRo.Core.Models;

namespace BririRo.App.ViewModels;

public partial class WorldManagerViewModel : ObservableObject
{
    private readonly WorldSaveService service;
    private readonly SettingsViewModel settings;
    private readonly LauncherSession session;
    private readonly IDesktopService desktop;
    private readonly Func<string, string?> chooseBackup;
    private readonly Func<bool> canStart;
    private readonly Func<string?>? chooseDataPack;
    /// <summary>
    /// Install is only offered when this directory is supplied, since every install writes a
    /// pre-change backup here first.
    /// </summary>
    private readonly string? automaticBackupDirectory;
    /// <summary>
    /// Null means no instance is selected; `CanRefresh` and every command depending on it stay
    /// false until `SetInstance` receives an id.
    /// </summary>
    private string? _instanceId;
    /// <summary>
    /// Shared by whichever operation is running; it is non-null only while `IsBusy` holds, and
    /// `Cancel` triggers it.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// `_hasPendingInstance` is kept apart from `_pendingInstance` because null is a valid pending
    /// value meaning "deselect", so the id alone cannot tell whether a request is waiting.
    /// </summary>
    private bool _refreshRequested, _hasPendingInstance;
    private string? _pendingInstance;
    /// <summary>
    /// Bumped on every data-pack listing so an older listing that finishes late can tell it is
    /// stale and drop its result.
    /// </summary>
    private int _packListGeneration;

    public WorldManagerViewModel(WorldSaveService service, SettingsViewModel settings, LauncherSession session,
        IDesktopService desktop, Func<string, string?> chooseBackup, Func<bool> canStart,
        Func<string?>? chooseDataPack = null, string? automaticBackupDirectory = null)
    {
        this.service = service; this.settings = settings; this.session = session; this.desktop = desktop;
        this.chooseBackup = chooseBackup; this.canStart = canStart;
        this.chooseDataPack = chooseDataPack; this.automaticBackupDirectory = automaticBackupDirectory;
    }

    public ObservableCollection<WorldSave> Worlds { get; } = [];
    public ObservableCollection<WorldDataPack> DataPacks { get; } = [];

    [ObservableProperty] private DataPackPlan? selectedDataPack;
    [ObservableProperty] private string dataPackStatus = "只添加本地 ZIP，不会下载或自动运行数据包。";
    public bool HasDataPacks => DataPacks.Count > 0;
    [ObservableProperty] private WorldSave? selectedWorld;
    [ObservableProperty] private string status = "选择一个本地版本，查看该实例的存档。";
    [ObservableProperty] private string progressText = "";
    [ObservableProperty] private double percent;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool hasByteProgress;
    [ObservableProperty] private bool isBackupWorking;
    [ObservableProperty] private string instanceLabel = "未选择版本";

    public bool CanRefresh => !IsBusy && _instanceId is not null;
    public bool CanBackup => CanRefresh && SelectedWorld is not null;
    /// <summary>
    /// Install also needs a plan already inspected by `ChooseDataPackAsync`, plus both the file
    /// chooser and the backup directory.
    /// </summary>
    public bool CanInstallDataPack => CanBackup && SelectedDataPack is not null && chooseDataPack is not null && automaticBackupDirectory is not null;
    /// <summary>
    /// The progress bar is indeterminate while busy until a progress report carries a positive byte
    /// total.
    /// </summary>
    public bool IsIndeterminate => IsBusy && !HasByteProgress;

    public void SetInstance(string? id)
    {
        // During a backup or install the instance change is ignored outright. During a listing or
        // inspection it is queued, and the current work is cancelled so its `finally` applies the
        // change.
        if (IsBusy)
        {
            if (IsBackupWorking) return;
            _pendingInstance = id; _hasPendingInstance = true;
            _cancel?.Cancel(); return;
        }
        _instanceId = id; Worlds.Clear(); SelectedWorld = null; SelectedDataPack = null; ProgressText = ""; Percent = 0;
        // The label prefers the instance's display name from its preferences and falls back to the
        // raw id.
        InstanceLabel = id is null ? "未选择版本" : session.GetInstancePreferences(id, settings.GameDirectory).DisplayName ?? id;
        OnPropertyChanged(nameof(CanRefresh)); OnPropertyChanged(nameof(CanBackup));
        if (id is null) Status = "先选择本地版本。"; else RefreshAsync();
    }

    public void InvalidateTarget()
    {
        // Requests that arrive during a backup or install are dropped. `BackupAsync` calls this
        // itself afterwards if the game directory changed.
        if (IsBackupWorking || _instanceId is null) return;
        if (IsBusy) { _refreshRequested = true; _cancel?.Cancel(); return; }
        RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (!CanRefresh) return;
        // The focused world id is kept so the same world can be reselected after the list is
        // rebuilt, falling back to the first world.
        var id = _instanceId!; var focused = SelectedWorld?.WorldId;
        Worlds.Clear(); SelectedWorld = null; InstanceLabel = session.GetInstancePreferences(id, settings.GameDirectory).DisplayName ?? id;
        IsBusy = true; HasByteProgress = false; _cancel = new CancellationTokenSource();
        Status = "正在读取当前实例的存档文件夹…";
        try
        {
            var config = session.GetEffectiveSettings(id, settings.Snapshot());
            var warnings = 0;
            // The service increments `warnings` once per directory it cannot read, and the count
            // is appended to the status text.
            var result = await Task.Run(() => service.List(config, id, () => warnings++, _cancel.Token));
            _cancel.Token.ThrowIfCancellationRequested();
            // If the game directory setting changed while listing, the result belongs to the old
            // directory. It is thrown away and a fresh refresh is queued, which `finally` then
            // starts.
            if (!config.GameDirectory.Equals(settings.GameDirectory.Trim(), StringComparison.OrdinalIgnoreCase)) { _refreshRequested = true; return; }
            Worlds.Clear();
            foreach (var world in result) Worlds.Add(world);
            SelectedWorld = Worlds.FirstOrDefault(x => x.WorldId == focused) ?? Worlds.FirstOrDefault();
            Status = result.Length == 0 ? "该实例尚无本地存档。" : $"{result.Length} 个存档文件夹。请关闭游戏与存档编辑工具后备份。";
            if (warnings > 0) Status += $" {warnings} 个目录无法读取，已保留原状。";
        }
        catch (OperationCanceledException) { Status = "读取已取消。"; }
        catch (Exception ex) { Status = "无法读取存档：" + ex.Message; }
        finally
        {
            _cancel.Dispose(); _cancel = null; IsBusy = false;
            // A pending instance takes priority over a queued refresh; `_refreshRequested` is
            // cleared because `SetInstance` starts its own refresh for a non-null id.
            if (_hasPendingInstance) { var next = _pendingInstance; _hasPendingInstance = false; _refreshRequested = false; SetInstance(next); }
            else if (_refreshRequested) { _refreshRequested = false; RefreshAsync(); }
        }
    }

    [RelayCommand]
    private void OpenWorld()
    {
        if (!CanBackup) return;
        try { desktop.OpenDirectory(service.GetWorldDirectory(session.GetEffectiveSettings(_instanceId!, settings.Snapshot()), _instanceId!, SelectedWorld!)); }
        catch (Exception ex) { Status = ex.Message; }
    }

    /// <summary>
    /// `async void` fire-and-forget, started from selection changes and after an install, so every
    /// failure is caught here and shown in `DataPackStatus`.
    /// </summary>
    private async void RefreshDataPacks(WorldSave? world)
    {
        var generation = ++_packListGeneration;
        DataPacks.Clear(); OnPropertyChanged(nameof(HasDataPacks));
        if (world is null || _instanceId is null) return;
        var id = _instanceId; var config = session.GetEffectiveSettings(id, settings.Snapshot());
        try
        {
            var packs = await Task.Run(() => service.ListDataPacks(config, id, world));
            // A result is applied only if no newer listing started, the same world is still
            // selected and the game directory is unchanged. For example, selecting A (generation
            // 1) then B (generation 2) makes A's late result fail `1 != 2` and be dropped.
            if (generation != _packListGeneration || SelectedWorld != world ||
                settings.GameDirectory.Trim() != config.GameDirectory) return;
            foreach (var pack in packs) DataPacks.Add(pack);
            OnPropertyChanged(nameof(HasDataPacks));
            DataPackStatus = packs.Length == 0 ? "此世界尚无本地数据包。" : $"{packs.Length} 项本地内容；仅列出文件，实际启用状态请在游戏中查看。";
        }
        catch (Exception ex) { if (generation == _packListGeneration) DataPackStatus = "读取数据包失败：" + ex.Message; }
    }

    [RelayCommand]
    private async Task ChooseDataPackAsync()
    {
        if (!CanBackup || chooseDataPack is null) return;
        var path = chooseDataPack();
        if (path is null) return;
        var id = _instanceId!; var config = session.GetEffectiveSettings(id, settings.Snapshot());
        IsBusy = true; HasByteProgress = false; SelectedDataPack = null; _cancel = new CancellationTokenSource();
        Status = "正在检查数据包内容与兼容性…";
        try
        {
            // Inspection and the compatibility check both run off the UI thread. The token is
            // rechecked after each, so a cancel that lands between steps still ends in the
            // cancelled branch.
            var plan = await Task.Run(() => WorldSaveService.InspectDataPackAsync(path, _cancel.Token));
            _cancel.Token.ThrowIfCancellationRequested();
            var format = await Task.Run(() => service.CheckDataPackCompatibility(config, id, plan));
            _cancel.Token.ThrowIfCancellationRequested();
            // A directory change during inspection leaves no plan selected, and the queued work in
            // `finally` refreshes the list.
            if (!settings.GameDirectory.Trim().Equals(config.GameDirectory, StringComparison.OrdinalIgnoreCase)) return;
            SelectedDataPack = plan;
            Status = $"已校验 ZIP 内容；当前游戏数据包格式 {format}。添加前将自动备份所选世界。";
        }
        catch (OperationCanceledException) { Status = "检查已取消。"; }
        catch (Exception ex) { Status = "不能添加此数据包：" + ex.Message; }
        finally
        {
            _cancel.Dispose(); _cancel = null; IsBusy = false;
            if (_hasPendingInstance) { var next = _pendingInstance; _hasPendingInstance = false; _refreshRequested = false; SetInstance(next); }
            else if (_refreshRequested) { _refreshRequested = false; RefreshAsync(); }
        }
    }

    [RelayCommand]
    private async Task InstallDataPackAsync()
    {
        if (!CanInstallDataPack) return;
        // The caller's gate is checked before the dialog and again afterwards, because a game or
        // another file task may start while the dialog is open.
        if (!canStart()) { Status = "请先结束游戏或其他文件任务。"; return; }
        var id = _instanceId!; var world = SelectedWorld!; var plan = SelectedDataPack!;
        var configBefore = session.GetEffectiveSettings(id, settings.Snapshot());
        if (!desktop.Confirm("备份并添加数据包", world.WorldId + "\n" + world.Directory + "\n\n" + plan.Filename +
            "\n\n仅添加你信任的数据包。它可能在下次打开世界时自动加载并运行 Minecraft 函数、改变世界内容。" +
            "将先创建完整 ZIP 备份；备份成功才会添加。不修改 level.dat，不自动启动游戏。", "备份并添加")) return;
        // Re-read after the modal dialog and re-check the target before the expensive work.
        var config = session.GetEffectiveSettings(id, settings.Snapshot());
        // Any drift in instance, world, game directory or run directory aborts the install rather
        // than writing into a target the user did not confirm.
        if (!canStart() || _instanceId != id || SelectedWorld != world ||
            config.GameDirectory != configBefore.GameDirectory || config.RunDirectory != configBefore.RunDirectory)
        {
            Status = "目标或任务状态已变化，请重新选择。"; return;
        }
        IsBackupWorking = true; IsBusy = true; HasByteProgress = false; Percent = 0; ProgressText = "";
        _cancel = new CancellationTokenSource();
        string? backup = null;
        try
        {
            // The backup folder is created only after `NoLinks` has been called on its path.
            BririRo.Update.SafePaths.NoLinks(automaticBackupDirectory!);
            Directory.CreateDirectory(automaticBackupDirectory!);
            // The name combines local time to the second with eight hex digits of a new GUID, so
            // two installs within the same second still get distinct ZIPs.
            backup = Path.Combine(automaticBackupDirectory!, "BeforeDataPack-" +
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8] + ".zip");
            // `operation` captures this run's source. `Progress<T>` posts reports to the captured
            // context, so a report can arrive after `finally` has cleared `_cancel`, and the
            // reference check discards it.
            var operation = _cancel;
            IProgress<WorldBackupProgress> progress = new Progress<WorldBackupProgress>(p =>
            {
                if (!ReferenceEquals(_cancel, operation)) return;
                Status = p.Stage; HasByteProgress = p.Total > 0; Percent = p.Percent;
                // Byte counts become MiB with one decimal; for example, 3145728 of 10485760 bytes
                // shows "3.0/10.0 MiB".
                ProgressText = $"{p.Bytes / 1048576.0:F1}/{p.Total / 1048576.0:F1} MiB";
            });
            // The service receives the settings read before the dialog. The check above already
            // required the game and run directories to match the re-read ones.
            var result = await Task.Run(() => service.InstallDataPackAsync(configBefore, id, world, plan, backup, progress, operation.Token));
            Status = "数据包已添加。启用状态与效果请在游戏内检查；不会自动打开世界。";
            ProgressText = "修改前备份：" + result.Backup;
            Percent = 100;
            // Clearing the plan forces a fresh inspection before another install, and the world's
            // pack list is reread to show the new file.
            SelectedDataPack = null; RefreshDataPacks(world);
        }
        catch (OperationCanceledException) { Status = "添加已取消；未提交的数据包临时文件会清理。"; }
        catch (Exception ex) { Status = "数据包未添加：" + ex.Message; }
        finally
        {
            // Whenever the backup ZIP exists, even after a failed or cancelled install, its path
            // replaces the progress text so the user can find it.
            if (backup is not null && File.Exists(backup)) ProgressText = "修改前备份（保留）：" + backup;
            // Unlike the listing and inspection commands, nothing queued is replayed here;
            // `SetInstance` and `InvalidateTarget` drop requests while `IsBackupWorking` holds.
            _cancel.Dispose(); _cancel = null; IsBackupWorking = false; IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task BackupAsync()
    {
        if (!CanBackup) return;
        if (!canStart()) { Status = "请先结束游戏或其他文件任务。"; return; }
        var world = SelectedWorld!; var id = _instanceId!;
        var config = session.GetEffectiveSettings(id, settings.Snapshot());
        // The chooser is given the world id and returns null when the user cancels.
        var destination = chooseBackup(world.WorldId);
        if (destination is null) return;
        if (!desktop.Confirm("备份本地存档", world.WorldId + "\n" + world.Directory +
            "\n\n将创建新的 ZIP 备份，不修改原存档。备份包含世界和可能的玩家信息，请妥善保管；不会自动上传。请先关闭游戏与编辑该存档的工具。", "开始备份")) return;
        // The instance and game directory are rechecked after the modal confirmation, and the
        // backup uses the settings captured before it.
        if (!canStart() || _instanceId != id || !settings.GameDirectory.Trim().Equals(config.GameDirectory, StringComparison.OrdinalIgnoreCase)) { Status = "目标实例或任务状态已变化，请重新选择存档。"; return; }
        IsBackupWorking = true;
        IsBusy = true; HasByteProgress = false; Percent = 0; ProgressText = ""; _cancel = new CancellationTokenSource();
        Status = "正在检查世界是否关闭…";
        try
        {
            var operation = _cancel;
            IProgress<WorldBackupProgress> progress = new Progress<WorldBackupProgress>(p =>
            {
                if (!ReferenceEquals(_cancel, operation)) return;
                Status = p.Stage; HasByteProgress = p.Total > 0; Percent = p.Percent;
                ProgressText = $"{p.Bytes / 1048576.0:F1}/{p.Total / 1048576.0:F1} MiB 原始文件";
            });
            var result = await Task.Run(() => service.BackupAsync(config, id, world, destination, progress, operation.Token));
            Status = $"备份完成：{result.Files} 个文件。"; ProgressText = result.Archive; Percent = 100;
        }
        catch (OperationCanceledException) { Status = "备份已取消，原存档保留，未完成的临时包已清理。"; }
        catch (Exception ex) { Status = "备份未完成：" + ex.Message; }
        finally
        {
            _cancel.Dispose(); _cancel = null; IsBackupWorking = false;
            IsBusy = false;
            // If the game directory changed during the backup, a refresh is started now; requests
            // made during the backup were dropped.
            if (!settings.GameDirectory.Trim().Equals(config.GameDirectory, StringComparison.OrdinalIgnoreCase)) InvalidateTarget();
        }
    }

    [RelayCommand]
    private void Cancel() => _cancel?.Cancel();

    /// <summary>
    /// Each `CanXxx` property is computed, so these partial hooks raise its change notification
    /// whenever an input changes.
    /// </summary>
    partial void OnSelectedDataPackChanged(DataPackPlan? value) => OnPropertyChanged(nameof(CanInstallDataPack));
    /// <summary>
    /// Changing the world restarts the data-pack listing, and a null world simply clears it.
    /// </summary>
    partial void OnSelectedWorldChanged(WorldSave? value) { OnPropertyChanged(nameof(CanBackup)); OnPropertyChanged(nameof(CanInstallDataPack)); RefreshDataPacks(value); }
    partial void OnIsBusyChanged(bool value) { OnPropertyChanged(nameof(CanRefresh)); OnPropertyChanged(nameof(CanBackup)); OnPropertyChanged(nameof(CanInstallDataPack)); OnPropertyChanged(nameof(IsIndeterminate)); }
    partial void OnHasByteProgressChanged(bool value) => OnPropertyChanged(nameof(IsIndeterminate));
}
