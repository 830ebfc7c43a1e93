/*
 * Decides at launch whether to hand an unfinished update to the recovery updater or start
 * normally. The installer journal and the `--update-health` nonce settle that choice. A normal
 * start holds an exclusive run lock, writes an installation marker if none exists, builds the
 * services and shows the main window. Once the window has rendered and gone idle, it acknowledges
 * the health check and looks for updates. Any startup failure shows an error window and exits with
 * code 1.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Extensions.Logging;
using BririRo.App.Services;
using BririRo.App.Views;
using BririRo.Update;

namespace BririRo.App;

public partial class App : Application
{
    /// <summary>
    /// Null until CreateAsync finishes, so the unhandled-exception handler and OnExit use
    /// null-conditional access.
    /// </summary>
    private AppServices? _services;
    /// <summary>
    /// Opened with FileShare.None and held until OnExit, so a second instance fails to open it with
    /// an IOException and ends in the startup error window.
    /// </summary>
    private FileStream? _runLock;
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            _services?.LoggerFactory.CreateLogger("Unhandled").LogCritical(args.Exception, "Unhandled UI exception.");
        };
        try
        {
            var installer = new TransactionalInstaller(AppContext.BaseDirectory);
            var journal = installer.ReadJournal();
            // The nonce is the argument after --update-health; for example, args
            // ["--update-health", "abc"] give "abc", while a trailing flag leaves it null.
            int nonceIndex = Array.IndexOf(e.Args, "--update-health");
            string? nonce = nonceIndex >= 0 && nonceIndex + 1 < e.Args.Length ? e.Args[nonceIndex + 1] : null;
            // An unfinished update is handed to the recovery updater unless this is the
            // health-check launch of this build carrying the journal's own nonce.
            if (journal is not null && journal.Phase is not "Committed" and not "RolledBack" &&
                (journal.Phase != "AwaitingHealth" || nonce != journal.Nonce || journal.Build != ProductVersion.Build))
            {
                var recovery = SafePaths.Under(installer.Control, "recovery/BririRo.Updater.exe");
                if (!File.Exists(recovery)) throw new IOException("检测到中断更新，请从完整官方包运行 BririRo.Updater --recover 启动器目录。");
                var current = Process.GetCurrentProcess();
                try
                {
                    ProcessStartInfo recoveryInfo = new(recovery) { UseShellExecute = false, CreateNoWindow = true };
                    // Passes the install root, this process's id and its UTC start ticks; the id
                    // plus start time single out this process even if the id is later reused.
                    foreach (var argument in new[] { "--recover", installer.Root, current.Id.ToString(), current.StartTime.ToUniversalTime().Ticks.ToString() })
                        recoveryInfo.ArgumentList.Add(argument);
                    Process.Start(recoveryInfo);
                    // Returning here skips the run lock and service creation, so the handing-off
                    // process holds neither.
                    Shutdown();
                    return;
                }
                finally { current.Dispose(); }
            }
            // Taken only after the recovery check, so a launch that defers to recovery never holds
            // the lock.
            _runLock = new FileStream(installer.RunLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Written once with a fresh random id; an existing marker is left untouched.
            if (!File.Exists(installer.MarkerPath))
                UpdateJson.WriteDurable(installer.MarkerPath, new InstallationMarker("BririRo", Guid.NewGuid().ToString("N")));
            _services = await AppServices.CreateAsync(Environment.GetEnvironmentVariable("BRIRIRO_TEST_DATA"));
            MainWindow = new MainWindow { DataContext = _services.Shell };
            UpdateWindow? updateWindow = null;
            // ShowDialog blocks until the window closes, so a repeated offer meanwhile only
            // activates the open window; clearing it afterwards lets a later offer open a new one.
            _services.Updates.OfferReady += (_, _) =>
            {
                if (updateWindow is not null) { updateWindow.Activate(); return; }
                updateWindow = new UpdateWindow { Owner = MainWindow, DataContext = _services.Updates };
                updateWindow.ShowDialog();
                updateWindow = null;
            };
            MainWindow.ContentRendered += async (_, _) =>
            {
                // Awaiting an empty ApplicationIdle dispatch waits until rendering and queued work
                // are done, so the acknowledgement follows a UI that actually came up.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                if (nonce is not null) installer.Acknowledge(nonce, ProductVersion.Build);
                // The startup update check is skipped on the launch that follows a rollback.
                if (!e.Args.Contains("--update-rolled-back")) await _services.Updates.CheckAtStartupAsync();
            };
            MainWindow.Show();
        }
        catch (Exception ex) { Trace.WriteLine(ex); new StartupErrorWindow(ex.Message).ShowDialog(); Shutdown(1); }
    }
    protected override void OnExit(ExitEventArgs e)
    {
        // The lock is released last, so no new instance can start while services are still
        // disposing.
        _services?.Dispose();
        _runLock?.Dispose();
        base.OnExit(e);
    }
}
