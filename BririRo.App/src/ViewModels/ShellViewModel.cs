/*
 * Drives the main window and a combined task-activity indicator. ShellViewModel follows
 * NavigationService, marks the navigation item for the current page as selected, and switches
 * between light and dark themes. TaskActivityViewModel registers "entries", which are delegate
 * bundles that read whether a page view model is busy, its detail text, its progress and how to
 * open it. A change on any source, a page change, a motion-setting change or a
 * client-area-animation change runs Refresh. Refresh picks one active entry and raises change
 * notifications for every derived banner and taskbar property. Dispose detaches all of these
 * handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Shell;
using BririRo.App.Models;
using BririRo.App.Services;
using BririRo.Core.Models;

namespace BririRo.App.ViewModels;

public partial class ShellViewModel : ObservableObject {
    private readonly NavigationService _navigation;
    private readonly ThemeService _themes;

    public ShellViewModel(NavigationService navigation, ThemeService themes) {
        _navigation = navigation;
        _themes = themes;
        // NavigationItems is built by its field initializer before this body runs, so the handler
        // can loop over it. The handler is attached before the initial Navigate call so that
        // navigation can update the selection too.
        _navigation.PageChanged += (_, _) => {
            foreach (var item in NavigationItems) {
                item.IsSelected = item.Id == _navigation.CurrentId;
            }

            OnPropertyChanged(nameof(CurrentPage));
        };
        _themes.Changed += (_, _) => OnPropertyChanged(nameof(ThemeActionLabel));
        _navigation.Navigate(PageId.Home);
    }

    /// <summary>
    /// This uses init with null!, so the creator must assign it in an object initializer.
    /// </summary>
    public TaskActivityViewModel Activity { get; init; } = null!;

    public PageViewModel CurrentPage => _navigation.CurrentPage;
    /// <summary>
    /// The label names the theme the button will switch to, which is the opposite of the effective
    /// one.
    /// </summary>
    public string ThemeActionLabel => _themes.EffectiveTheme == AppTheme.Dark ? "切换浅色外观" : "切换深色外观";

    public ObservableCollection<NavigationItem> NavigationItems { get; } = new() {
        new NavigationItem(PageId.Home, "首页", "\uE768"),
        new NavigationItem(PageId.Website, "TORSAVEX 官网", "\uE774"),
        new NavigationItem(PageId.Community, "TORSAVEX 社区", "\uE716"),
        new NavigationItem(PageId.Download, "下载游戏", "\uE896"),
        new NavigationItem(PageId.Instances, "版本管理", "\uE8B7"),
        new NavigationItem(PageId.Accounts, "离线账户", "\uE77B"),
        new NavigationItem(PageId.Settings, "设置", "\uE713")
    };

    [RelayCommand]
    private void Navigate(NavigationItem? item) {
        if (item is not null) {
            _navigation.Navigate(item.Id);
        }
    }

    /// <summary>
    /// Light becomes Dark and any other effective theme becomes Light.
    /// </summary>
    [RelayCommand]
    private void ToggleTheme() => _themes.Apply(
        _themes.EffectiveTheme == AppTheme.Light ? AppTheme.Dark : AppTheme.Light,
        persist: false);
}

public sealed partial class TaskActivityViewModel : ObservableObject, IDisposable {
    private readonly NavigationService _navigation;
    /// <summary>
    /// Registration order sets which active entry is selected first and the order NextTask cycles
    /// through.
    /// </summary>
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Sources are compared by reference, so a view model behind several entries, such as settings,
    /// gets only one PropertyChanged handler.
    /// </summary>
    private readonly HashSet<INotifyPropertyChanged> _sources = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The selected entry stays selected across refreshes as long as it remains active.
    /// </summary>
    private Entry? _selected;
    private bool _disposed;

    public TaskActivityViewModel(
        NavigationService navigation,
        SettingsViewModel settings,
        ContentBrowserViewModel content,
        LoaderInstallViewModel loader,
        PackImportViewModel packs,
        WorldManagerViewModel worlds) {
        _navigation = navigation;
        Add(
            settings, () => settings.IsJavaWorking, "Java 运行环境",
            () => settings.StatusMessage, () => null, () => Open(PageId.Settings));
        Add(
            settings, () => settings.IsExportingDiagnostics, "导出诊断包",
            () => settings.StatusMessage, () => null, () => Open(PageId.Settings));
        // The open action casts CurrentPage after navigating, which assumes the Download page's
        // view model is a DownloadViewModel.
        Add(
            content, () => content.IsInstalling, "模组与资源下载",
            () => content.Status, () => null,
            () => {
                Open(PageId.Download);
                ((DownloadViewModel)_navigation.CurrentPage).SelectCategoryCommand.Execute(content.Kind);
            });
        Add(
            loader, () => loader.IsBusy, "模组加载器",
            () => loader.Status, () => null,
            () => {
                Open(PageId.Download);
                ((DownloadViewModel)_navigation.CurrentPage).SelectCategoryCommand.Execute("minecraft");
            });
        Add(
            packs, () => packs.IsBusy, "整合包",
            () => packs.Status, () => null, () => Open(PageId.Instances, 5));
        // World progress is reported only when byte progress exists. Otherwise null makes the
        // entry indeterminate.
        Add(
            worlds, () => worlds.IsBusy, "存档与数据包",
            () => Join(worlds.Status, worlds.ProgressText),
            () => worlds.HasByteProgress ? worlds.Percent : null, () => Open(PageId.Instances, 2));
        // These handlers are attached after the fixed entries are added. TrackCurrentPage then
        // registers the page that is already current.
        _navigation.PageChanged += OnPageChanged;
        MotionSettings.Changed += OnMotionChanged;
        SystemParameters.StaticPropertyChanged += OnSystemChanged;
        TrackCurrentPage();
        Refresh();
    }

    public bool HasActivity => ActiveCount > 0;
    public int ActiveCount { get; private set; }
    public bool HasMultiple => ActiveCount > 1;
    public string Title { get; private set; } = "";
    public string Detail { get; private set; } = "";
    public string PositionLabel { get; private set; } = "";
    public double Percent { get; private set; }
    public bool IsIndeterminate { get; private set; }

    /// <summary>
    /// For example, ("Copying", "3/10") gives "Copying · 3/10". Empty or whitespace progress
    /// returns the status alone.
    /// </summary>
    private static string Join(string status, string progress) {
        return string.IsNullOrWhiteSpace(progress) ? status : $"{status} · {progress}";
    }

    /// <summary>
    /// An indeterminate bar is hidden when animation is not allowed. Determinate progress is always
    /// shown while activity exists.
    /// </summary>
    public bool ShowProgress => HasActivity && (!IsIndeterminate || MotionSettings.CanAnimate);
    public bool AnimateIndeterminate => IsIndeterminate && MotionSettings.CanAnimate;

    /// <summary>
    /// With no activity the taskbar shows None. Known progress shows Normal. Unknown progress shows
    /// Indeterminate only if animation is allowed, and None otherwise.
    /// </summary>
    public TaskbarItemProgressState TaskbarState =>
        !HasActivity ? TaskbarItemProgressState.None :
        !IsIndeterminate ? TaskbarItemProgressState.Normal :
        MotionSettings.CanAnimate ? TaskbarItemProgressState.Indeterminate : TaskbarItemProgressState.None;

    /// <summary>
    /// Percent is clamped to 0–100 and mapped to the taskbar's 0–1 range, so 45 becomes 0.45.
    /// </summary>
    public double TaskbarValue => Percent / 100;

    private void Add(INotifyPropertyChanged source, Func<bool> active, string title,
        Func<string?> detail, Func<double?> progress, Action open) {
        _entries.Add(new Entry(active, title, detail, progress, open));
        // Only the first entry for a given source subscribes, which avoids duplicate Refresh
        // calls.
        if (_sources.Add(source)) {
            source.PropertyChanged += OnSourceChanged;
        }
    }

    private void OnPageChanged(object? sender, EventArgs e) {
        TrackCurrentPage();
        Refresh();
    }

    /// <summary>
    /// Download and Instances view models are registered when first seen as the current page. The
    /// _sources check keeps revisits from adding duplicate entries.
    /// </summary>
    private void TrackCurrentPage() {
        if (_disposed) {
            return;
        }
        if (_navigation.CurrentPage is DownloadViewModel download && !_sources.Contains(download)) {
            Add(download, () => download.IsInstalling, "Minecraft 安装",
                () => Join(download.InstallPhase, download.ProgressText),
                () => download.IsProgressIndeterminate ? null : download.ProgressPercent,
                () => {
                    Open(PageId.Download);
                    download.SelectCategoryCommand.Execute("minecraft");
                });
        }
        if (_navigation.CurrentPage is InstancesViewModel instances && !_sources.Contains(instances)) {
            Add(instances, () => instances.IsBusy, "实例文件操作",
                () => instances.IsSchematicWorking ? instances.SchematicStatus : instances.StatusMessage,
                () => null,
                () => Open(PageId.Instances,
                    instances.IsSchematicWorking ? 3 : instances.IsChangingLocalContent ? 1 : 0));
        }
    }

    private void OnSourceChanged(object? sender, PropertyChangedEventArgs e) => Refresh();
    private void OnMotionChanged(object? sender, EventArgs e) => Refresh();
    /// <summary>
    /// Of the system parameters, only changes to ClientAreaAnimation trigger Refresh.
    /// </summary>
    private void OnSystemChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation)) {
            Refresh();
        }
    }

    private void Refresh() {
        if (_disposed) {
            return;
        }
        // The busy delegates are evaluated fresh on every refresh. Nothing is cached between
        // calls.
        var active = _entries.Where(x => x.Active()).ToArray();
        ActiveCount = active.Length;
        // A selection that is still active is kept. Otherwise the first active entry in
        // registration order is chosen, or null when none are active.
        if (_selected is null || !active.Contains(_selected)) {
            _selected = active.FirstOrDefault();
        }

        Title = _selected?.Title ?? "";
        Detail = _selected?.Detail() ?? "";
        var rawPercent = _selected?.Progress();
        // When no entry is active, IsIndeterminate is false. When one is active, null, NaN or
        // infinite progress is indeterminate with Percent 0. For example, 150 clamps to 100 and -5
        // clamps to 0.
        IsIndeterminate = HasActivity && (rawPercent is not double value || !double.IsFinite(value));
        Percent = rawPercent is double v && double.IsFinite(v) ? Math.Clamp(v, 0, 100) : 0;
        // For example, if the second of three active entries is selected, the label is "2/3".
        PositionLabel = HasMultiple ? $"{Array.IndexOf(active, _selected) + 1}/{ActiveCount}" : "";
        // These properties have plain setters or computed getters that raise nothing themselves,
        // so every one is announced here.
        foreach (var name in new[] {
            nameof(HasActivity), nameof(ActiveCount), nameof(HasMultiple), nameof(Title), nameof(Detail),
            nameof(Percent), nameof(IsIndeterminate), nameof(ShowProgress), nameof(AnimateIndeterminate),
            nameof(TaskbarState), nameof(TaskbarValue), nameof(PositionLabel)
        }) {
            OnPropertyChanged(name);
        }
        // The CanExecute state of these commands depends on HasActivity and HasMultiple, which may
        // have just changed.
        OpenTaskCommand.NotifyCanExecuteChanged();
        NextTaskCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The section number is applied only when the resulting page is an InstancesViewModel.
    /// </summary>
    private void Open(PageId page, int section = 0) {
        _navigation.Navigate(page);
        if (_navigation.CurrentPage is InstancesViewModel instances) {
            instances.SelectedSection = section;
        }
    }

    [RelayCommand(CanExecute = nameof(HasActivity))]
    private void OpenTask() => _selected?.Open();

    [RelayCommand(CanExecute = nameof(HasMultiple))]
    private void NextTask() {
        // The active set is recomputed here. If _selected is missing from it, IndexOf returns -1
        // and selection moves to index 0. With three active entries and index 2 selected, (2+1) %
        // 3 wraps to 0.
        var active = _entries.Where(x => x.Active()).ToArray();
        if (active.Length > 1) {
            _selected = active[(Array.IndexOf(active, _selected) + 1) % active.Length];
        }
        Refresh();
    }

    /// <summary>
    /// Dispose can be called more than once safely. Setting _disposed makes any later Refresh or
    /// TrackCurrentPage call do nothing.
    /// </summary>
    public void Dispose() {
        if (_disposed) {
            return;
        }
        _disposed = true;
        _navigation.PageChanged -= OnPageChanged;
        MotionSettings.Changed -= OnMotionChanged;
        SystemParameters.StaticPropertyChanged -= OnSystemChanged;
        foreach (var source in _sources) {
            source.PropertyChanged -= OnSourceChanged;
        }
        _sources.Clear();
        _entries.Clear();
        _selected = null;
    }

    private sealed record Entry(
        Func<bool> Active,
        string Title,
        Func<string?> Detail,
        Func<double?> Progress,
        Action Open);
}
