/*
 * Drives a page that lists the installed game instances and acts on the selected one. It can
 * launch, repair or delete version files, save per-instance overrides, move local mod, shader and
 * resource pack files aside or back, and list or import schematic files. Each action resolves the
 * instance's effective settings from the session and a settings snapshot, then passes the file
 * work to a service, mostly on a background task. IsBusy, the busy state of the optional world and
 * pack-import view models, and the HasOtherWork callback decide which commands may start.
 * NotifyAvailability re-raises the derived Can* flags whenever one of these changes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririRo.App.Helpers;
using BririRo.App.Models;
using BririRo.App.Services;
using BririRo.Core.Models;
using BririRo.Core.Services;
using BririRo.Update;

namespace BririRo.App.ViewModels;

public partial class InstancesViewModel : PageViewModel
{
    private readonly NavigationService _navigation;
    private readonly MinecraftGameService _game;
    /// <summary>
    /// Supplies the selected version and account, stored per-instance preferences, and the
    /// effective settings every action resolves.
    /// </summary>
    private readonly LauncherSession _session;
    private readonly SettingsViewModel _settings;
    private readonly IDesktopService _desktop;

    /// <summary>
    /// Rebuilt by Refresh, with each DisplayName replaced by the saved override when one exists.
    /// </summary>
    public ObservableCollection<GameInstance> Instances { get; } = [];
    public ObservableCollection<LocalContentFile> LocalContent { get; } = [];
    public ObservableCollection<RemovedContentFile> RemovedContent { get; } = [];
    /// <summary>
    /// Content category shown by RefreshContent. Only OpenContent changes it, and only to "mod",
    /// "shader" or "resourcepack".
    /// </summary>
    private string _contentKind = "mod";
    [ObservableProperty] private LocalContentFile? selectedContent;
    [ObservableProperty] private GameInstance? selectedInstance;
    [ObservableProperty] private string statusMessage = "本地版本从当前游戏目录读取。";
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// The override fields hold raw text. Blank means inherit the global setting, and the numeric
    /// ones are parsed by ParseOptional only on save.
    /// </summary>
    [ObservableProperty] private string displayNameOverride = "";
    [ObservableProperty] private string javaPathOverride = "";
    [ObservableProperty] private string memoryOverride = "";
    [ObservableProperty] private string widthOverride = "";
    [ObservableProperty] private string heightOverride = "";
    [ObservableProperty] private string jvmArgumentsOverride = "";
    [ObservableProperty] private bool isolated;
    /// <summary>
    /// A separate object from the first SchematicFormats entry. Code in this class compares formats
    /// only by Id.
    /// </summary>
    [ObservableProperty] private SchematicFormatChoice? selectedSchematicFormat = new("sponge", "WorldEdit · .schem");
    [ObservableProperty] private SchematicPlan? schematicPreview;
    [ObservableProperty] private string[] schematicFiles = [];
    [ObservableProperty] private string schematicStatus = "选择蓝图格式及已安装对应模组的实例，再刷新或导入本地文件。";
    [ObservableProperty] private int selectedSection;
    [ObservableProperty] private RemovedContentFile? selectedRemovedContent;
    [ObservableProperty] private bool isChangingLocalContent;
    /// <summary>
    /// Number of unreadable removal records reported during the last RefreshContent.
    /// </summary>
    [ObservableProperty] private int recoveryWarningCount;

    public InstancesViewModel(NavigationService navigation, MinecraftGameService game, LauncherSession session, SettingsViewModel settings, IDesktopService desktop)
        : base("版本管理", "查看、修复或启动本地版本")
    {
        _navigation = navigation;
        _game = game;
        _session = session;
        _settings = settings;
        _desktop = desktop;
        // Runs before any object initializer assigns Worlds, PackImport or HasOtherWork, so their
        // checks see null here. The Worlds init accessor then receives the instance chosen by this
        // call.
        Refresh();
        // HasNoInstances is derived from the count, so it needs a manual notification.
        Instances.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoInstances));
        // Any session change may replace SelectedAccount, so the launch flag is re-raised on every
        // session property change.
        _session.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanLaunchSelected));
    }

    /// <summary>
    /// ChooseSchematicAsync maps an inspected plan to one of these Ids with First. An unknown
    /// format throws InvalidOperationException, which RunSchematicAsync turns into a status
    /// message.
    /// </summary>
    public SchematicFormatChoice[] SchematicFormats { get; } =
    [
        new("sponge", "WorldEdit · .schem"),
        new("litematica", "Litematica · .litematic")
    ];
    /// <summary>
    /// A non-null source means that kind of operation is running. IsSchematicWorking is derived
    /// from the schematic one.
    /// </summary>
    private CancellationTokenSource? _schematicCancel, _localContentCancel;
    /// <summary>
    /// A null callback counts as no other work.
    /// </summary>
    public Func<bool>? HasOtherWork { get; init; }
    /// <summary>
    /// Returns the chosen path, or null when the user cancels.
    /// </summary>
    public Func<string>? ChooseSchematicFile { get; init; }
    public bool IsImporting { get; private set; }
    public bool HasSchematics => SchematicFiles.Length != 0;
    public bool CanImportSchematic => HasSelection && SchematicPreview != null;
    public bool IsSchematicWorking => _schematicCancel != null;

    private void ResetSchematics()
    {
        SchematicPreview = null;
        SchematicFiles = [];
        SchematicStatus = "选择格式并检测对应模组后导入，不自动加载或粘贴到世界。";
    }
    /// <summary>
    /// Wraps every schematic operation: it refuses to start without a selection or while other work
    /// runs, exposes a cancellation token, and turns cancellation and failures into status text.
    /// Callers therefore never see the exceptions.
    /// </summary>
    private async Task RunSchematicAsync(Func<CancellationToken, Task> work)
    {
        if (!HasSelection || (HasOtherWork?.Invoke() ?? false))
        {
            SchematicStatus = "请先选择实例，并结束其他文件任务。";
            return;
        }
        IsBusy = true;
        _schematicCancel = new CancellationTokenSource();
        OnPropertyChanged(nameof(IsSchematicWorking));
        try { await work(_schematicCancel.Token); }
        catch (OperationCanceledException) { SchematicStatus = "蓝图操作已取消，已有文件保留。"; }
        catch (Exception error) { SchematicStatus = "蓝图操作未完成：" + error.Message; }
        finally { _schematicCancel.Dispose(); _schematicCancel = null; IsBusy = false; OnPropertyChanged(nameof(IsSchematicWorking)); }
    }
    /// <summary>
    /// Reads id, settings and format before starting, so the background listing works on one
    /// consistent target.
    /// </summary>
    [RelayCommand]
    private Task RefreshSchematicsAsync()
    {
        if (!HasSelection) return Task.CompletedTask;
        string id = SelectedInstance!.VersionId;
        var config = _session.GetEffectiveSettings(id, _settings.Snapshot());
        string format = SelectedSchematicFormat!.Id;
        return RunSchematicAsync(async token =>
        {
            SchematicStatus = "正在读取所选实例的蓝图目录…";
            // The token passed to Task.Run only stops a task that has not started yet. List gets
            // no token, so the next line checks for cancellation after it returns.
            string[] files = await Task.Run(() => new SchematicService(_game).List(config, id, format), token);
            token.ThrowIfCancellationRequested();
            // Drops the result if the instance, game directory or format changed meanwhile. A
            // format change during the run does not reset state, because IsSchematicWorking is
            // still true.
            if (SelectedInstance?.VersionId != id || _settings.GameDirectory != config.GameDirectory || SelectedSchematicFormat.Id != format) return;
            SchematicFiles = files;
            // For example, 3 files gives a status line beginning "3 个本地蓝图文件".
            SchematicStatus = files.Length == 0 ? "该实例的此类蓝图目录为空。" : $"{files.Length} 个本地蓝图文件；列表不代表已验证或已加载。";
        });
    }
    [RelayCommand]
    private async Task ChooseSchematicAsync()
    {
        // The file picker opens before RunSchematicAsync's guard, so a file can be chosen and then
        // refused.
        if (!HasSelection || ChooseSchematicFile == null) return;
        string? path = ChooseSchematicFile();
        if (path == null) return;
        await RunSchematicAsync(async token =>
        {
            SchematicPreview = null;
            SchematicStatus = "正在校验 GZip、NBT 与方块索引…";
            var plan = await Task.Run(() => SchematicService.InspectAsync(path, token));
            // The detected format replaces the user's choice. Because IsSchematicWorking is true
            // here, OnSelectedSchematicFormatChanged does not reset, and the preview set next
            // survives.
            SelectedSchematicFormat = SchematicFormats.First(x => x.Id == plan.Format);
            // The file list belonged to the previous format, so it is cleared instead of shown
            // against the new one.
            SchematicFiles = [];
            SchematicPreview = plan;
            SchematicStatus = "格式校验通过。导入只复制文件，兼容的数据版本会再次检查；不打开世界、不运行粘贴命令。";
        });
    }
    [RelayCommand]
    private async Task ImportSchematicAsync()
    {
        if (!CanImportSchematic) return;
        var plan = SchematicPreview!;
        string id = SelectedInstance!.VersionId;
        var config = _session.GetEffectiveSettings(id, _settings.Snapshot());
        // The dialog shows the run directory when one is set, otherwise the game directory.
        if (!_desktop.Confirm("导入本地建筑蓝图", plan.Label + "\n\n目标实例：" + id + "\n" + (config.RunDirectory ?? config.GameDirectory) + "\n\n只复制到该实例中对应模组的蓝图目录，不会自动修改世界。仅使用可信蓝图；所需模组方块、权限和实际效果请在游戏内确认。不会覆盖已有同名文件。", "导入蓝图")) return;
        // Settings are resolved again after the modal dialog, so a directory or selection change
        // made while it was open aborts the import.
        var current = _session.GetEffectiveSettings(id, _settings.Snapshot());
        if (SelectedInstance?.VersionId != id || config.GameDirectory != current.GameDirectory || config.RunDirectory != current.RunDirectory) { SchematicStatus = "目标实例已变化，请重新选择。"; return; }
        await RunSchematicAsync(async token =>
        {
            var service = new SchematicService(_game);
            // ImportAsync returns the destination path, and only its file name is reported.
            string destination = await Task.Run(() => service.ImportAsync(config, id, plan, token));
            SchematicPreview = null;
            // The listing runs synchronously right after the import so the new file appears at
            // once.
            SchematicFiles = service.List(config, id, plan.Format);
            SchematicStatus = "已导入 " + Path.GetFileName(destination) + (plan.Format == "litematica" ? "。请在游戏内打开 Litematica 蓝图管理器加载；尚未放置到世界。" : "。请在支持 WorldEdit 且有权限的世界或服务器内使用 //schem list / //schem load；尚未放置到世界。");
        });
    }

    [RelayCommand]
    private void OpenSchematics()
    {
        if (!HasSelection) return;
        try
        {
            string id = SelectedInstance!.VersionId;
            var config = _session.GetEffectiveSettings(id, _settings.Snapshot());
            // GetDirectory failures, such as a null format, end up in SchematicStatus instead of
            // propagating.
            _desktop.OpenDirectory(new SchematicService(_game).GetDirectory(config, id, SelectedSchematicFormat!.Id));
        }
        catch (Exception error) { SchematicStatus = error.Message; }
    }

    [RelayCommand]
    private void CancelSchematic() => _schematicCancel?.Cancel();

    /// <summary>
    /// Init-only. The subscription re-raises availability because CanSelectInstance depends on the
    /// pack import's IsBusy.
    /// </summary>
    public PackImportViewModel? PackImport
    {
        get => _packImport;
        init
        {
            _packImport = value;
            if (value != null) value.PropertyChanged += (_, change) => { if (change.PropertyName == nameof(PackImportViewModel.IsBusy)) NotifyAvailability(); };
        }
    }
    private PackImportViewModel? _packImport;
    public WorldManagerViewModel? Worlds
    {
        get => _worlds;
        init
        {
            _worlds = value;
            if (value != null)
            {
                // Backup activity, not IsBusy, blocks selection in CanSelectInstance, yet this
                // listener only reacts to IsBusy changes.
                value.PropertyChanged += (_, change) => { if (change.PropertyName == nameof(WorldManagerViewModel.IsBusy)) NotifyAvailability(); };
                // Hands over the instance already chosen by the constructor's Refresh.
                value.SetInstance(SelectedInstance?.VersionId);
            }
        }
    }
    private WorldManagerViewModel? _worlds;
    public bool CanSelectInstance => !IsBusy && Worlds?.IsBackupWorking != true && PackImport?.IsBusy != true;
    /// <summary>
    /// Raises every flag that depends on CanSelectInstance, directly or through HasSelection.
    /// </summary>
    private void NotifyAvailability()
    {
        foreach (string name in new[] { nameof(CanSelectInstance), nameof(HasSelection), nameof(CanLaunchSelected), nameof(CanChangeIsolation), nameof(CanRemoveContent), nameof(CanRestoreContent), nameof(CanImportSchematic) })
            OnPropertyChanged(name);
    }
    public bool CanRemoveContent => HasSelection && SelectedContent != null;
    public bool CanRestoreContent => HasSelection && SelectedRemovedContent != null;
    public string RecoveryHint => RecoveryWarningCount == 0 ? "文件保留在当前实例，可恢复。若需释放磁盘空间，可打开目录自行整理；存档与配置保留。" : $"{RecoveryWarningCount} 条移出记录无法读取。可打开目录核查，这些文件未被修改；其他有效记录仍可恢复。";

    /// <summary>
    /// Resets preview and list when the format changes, unless an operation is running. That
    /// operation then handles the change itself.
    /// </summary>
    partial void OnSelectedSchematicFormatChanged(SchematicFormatChoice? value) { if (!IsSchematicWorking) ResetSchematics(); }
    partial void OnSchematicPreviewChanged(SchematicPlan? value) => OnPropertyChanged(nameof(CanImportSchematic));
    partial void OnSchematicFilesChanged(string[] value) => OnPropertyChanged(nameof(HasSchematics));
    /// <summary>
    /// Clamps to 0–5. For example, 7 becomes 0, and the nested change with 0 passes the check.
    /// </summary>
    partial void OnSelectedSectionChanged(int value) { if (value is < 0 or > 5) SelectedSection = 0; }
    [RelayCommand]
    private void RefreshContent()
    {
        // Everything is cleared first, so a failure below leaves empty lists instead of a stale
        // instance's files.
        LocalContent.Clear(); SelectedContent = null; RemovedContent.Clear(); SelectedRemovedContent = null; RecoveryWarningCount = 0;
        if (SelectedInstance == null) return;
        try
        {
            var config=_session.GetEffectiveSettings(SelectedInstance.VersionId,_settings.Snapshot());
            foreach (var file in new LocalContentManager(_game).List(config, SelectedInstance.VersionId, _contentKind)) LocalContent.Add(file);
            // The warning callback fires inside List before the Where filter, so this code does
            // not limit the count to the current kind.
            foreach (var removed in new LocalContentRecovery(_game).List(config, SelectedInstance.VersionId, () => RecoveryWarningCount++).Where(x => x.Kind == _contentKind)) RemovedContent.Add(removed);
            StatusMessage=$"{_contentKind}：{LocalContent.Count} 个文件。停用保留原文件；资源包和光影仍需在游戏内选择启用。";
        }
        catch(Exception error) { StatusMessage=error.Message; }
    }
    partial void OnSelectedContentChanged(LocalContentFile? value) => OnPropertyChanged(nameof(CanRemoveContent));
    partial void OnSelectedRemovedContentChanged(RemovedContentFile? value) => OnPropertyChanged(nameof(CanRestoreContent));
    partial void OnRecoveryWarningCountChanged(int value) => OnPropertyChanged(nameof(RecoveryHint));
    /// <summary>
    /// Both commands share ChangeRecoveryAsync, with the flag choosing the direction.
    /// </summary>
    [RelayCommand]
    private Task RemoveContentAsync() => ChangeRecoveryAsync(false);
    [RelayCommand]
    private Task RestoreContentAsync() => ChangeRecoveryAsync(true);
    [RelayCommand]
    private void CancelLocalContent() => _localContentCancel?.Cancel();
    [RelayCommand]
    private void OpenRemovedDirectory()
    {
        if (SelectedInstance == null) return;
        try
        {
            var config=_session.GetEffectiveSettings(SelectedInstance.VersionId,_settings.Snapshot());
            string directory=new LocalContentRecovery(_game).GetDirectory(config,SelectedInstance.VersionId);
            // CreateDirectory does nothing when the folder exists, so the open call always has a
            // folder to show.
            Directory.CreateDirectory(directory); _desktop.OpenDirectory(directory);
        }
        catch(Exception error) { StatusMessage=error.Message; }
    }
    /// <summary>
    /// Moves the selected active file into the recovery area, or restores the selected removed one,
    /// after confirmation.
    /// </summary>
    private async Task ChangeRecoveryAsync(bool restore)
    {
        if (SelectedInstance == null || IsBusy || (restore ? SelectedRemovedContent==null : SelectedContent==null)) return;
        if (_game.IsGameRunning || (HasOtherWork?.Invoke() ?? false))
        {StatusMessage="请先结束游戏或文件任务。"; return;}
        string versionId=SelectedInstance.VersionId;
        var config=_session.GetEffectiveSettings(versionId,_settings.Snapshot());
        // Both selections are captured now because RefreshContent in the finally block clears
        // them.
        var active=SelectedContent; var removed=SelectedRemovedContent;
        string file=restore?removed!.Filename:active!.Filename; string action=restore?"恢复":"移出";
        string warning=restore?"恢复到当前实例；已有同名文件或相同启用模组 ID 时会停止，不覆盖。":"从当前加载目录移出并保留原文件，可稍后恢复；不会释放磁盘空间。关联模组的依赖可能暂时失效。";
        if (!_desktop.Confirm(action+"游戏文件",file+"\n\n"+(config.RunDirectory??config.GameDirectory)+"\n\n"+warning+"存档与配置保留。",action)) return;
        IsBusy=true; IsChangingLocalContent=true; _localContentCancel=new CancellationTokenSource();
        string message="";
        try
        {
            var recovery=new LocalContentRecovery(_game);
            StatusMessage="正在校验并"+action+"文件…";
            if(restore)
            {
                // False means the file came back but its removal record stays, which the message
                // reports.
                bool complete=await Task.Run(()=>recovery.RestoreAsync(config,versionId,removed!,_localContentCancel.Token));
                message="已恢复 "+file+(complete?"。":"。文件已恢复，移出目录仍有记录，可稍后整理。");
            }
            else
            {
                await Task.Run(()=>recovery.RemoveAsync(config,versionId,active!,_localContentCancel.Token));
                message="已移出 "+file+"，可在下方列表恢复。";
            }
        }
        catch(OperationCanceledException) { message="操作已取消，文件保留。"; }
        catch(Exception error) { message="操作未完成："+error.Message; }
        finally
        {
            // The token source is disposed and nulled before the refresh, so CancelLocalContent
            // cannot reach a disposed source.
            _localContentCancel.Dispose(); _localContentCancel=null; IsChangingLocalContent=false; IsBusy=false;
            // RefreshContent writes its own status, so the result message is assigned after it.
            RefreshContent(); StatusMessage=message;
        }
    }
    [RelayCommand]
    private async Task ToggleContentAsync()
    {
        if (SelectedInstance == null || SelectedContent == null) return;
        if (_game.IsGameRunning || IsBusy || (HasOtherWork?.Invoke() ?? false)) { StatusMessage = "请先结束游戏或文件任务。"; return; }
        // Item is captured so the message can name it after RefreshContent clears SelectedContent.
        var item = SelectedContent; string action = item.Enabled ? "停用" : "恢复";
        if (!_desktop.Confirm(action + "游戏文件", item.Filename + "\n\n仅重命名所选实例中的文件，不删除配置。模组之间可能有依赖，请在启动前检查；恢复资源包/光影文件不等于在游戏内启用。", action)) return;
        try
        {
            string versionId=SelectedInstance.VersionId;
            var config = _session.GetEffectiveSettings(versionId, _settings.Snapshot());
            IsBusy = true;
            // Toggle renames the file in place (see the confirmation text), unlike the move done
            // by ChangeRecoveryAsync.
            await Task.Run(() => new LocalContentManager(_game).Toggle(config, versionId, item));
            RefreshContent(); StatusMessage = $"已{action} {item.Filename}，原文件内容保留。";
        }
        catch (Exception error) { StatusMessage = "操作未完成：" + error.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ImportDirectoryAsync()
    {
        if (IsBusy || _game.IsGameRunning || (HasOtherWork?.Invoke() ?? false)) { StatusMessage = "请先等待游戏、下载或 Java 安装结束。"; return; }
        string? selected = _desktop.ChooseDirectory(_settings.GameDirectory);
        if (selected == null) return;
        IsImporting = true; IsBusy = true;
        try
        {
            // Inspection runs off the UI thread. Its result supplies the root, the version list
            // and an optional preferred version.
            var reference = await Task.Run(() => LocalGameImport.Inspect(selected));
            // Returning here still runs the finally block, which clears both flags.
            if (!_desktop.Confirm("引用现有游戏目录", $"找到 {reference.Versions.Length} 个版本。\n\n{reference.Root}\n\n将其设为当前游戏目录。原文件不移动、不删除；不会导入其他启动器的账号或令牌。", "引用此目录")) return;
            await _settings.UseExistingGameDirectoryAsync(reference.Root);
            // Prefers the inspected preferred version, then the session's current version if the
            // new directory has it, then the first one. An empty list throws at Versions[0], and
            // the catch below reports it.
            await _session.SelectVersionAsync(reference.PreferredVersion ?? reference.Versions.FirstOrDefault(id => id == _session.SelectedVersionId) ?? reference.Versions[0]);
            Refresh();
            StatusMessage = $"已引用 {reference.Versions.Length} 个版本，原文件保留。缺失的客户端或依赖可使用检查并修复。";
        }
        catch (Exception error) { StatusMessage = "引用失败：" + PlayerError.Describe(error); }
        finally { IsImporting = false; IsBusy = false; }
    }
    [RelayCommand]
    private void OpenContent(string kind)
    {
        // Unknown kinds are ignored, so _contentKind keeps one of three values.
        if (SelectedInstance == null || kind is not ("mod" or "shader" or "resourcepack")) return;
        try
        {
            // The list switches to the new kind before the folder opens, and a failure below still
            // leaves it switched.
            _contentKind=kind; RefreshContent();
            var config=_session.GetEffectiveSettings(SelectedInstance.VersionId,_settings.Snapshot());
            var target=ModrinthService.DetectInstance(config.GameDirectory, SelectedInstance.VersionId, config.RunDirectory);
            // SafePaths.Under builds the folder path under the detected instance directory.
            string directory=SafePaths.Under(target.GameDirectory, ModrinthService.Folder(kind));
            Directory.CreateDirectory(directory); _desktop.OpenDirectory(directory);
            StatusMessage="已打开所选版本的内容目录："+target.GameDirectory;
        }
        catch(Exception error) { StatusMessage=error.Message; }
    }

    /// <summary>
    /// Uses the unsaved Isolated checkbox, so the label previews the directory before saving;
    /// OnIsolatedChanged keeps it current.
    /// </summary>
    public string InstanceDirectoryLabel => SelectedInstance is { } instance
        ? InstanceDirectories.Resolve(_settings.GameDirectory, instance.VersionId, Isolated)
        : "先选择版本";
    /// <summary>
    /// Discards the previous instance's schematic and content state and loads the new instance's
    /// saved overrides into the edit fields. Unsaved edits are lost.
    /// </summary>
    partial void OnSelectedInstanceChanged(GameInstance? value)
    {
        ResetSchematics();
        LocalContent.Clear(); SelectedContent=null; RemovedContent.Clear(); SelectedRemovedContent=null;
        OnPropertyChanged(nameof(HasSelection)); OnPropertyChanged(nameof(CanLaunchSelected)); OnPropertyChanged(nameof(CanChangeIsolation));
        // With no selection, all overrides are blank and isolation is off.
        var preferences = value == null ? new InstancePreferences(null, null, null, null, null, null, false)
            : _session.GetInstancePreferences(value.VersionId, _settings.GameDirectory);
        DisplayNameOverride = preferences.DisplayName ?? "";
        JavaPathOverride = preferences.JavaPath ?? "";
        MemoryOverride = preferences.MemoryMiB?.ToString() ?? "";
        WidthOverride = preferences.WindowWidth?.ToString() ?? "";
        HeightOverride = preferences.WindowHeight?.ToString() ?? "";
        JvmArgumentsOverride = preferences.JvmArguments ?? "";
        // Imported packs always show as isolated, matching CanChangeIsolation, which locks the
        // checkbox for them.
        Isolated = preferences.Isolated || (value != null && InstanceDirectories.IsImportedPack(_settings.GameDirectory, value.VersionId));
        OnPropertyChanged(nameof(InstanceDirectoryLabel));
        // Keeps the world manager on the same instance, or none.
        Worlds?.SetInstance(value?.VersionId);
    }
    public bool HasNoInstances => Instances.Count == 0;
    /// <summary>
    /// A selection counts only while selection is allowed, so every command gated on HasSelection
    /// also waits for other tasks.
    /// </summary>
    public bool HasSelection => SelectedInstance != null && CanSelectInstance;
    public bool CanChangeIsolation => HasSelection && !InstanceDirectories.IsImportedPack(_settings.GameDirectory, SelectedInstance!.VersionId);
    public bool CanLaunchSelected => HasSelection && _session.SelectedAccount != null;

    partial void OnIsBusyChanged(bool value) => NotifyAvailability();
    partial void OnIsolatedChanged(bool value) => OnPropertyChanged(nameof(InstanceDirectoryLabel));

    /// <summary>
    /// Rebuilds the instance list. It refuses while a world backup, pack import or schematic task
    /// runs, but not while IsBusy alone is set.
    /// </summary>
    [RelayCommand]
    private void Refresh()
    {
        if (Worlds?.IsBackupWorking==true || PackImport?.IsBusy==true || IsSchematicWorking) { StatusMessage="请先等待当前实例任务结束。"; return; }
        // Keeps the current selection, or else the session's chosen version, selected across the
        // rebuild.
        string? focusedId = SelectedInstance?.VersionId ?? _session.SelectedVersionId;
        Instances.Clear();
        try
        {
            var settings = _settings.Snapshot();
            foreach (var instance in _game.GetInstalledInstances(settings))
            {
                string? saved = _session.GetInstancePreferences(instance.VersionId, _settings.GameDirectory).DisplayName;
                Instances.Add(instance with { DisplayName = string.IsNullOrWhiteSpace(saved) ? instance.DisplayName : saved });
            }
            // Assigning the matching item, or null, runs OnSelectedInstanceChanged and reloads its
            // saved overrides.
            SelectedInstance = Instances.FirstOrDefault(i => i.VersionId == focusedId);
            StatusMessage = $"发现 {Instances.Count} 个本地版本。当前选择：{_session.SelectedVersionId ?? "无"}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { StatusMessage = "读取游戏目录失败：" + ex.Message; }
    }

    [RelayCommand]
    private async Task SelectVersionAsync()
    {
        if (SelectedInstance is null) return;
        // Makes this instance the session's chosen version.
        await _session.SelectVersionAsync(SelectedInstance.VersionId);
        StatusMessage = "已选择 " + SelectedInstance.VersionId + "。";
    }

    /// <summary>
    /// Builds preferences from the edit fields, where blank text becomes null, saves them, then
    /// rebuilds the list so a new display name appears.
    /// </summary>
    [RelayCommand]
    private async Task SaveInstanceSettingsAsync()
    {
        if (SelectedInstance == null) return;
        try
        {
            var preferences = new InstancePreferences(
                string.IsNullOrWhiteSpace(DisplayNameOverride) ? null : DisplayNameOverride.Trim(),
                string.IsNullOrWhiteSpace(JavaPathOverride) ? null : JavaPathOverride.Trim(),
                ParseOptional(MemoryOverride, "内存"), ParseOptional(WidthOverride, "窗口宽度"), ParseOptional(HeightOverride, "窗口高度"),
                string.IsNullOrWhiteSpace(JvmArgumentsOverride) ? null : JvmArgumentsOverride.Trim(), Isolated);
            // A ParseOptional failure above throws before this call, so nothing is saved.
            await _session.SetInstancePreferencesAsync(SelectedInstance.VersionId, preferences, _settings.GameDirectory);
            string? selectedId = SelectedInstance.VersionId;
            // Refresh returns early while other instance tasks run; the list then keeps its old
            // names.
            Refresh();
            SelectedInstance = Instances.FirstOrDefault(i => i.VersionId == selectedId);
            // Isolated here has been reloaded from the saved preferences by the reselection.
            StatusMessage = selectedId + " 的设置已保存。" + (Isolated ? "模组、配置、存档使用独立目录；原文件未迁移。" : "使用共享游戏目录；独立目录中的原文件保留。");
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException) { StatusMessage = "保存失败：" + ex.Message; }
    }
    /// <summary>
    /// Parses an optional integer override. Blank gives null, " 2048 " gives 2048 because
    /// surrounding spaces are allowed, and "-1" gives -1. "2g" throws InvalidDataException with a
    /// message naming the field.
    /// </summary>
    internal static int? ParseOptional(string text, string label)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!int.TryParse(text, out int value)) throw new InvalidDataException(label + "必须填写整数或留空继承全局设置。");
        return value;
    }

    [RelayCommand]
    private void OpenDownloads() => _navigation.Navigate(PageId.Download);

    [RelayCommand]
    private void OpenSettings() => _navigation.Navigate(PageId.Settings);

    [RelayCommand]
    private void OpenGameDirectory()
    {
        try { _desktop.OpenDirectory(_settings.Snapshot().GameDirectory); }
        catch (Exception ex) { StatusMessage = "无法打开游戏目录：" + ex.Message; }
    }

    [RelayCommand]
    private async Task LaunchSelectedAsync()
    {
        if (!CanLaunchSelected) { StatusMessage = "先选择版本并创建离线账户。"; return; }
        IsBusy = true;
        try
        {
            await _session.SelectVersionAsync(SelectedInstance!.VersionId);
            var progress = new Progress<string>(s => StatusMessage = s);
            var code = await _game.LaunchAsync(
                SelectedInstance.VersionId,
                _session.SelectedAccount!,
                _session.GetEffectiveSettings(SelectedInstance.VersionId, _settings.Snapshot()),
                progress,
                CancellationToken.None,
                false);
            // Exit code 0 gives a plain message; any other code is shown with a pointer to the
            // logs.
            StatusMessage = code == 0 ? "游戏已退出。" : $"游戏已退出，代码 {code}；详情请查看日志。";
        }
        catch (Exception ex) { StatusMessage = "启动失败：" + PlayerError.Describe(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RepairSelectedAsync()
    {
        if (!HasSelection) return;
        string id = SelectedInstance!.VersionId;
        IsBusy = true;
        try
        {
            StatusMessage = "正在检查 " + id + " 的游戏文件，缺失文件将重新下载…";
            // For example, 12 of 40 files gives "检查与修复：12/40 文件" followed by the step message.
            var progress = new Progress<GameInstallStatus>(p => StatusMessage = $"检查与修复：{p.CompletedFiles}/{p.TotalFiles} 文件 · {p.Message}");
            await _game.InstallAsync(id, _settings.Snapshot() with { AddCommunityServerAfterInstall = false }, progress, CancellationToken.None);
            StatusMessage = id + " 检查与修复完成。"; Refresh();
        }
        catch (Exception ex) { StatusMessage = "检查失败：" + PlayerError.Describe(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        if (!HasSelection) return;
        string id = SelectedInstance!.VersionId;
        if (!_desktop.Confirm("删除游戏版本", $"删除 {id} 的客户端版本文件？\n\n只删除 versions/{id} 中的版本 JSON 与客户端 JAR；存档、配置、资源和未知文件保留。", "删除版本文件")) return;
        // Clears the session's version if it was the deleted one, and drops the selection before
        // Refresh so it is not restored.
        try { _game.DeleteVersionFiles(_settings.Snapshot(), id); if (_session.SelectedVersionId == id) await _session.SelectVersionAsync(null); SelectedInstance = null; Refresh(); StatusMessage = id + " 的版本文件已删除，存档保留。"; }
        catch (Exception ex) { StatusMessage = "删除失败：" + PlayerError.Describe(ex); }
    }

    [RelayCommand]
    private void OpenInstanceDirectory()
    {
        if (SelectedInstance is null) return;
        // SafePaths.NoLinks runs before the folder opens, and any exception it throws becomes the
        // status text.
        try { var config = _session.GetEffectiveSettings(SelectedInstance.VersionId, _settings.Snapshot()); string directory = config.RunDirectory ?? config.GameDirectory; SafePaths.NoLinks(directory); _desktop.OpenDirectory(directory); }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
