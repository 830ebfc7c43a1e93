/*
 * Builds the launcher's whole object graph once at startup and keeps the parts that must be
 * disposed. CreateAsync loads settings first, because they supply the animation flag, the theme,
 * the starting game directory and the data directory that logs, launcher state, backups, web data
 * and updates live under. It then loads launcher state, falling back to an empty in-memory state
 * when the file cannot be read. It builds three HttpClients with different timeouts and redirect
 * rules, and many lambdas that close over the game, navigation, content and settings objects so
 * that long-running jobs refuse to overlap. Pages are registered with the navigation service as
 * factories, and Dispose releases the activity view, the theme, the three clients and the logger
 * factory.
 */
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using BririRo.App.Models;
using BririRo.App.ViewModels;
using BririRo.Core.Config;
using BririRo.Core.Models;
using BririRo.Update;
using Microsoft.Extensions.Logging;

namespace BririRo.App.Services;

/// <summary>
/// Every property is required and init-only, so any construction must supply all of them at once,
/// as CreateAsync does at its end.
/// </summary>
public sealed class AppServices : IDisposable
{
    public required ShellViewModel Shell { get; init; }
    public required NavigationService Navigation { get; init; }
    public required ThemeService Theme { get; init; }
    public required SettingsViewModel Settings { get; init; }
    public required ILoggerFactory LoggerFactory { get; init; }
    public required HttpClient HttpClient { get; init; }
    /// <summary>
    /// Used by the community service: it follows no redirects and times out after 6 seconds.
    /// </summary>
    public required HttpClient CommunityHttpClient { get; init; }
    public required LauncherSession Session { get; init; }
    public required MinecraftGameService Game { get; init; }
    /// <summary>
    /// This is the same instance used for content downloads, pack imports and updates, so disposing
    /// it affects all three.
    /// </summary>
    public required HttpClient UpdateHttpClient { get; init; }
    public required UpdateViewModel Updates { get; init; }
    /// <summary>
    /// A null dataDirectory selects the per-user default location; every file path built below is
    /// derived from store.DataDirectory.
    /// </summary>
    public static async Task<AppServices> CreateAsync(string? dataDirectory = null)
    {
        // With no directory given, settings, logs, state, backups and updates all live under
        // LocalApplicationData\BririRo, so every later path hangs off store.DataDirectory.
        var store = new JsonSettingsStore(dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BririRo"));
        // The result carries the settings and an optional Warning; the warning goes to
        // SettingsViewModel and is also logged once the pages are registered.
        var result = await store.LoadAsync();
        // This static flag is set before any view model is constructed, so views created later
        // already see the user's animation choice.
        MotionSettings.UserEnabled = result.Settings.EnableAnimations;
        // Messages at Information level and above are written by the file provider under
        // DataDirectory/logs.
        var factory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Information).AddProvider(new FileLoggerProvider(Path.Combine(store.DataDirectory, "logs"))));
        var logger = factory.CreateLogger("BririRo");
        var theme = new ThemeService();
        theme.Apply(result.Settings.Theme, false);
        var nav = new NavigationService();
        var desktop = new DesktopService();
        var settings = new SettingsViewModel(store, result.Settings, theme, desktop, logger, result.Warning);
        var stateStore = new LauncherStateStore(store.DataDirectory);
        LauncherState state;
        // Only the four listed exception types are recovered from; any other load failure
        // propagates out of CreateAsync.
        try
        {
            state = await stateStore.LoadAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            // Keep the launcher usable with a memory-only initial session.
            logger.LogWarning(ex, "Launcher state could not be loaded; original file preserved.");
            // The fallback state has an empty first list and null for the other two members.
            state = new LauncherState([], null, null);
        }
        // The game directory from settings is passed in as the session's starting directory.
        var session = new LauncherSession(stateStore, state, result.Settings.GameDirectory);
        // The main client is limited to TLS 1.2. BmclMirrorHandler rewrites official-content GETs
        // to the mirror and retries the original URL on failure, and this callback only logs the
        // failed mirror URL.
        var handler = new BmclMirrorHandler(new HttpClientHandler { SslProtocols = SslProtocols.Tls12 })
        {
            RequestCompleted = (url, success) =>
            {
                if (!success)
                {
                    logger.LogWarning("BMCLAPI request failed; falling back to official: {Url}", url);
                }
            }
        };
        // HttpClient.Timeout covers the whole handler chain, so a 20-second mirror attempt and the
        // fallback request share this 5-minute budget.
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"BririRo/{ProductVersion.Version}");
        var game = new MinecraftGameService(http, logger, handler);
        settings.ChooseDiagnosticArchive = desktop.ChooseDiagnosticArchive;
        // When a version is selected, the diagnostic export uses that instance's effective
        // settings; otherwise it uses the global snapshot. Only account player names are passed to
        // the exporter.
        settings.CreateDiagnosticArchive = (destination, includeLogs, token) =>
        {
            var selectedVersion = session.SelectedVersionId;
            var diagnosticSettings = selectedVersion is not null
                ? session.GetEffectiveSettings(selectedVersion, settings.Snapshot())
                : settings.Snapshot();
            return new DiagnosticExporter(game).ExportAsync(
                diagnosticSettings,
                selectedVersion,
                store.DataDirectory,
                destination,
                includeLogs,
                session.Accounts.Select(static x => x.PlayerName),
                token);
        };
        // The resolver throws when no installed version is selected, so Java detection and
        // installation always target a concrete version's effective settings.
        settings.JavaResolver = async (install, progress, token) =>
        {
            var version = session.SelectedVersionId
                ?? throw new InvalidOperationException("请先在首页选择已安装的 Minecraft 版本，再检测或安装适配 Java。");
            var javaSettings = session.GetEffectiveSettings(version, settings.Snapshot());
            if (install)
            {
                // Installing must not borrow an unrelated custom path.
                javaSettings = javaSettings with { JavaPath = "" };
            }
            // Hold the lock until the Java operation has completed.
            await using var gameLock = new FileStream(Path.Combine(javaSettings.GameDirectory, ".bririro-content.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return (await game.ResolveJavaAsync(version, javaSettings, token, install, progress)).Java;
        };
        var communityHandler = new HttpClientHandler { AllowAutoRedirect = false, SslProtocols = SslProtocols.Tls12 };
        // With AllowAutoRedirect off, 3xx responses are returned to the caller instead of being
        // followed.
        var communityHttp = new HttpClient(communityHandler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(6) };
        var community = new TorsavexCommunityService(communityHttp);
        // Modrinth downloads can legitimately take longer than normal API calls.
        var contentHandler = new HttpClientHandler { AllowAutoRedirect = false, SslProtocols = SslProtocols.Tls12 };
        // The 20-minute limit applies to downloads, pack imports and update transfers alike,
        // because all three use this client.
        var contentHttp = new HttpClient(contentHandler, disposeHandler: true) { Timeout = TimeSpan.FromMinutes(20) };
        contentHttp.DefaultRequestHeaders.UserAgent.ParseAdd($"TORSAVEXLauncher/{ProductVersion.Version} (+https://www.launcher.example)");

        var contentService = new ModrinthService(contentHttp);
        var content = new ContentBrowserViewModel(
            contentService,
            settings,
            session,
            desktop,
            game);
        // A directory change is refused with InvalidDataException while the game runs or any
        // game-file, content, install or Java job is active. Otherwise the session is saved first,
        // so its state is written before the directory switches.
        settings.BeforeGameDirectoryChange = async () =>
        {
            if (game.IsGameRunning || nav.HasGameFileWork || content.IsInstalling || contentService.IsInstalling || settings.IsJavaWorking)
            {
                throw new InvalidDataException("请先等待游戏、安装或下载结束，再更换游戏目录。");
            }
            await session.SaveAsync();
        };
        var modLoaderService = new ModLoaderService(http, game);
        // Loader installs, pack imports and world operations use the same five-condition start
        // check, which also counts navigation's active work.
        var loaderViewModel = new LoaderInstallViewModel(
            modLoaderService,
            settings,
            session,
            desktop)
        { CanStart = () => !game.IsGameRunning && !nav.HasActiveWork && !content.IsInstalling && !contentService.IsInstalling && !settings.IsJavaWorking };

        var packImport = new MrpackImportService(contentHttp, game);
        var packViewModel = new PackImportViewModel(
            packImport, settings, session, desktop,
            desktop.ChooseModpack,
            () => !game.IsGameRunning && !nav.HasActiveWork && !content.IsInstalling && !contentService.IsInstalling && !settings.IsJavaWorking, new PackBaseInstaller(game, modLoaderService, packImport));
        // Whenever the game directory changes, the modpack base is checked again, unless an import
        // is already in progress.
        settings.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(SettingsViewModel.GameDirectory) && !packViewModel.IsBusy)
            {
                packViewModel.CheckBaseCommand.Execute(null);
            }
        };

        var worldViewModel = new WorldManagerViewModel(
            new WorldSaveService(game),
            settings,
            session,
            desktop,
            desktop.ChooseWorldBackup,
            () => !game.IsGameRunning && !nav.HasActiveWork && !content.IsInstalling && !contentService.IsInstalling && !settings.IsJavaWorking,
            desktop.ChooseDataPack,
            Path.Combine(store.DataDirectory, "backups", "worlds"));
        // World targets are invalidated on a game directory change and, below, on a change to
        // instance preferences, because either can move the folders being edited.
        settings.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(SettingsViewModel.GameDirectory))
            {
                worldViewModel.InvalidateTarget();
            }
        };
        session.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(LauncherSession.InstancePreferences))
            {
                worldViewModel.InvalidateTarget();
            }
        };

        // The updater shares the content transfer client (no BMCLAPI redirect rewriting, strict TLS) and
        // is injected into SettingsViewModel.
        var update = new UpdateViewModel(
            new UpdateClient(
                contentHttp,
                new ManifestVerifier(BuiltInTrust.Configuration),
                Path.Combine(store.DataDirectory, "updates")),
            settings,
            () => game.IsGameRunning || nav.HasActiveWork || content.IsInstalling || contentService.IsInstalling || settings.IsJavaWorking || settings.IsExportingDiagnostics,
            logger);
        // Of all the busy checks built here, only the updater's also counts a running diagnostic
        // export.
        settings.Updates = update;

        // Each factory call builds a new view model, except Settings, which always returns the one
        // shared instance. Web page data is kept under DataDirectory/webview.
        nav.Register(PageId.Website, () => new WebsiteViewModel(Path.Combine(store.DataDirectory, "webview"), desktop));
        nav.Register(PageId.Community, () => new CommunityViewModel(community, desktop, nav));
        nav.Register(PageId.Home, () => new HomeViewModel(nav, session, settings, game, desktop, community));
        nav.Register(PageId.Download, () => new DownloadViewModel(game, session, settings, desktop, nav) { Content = content, Loader = loaderViewModel });
        // HasOtherWork leaves out IsGameRunning, unlike the start checks above.
        nav.Register(PageId.Instances, () => new InstancesViewModel(nav, game, session, settings, desktop)
        {
            PackImport = packViewModel,
            Worlds = worldViewModel,
            ChooseSchematicFile = desktop.ChooseSchematic,
            HasOtherWork = () => nav.HasActiveWork || content.IsInstalling || contentService.IsInstalling || settings.IsJavaWorking
        });
        nav.Register(PageId.Accounts, () => new AccountsViewModel(session, desktop));
        nav.Register(PageId.Settings, () => settings);
        logger.LogInformation($"Palindrome Launcher {ProductVersion.Version} started.");
        if (result.Warning is not null)
        {
            logger.LogWarning("{Warning}", result.Warning);
        }
        // The activity view model observes navigation and the four job-running view models to
        // report background work.
        var shell = new ShellViewModel(nav, theme)
        {
            Activity = new TaskActivityViewModel(nav, settings, content, loaderViewModel, packViewModel, worldViewModel)
        };
        return new AppServices
        {
            Shell = shell,
            Navigation = nav,
            Theme = theme,
            Settings = settings,
            LoggerFactory = factory,
            HttpClient = http,
            Session = session,
            Game = game,
            CommunityHttpClient = communityHttp,
            UpdateHttpClient = contentHttp,
            Updates = update
        };
    }

    /// <summary>
    /// Only the objects created here that own resources are released. Session, game and settings
    /// are not disposed, and Activity may be null.
    /// </summary>
    public void Dispose()
    {
        Shell.Activity?.Dispose();
        Theme.Dispose();
        HttpClient.Dispose();
        CommunityHttpClient.Dispose();
        UpdateHttpClient.Dispose();
        LoggerFactory.Dispose();
    }
}
