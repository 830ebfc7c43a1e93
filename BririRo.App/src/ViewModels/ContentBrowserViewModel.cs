/*
 * Lets the user browse Modrinth mods, shader packs and resource packs, and install them into the
 * instance currently picked in the launcher session. Changing any filter queues a debounced
 * search. Each finished search selects its first project, which loads that project's compatible
 * versions and selects the first one, and that selection is what enables installing. A newer
 * search or version load cancels the previous one through its own token source, and the install
 * has a separate source that the Cancel command triggers. The IsSearching and IsInstalling flags
 * gate paging, searching and installing through computed properties that the change hooks
 * re-raise.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririRo.App.Services;
using BririRo.Update;
using System.Windows;

namespace BririRo.App.ViewModels;

public partial class ContentBrowserViewModel : ObservableObject
{
  private readonly ModrinthService _service;
  private readonly SettingsViewModel _settings;
  private readonly LauncherSession _session;
  private readonly IDesktopService _desktop;
  private readonly MinecraftGameService _game;
  /// <summary>
  /// Each field holds the source for the operation in flight. Each run creates its own source, and
  /// in finally only the run still stored here clears it, so a superseded run cannot reset newer
  /// state.
  /// </summary>
  private CancellationTokenSource? _searchCancel, _versionsCancel, _installCancel;
  public bool CanPrevious => !IsSearching && !IsInstalling && _offset > 0;
  /// <summary>
  /// Pages hold 30 items. For example, offset 60 with 30 items and a total of 200 gives 90 &lt; 200
  /// and 90 &lt;= 100000, so a next page exists. The 100000 bound caps how far paging can go.
  /// </summary>
  public bool CanNext => !IsSearching && !IsInstalling && Projects.Count > 0 && _offset + Projects.Count < _total && _offset + 30 <= 100000;
  private void UpdatePaging() { OnPropertyChanged(nameof(CanPrevious)); OnPropertyChanged(nameof(CanNext)); }
  public Visibility LoaderVisibility => Kind == "mod" ? Visibility.Visible : Visibility.Collapsed;
  public bool CanInstall => SelectedProject is not null && SelectedVersion is not null && !IsInstalling;
  public bool CanSearch => !IsInstalling && !IsSearching;
  public string TargetHint => Kind switch { "mod" => "安装到 mods；仅支持当前已装加载器的兼容模组。", "shader" => "安装到 shaderpacks；下载与游戏内启用是两个步骤。", _ => "安装到 resourcepacks；下载后到游戏设置中启用，不改变现有顺序。" };
  public ObservableCollection<ContentProject> Projects { get; } = [];
  public ObservableCollection<ContentVersion> Versions { get; } = [];
  public string[] SortOptions { get; } = ["热门", "最新"];
  public string[] LoaderOptions { get; } = ["自动", "fabric", "forge", "neoforge", "quilt"];
  [ObservableProperty] private string kind = "mod";
  [ObservableProperty] private string searchText = "";
  [ObservableProperty] private string selectedSort = "热门";
  [ObservableProperty] private string gameVersion = "";
  [ObservableProperty] private string selectedLoader = "自动";
  [ObservableProperty] private ContentProject? selectedProject;
  [ObservableProperty] private ContentVersion? selectedVersion;
  [ObservableProperty] private string status = "从 Modrinth 官方平台搜索内容。";
  [ObservableProperty] private string instanceLabel = "请先在首页选择已安装的版本。";
  [ObservableProperty] private string progressText = "";
  [ObservableProperty] private double percent;
  [ObservableProperty] private bool isInstalling;
  [ObservableProperty] private bool isSearching;
  [ObservableProperty] private string pageLabel = "第 1 页";
  /// <summary>
  /// Both values come from the most recent successful search page and drive paging and the page
  /// label.
  /// </summary>
  private int _offset, _total;

  public ContentBrowserViewModel(ModrinthService service, SettingsViewModel settings, LauncherSession session, IDesktopService desktop, MinecraftGameService game)
  {
    _service = service; _settings = settings; _session = session; _desktop = desktop; _game = game;
    // A different selected version, different instance preferences or a new game directory all
    // change which instance is targeted, so the label, game version and results are recomputed.
    session.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(LauncherSession.SelectedVersionId) or nameof(LauncherSession.InstancePreferences)) RefreshInstance(); };
    settings.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SettingsViewModel.GameDirectory)) RefreshInstance(); };
    RefreshInstance();
  }

  /// <summary>
  /// Setting SelectedProject to null runs OnSelectedProjectChanged, which clears versions and
  /// SelectedVersion and so disables installing.
  /// </summary>
  partial void OnKindChanged(string value) { SelectedProject = null; Versions.Clear(); OnPropertyChanged(nameof(LoaderVisibility)); OnPropertyChanged(nameof(TargetHint)); }
  partial void OnSearchTextChanged(string value) => QueueSearch();
  partial void OnSelectedSortChanged(string value) => QueueSearch();
  partial void OnGameVersionChanged(string value) => QueueSearch();
  partial void OnSelectedLoaderChanged(string value) => QueueSearch();
  /// <summary>
  /// LoadVersionsAsync is started without being awaited. It catches its own exceptions and reports
  /// them through Status.
  /// </summary>
  partial void OnSelectedProjectChanged(ContentProject? value) { OnPropertyChanged(nameof(CanInstall)); LoadVersionsAsync(value); }
  partial void OnSelectedVersionChanged(ContentVersion? value) => OnPropertyChanged(nameof(CanInstall));
  partial void OnIsInstallingChanged(bool value) { OnPropertyChanged(nameof(CanInstall)); OnPropertyChanged(nameof(CanSearch)); UpdatePaging(); }
  partial void OnIsSearchingChanged(bool value) { OnPropertyChanged(nameof(CanSearch)); UpdatePaging(); }

  private void RefreshInstance()
  {
    try
    {
      var instance = CurrentInstance();
      // Both directories are compared as full paths, ignoring case, to decide whether the instance
      // shares its content folders with the global game directory.
      InstanceLabel = instance.Label + (Path.GetFullPath(instance.GameDirectory).Equals(Path.GetFullPath(_settings.GameDirectory), StringComparison.OrdinalIgnoreCase) ? "（与同目录版本共享内容）" : "（独立实例）");
      // Setting GameVersion already queues a search through its change hook. The explicit call
      // below cancels that search during its delay, so only one request goes out.
      GameVersion = instance.MinecraftVersion;
      QueueSearch();
    }
    catch (Exception exception) { InstanceLabel = exception.Message; }
  }
  private ContentInstance CurrentInstance()
  {
    // Callers catch this exception and show its message, so having no selected version is reported
    // rather than crashing.
    var id = _session.SelectedVersionId ?? throw new InvalidOperationException("先在首页选择已安装的版本。");
    var settings = _session.GetEffectiveSettings(id, _settings.Snapshot());
    return ModrinthService.DetectInstance(settings.GameDirectory, id, settings.RunDirectory);
  }
  public void SetKind(string value)
  {
    // Unknown kinds are ignored, so Kind only ever holds one of the three values used by
    // TargetHint and the folder lookup.
    if (value is not ("mod" or "shader" or "resourcepack")) return;
    Kind = value;
    RefreshInstance();
    QueueSearch();
  }
  /// <summary>
  /// Queued searches are debounced, so typing several characters quickly produces one request.
  /// </summary>
  private void QueueSearch() { if (_settings is not null) SearchCoreAsync(true); }

  [RelayCommand] private Task SearchAsync() => SearchCoreAsync(false);
  /// <summary>
  /// The offset is clamped at 0. For example, offset 30 becomes 0.
  /// </summary>
  [RelayCommand] private Task PreviousPageAsync() => CanPrevious ? SearchCoreAsync(false, Math.Max(0, _offset - 30)) : Task.CompletedTask;
  [RelayCommand] private Task NextPageAsync() => CanNext ? SearchCoreAsync(false, _offset + 30) : Task.CompletedTask;
  [RelayCommand] private void OpenProject()
  {
    if (SelectedProject is not null) _desktop.OpenWebsite("https://modrinth.com/project/" + Uri.EscapeDataString(SelectedProject.Id));
  }
  private string? LoaderFilter()
  {
    // An explicit loader choice wins. The automatic option uses the instance's detected loader,
    // and null is returned when no instance can be resolved.
    if (SelectedLoader != "自动") return SelectedLoader;
    try { return CurrentInstance().Loader; }
    catch { return null; }
  }

  private async Task SearchCoreAsync(bool debounce, int offset = 0)
  {
    // A newer call cancels this one. In finally, only the run whose source is still current clears
    // IsSearching.
    _searchCancel?.Cancel();
    var cancel = new CancellationTokenSource(); _searchCancel = cancel; var token = cancel.Token;
    // Clearing the project here also clears the version list, so stale versions never sit beside a
    // new result set.
    IsSearching = true; SelectedProject = null;
    try
    {
      if (debounce)
        await Task.Delay(450, token);
      if (IsInstalling) return;
      Status = "正在搜索 Modrinth…";
      var page = await _service.SearchPageAsync(Kind, SearchText, SelectedSort, GameVersion.Trim(), LoaderFilter(), offset, token);
      var projects = page.Items;
      // This check after the await stops a superseded request from overwriting Projects.
      token.ThrowIfCancellationRequested();
      Projects.Clear();
      foreach (var project in projects) Projects.Add(project);
      // The page number is derived from the offset. For example, offset 60 gives 60 / 30 + 1 =
      // page 3.
      _offset = page.Offset; _total = page.Total; PageLabel = $"第 {_offset / 30 + 1} 页 · 共 {_total:N0} 个项目"; UpdatePaging();
      // Selecting the first project starts loading its versions.
      SelectedProject = Projects.FirstOrDefault();
      Status = projects.Length == 0 ? "没有找到符合筛选条件的项目。" : $"找到 {projects.Length} 个项目 · Modrinth";
    }
    catch (OperationCanceledException) { }
    catch (Exception exception) { if (!token.IsCancellationRequested) Status = "搜索失败：" + exception.Message; }
    finally { if (ReferenceEquals(_searchCancel, cancel)) { _searchCancel = null; IsSearching = false; } cancel.Dispose(); }
  }
  private async Task LoadVersionsAsync(ContentProject? project)
  {
    _versionsCancel?.Cancel();
    var cancel = new CancellationTokenSource(); _versionsCancel = cancel;
    // Clearing happens before the early returns, so a null project or a missing game version
    // leaves the list empty.
    Versions.Clear(); SelectedVersion = null;
    try
    {
      if (project is null) return;
      if (string.IsNullOrWhiteSpace(GameVersion)) { Status = "输入 Minecraft 版本后查看兼容文件。"; return; }
      var versions = await _service.VersionsAsync(project.Id, Kind, GameVersion.Trim(), LoaderFilter(), cancel.Token);
      // Results from a project that was replaced while loading are dropped here.
      cancel.Token.ThrowIfCancellationRequested();
      foreach (var version in versions) Versions.Add(version);
      SelectedVersion = Versions.FirstOrDefault();
      if (versions.Length == 0) Status = "没有适配当前版本或加载器的文件。";
    }
    catch (OperationCanceledException) { }
    catch (Exception exception) { if (!cancel.IsCancellationRequested) Status = "读取版本失败：" + exception.Message; }
    finally { if (ReferenceEquals(_versionsCancel, cancel)) _versionsCancel = null; cancel.Dispose(); }
  }
  [RelayCommand] private async Task InstallAsync()
  {
    if (!CanInstall) return;
    // The selection and kind are captured up front, so UI changes during the awaits below cannot
    // alter what gets installed.
    var project = SelectedProject!; var version = SelectedVersion!; var type = Kind;
    // Setting IsInstalling disables search, paging and installing through the change hook until
    // finally resets it.
    IsInstalling = true; _installCancel = new CancellationTokenSource();
    try
    {
      if (_game.IsGameRunning) throw new InvalidOperationException("请先关闭 Minecraft 再安装内容。");
      var instance = CurrentInstance();
      // The filter version can be edited by hand, so it must match the instance's real version
      // before anything is written.
      if (instance.MinecraftVersion != GameVersion.Trim()) throw new InvalidOperationException("筛选版本与当前实例不一致，请选择正确实例后安装。");
      Status = "正在核对兼容性与官方前置依赖…";
      var plan = await _service.PlanAsync(project, version, instance, type, _installCancel.Token);
      var shader = type == "shader" && instance.ShaderLoader is null ? "\n未检测到光影加载器；本次仅下载文件，不能直接启用光影。" : "";
      var names = string.Join("\n", plan.Versions.Select(v => "• " + v.Name + " · " + v.VersionNumber));
      // Declining sets a status and returns. Finally still disposes the source and clears
      // IsInstalling.
      if (!_desktop.Confirm("确认安装到当前游戏目录", project.Title + "\n" + instance.Label + "\n" + (Path.GetFullPath(instance.GameDirectory).Equals(Path.GetFullPath(_settings.GameDirectory), StringComparison.OrdinalIgnoreCase) ? "同一游戏目录下的版本共享内容。" : "仅影响此独立实例。") + "\n\n将安装项目与官方必需依赖：\n" + names + shader, "下载并安装")) { Status = "安装已取消。"; return; }
      // The Progress object is created here on the calling thread, so its callbacks post back to
      // it. Dividing by 1048576 converts bytes to MiB; for example, 5242880 bytes shows as 5.0
      // MiB.
      var progress = new Progress<UpdateProgress>(p => { Percent = p.Percent; Status = p.Stage; ProgressText = $"{p.Bytes / 1048576.0:F1} / {p.Total / 1048576.0:F1} MiB · {p.BytesPerSecond / 1048576.0:F2} MiB/s"; });
      // The install runs on the thread pool to keep the UI responsive. It is still cancellable
      // through the same token.
      await Task.Run(() => _service.InstallAsync(plan, progress, _installCancel.Token));
      Status = type == "mod" ? "安装完成，下次启动游戏时加载。" : type == "shader" ? "光影文件已安装，请在游戏内选择；未检测到加载器时需先安装兼容加载器。" : "资源包已安装，请在游戏设置 → 资源包中启用。";
    }
    catch (OperationCanceledException) { Status = "下载已取消，原有文件保留。"; }
    catch (Exception exception) { Status = "安装未完成：" + exception.Message; }
    finally { _installCancel.Dispose(); _installCancel = null; IsInstalling = false; }
  }
  /// <summary>
  /// This only cancels an install, and does nothing when no install is running.
  /// </summary>
  [RelayCommand] private void Cancel() => _installCancel?.Cancel();
  [RelayCommand] private void OpenFolder()
  {
    try
    {
      // The target folder depends on Kind and is resolved under the instance's game directory. It
      // is created if missing, and failures are shown in Status.
      var directory = SafePaths.Under(CurrentInstance().GameDirectory, ModrinthService.Folder(Kind));
      Directory.CreateDirectory(directory);
      _desktop.OpenDirectory(directory);
    }
    catch (Exception exception) { Status = exception.Message; }
  }
}
