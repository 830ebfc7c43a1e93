/*
 * Checks for an update to the running version on the configured channel and exposes its version,
 * notes, size and status for binding, then hands installation to a separate updater process.
 * CheckCoreAsync stores the offer in _offer, which InstallAsync needs, and raises OfferReady only
 * when an offer exists. InstallAsync downloads the payload with progress and cancellation through
 * _download, and checks again that no game task is running. It then writes the manifest and
 * request into a fresh work directory and starts a copy of the updater. If the updater is still
 * running after half a second, the app shuts down. IsBusy guards both flows and drives CanInstall
 * and CanCheck.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BririRo.Update;
using System.IO;
using System.Windows;

namespace BririRo.App.ViewModels;

public partial class UpdateViewModel : ObservableObject
{
    private readonly UpdateClient _client;
    private readonly SettingsViewModel _settings;
    /// <summary>
    /// Queried before the download and again just before handoff; returning true aborts the install
    /// with an error status.
    /// </summary>
    private readonly Func<bool> _hasActiveGameTask;
    private readonly ILogger _logger;
    /// <summary>
    /// Replaced by every completed check and null when none is available; InstallAsync reads
    /// Envelope and Manifest from it.
    /// </summary>
    private UpdateOffer? _offer;
    /// <summary>
    /// Non-null only while InstallAsync runs; Cancel and Exit signal it, and InstallAsync's finally
    /// block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _download;
    [ObservableProperty] private string status;
    [ObservableProperty] private string notes;
    [ObservableProperty] private string latestVersion;
    [ObservableProperty] private string downloadDetails;
    [ObservableProperty] private double percent;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool hasUpdate;
    public UpdateViewModel(UpdateClient client, SettingsViewModel settings, Func<bool> hasActiveGameTask, ILogger logger)
    { _client = client; _settings = settings; _hasActiveGameTask = hasActiveGameTask; _logger = logger;
        status = "尚未检查更新"; notes = "更新由 TORSAVEX 自有 ECS 分发，安装前验证签名与文件。"; latestVersion = ""; downloadDetails = ""; }
    public bool IsMandatory => true; // 更新采用单条更新线：只要仍想使用本启动器，就必须通过验证并安装更新。
    public bool CanInstall => HasUpdate && !IsBusy;
    public bool CanCheck => !IsBusy;
    /// <summary>当前运行中的启动器版本号，不含前缀，用于“官网版本”页展示。</summary>
    public string CurrentVersion => typeof(UpdateViewModel).Assembly.GetName().Version?.ToString(3) ?? "";
    public event EventHandler? OfferReady;
    public Task CheckAtStartupAsync() => CheckCoreAsync(false);

    /// <summary>
    /// CanInstall and CanCheck are computed properties, so their change notifications must be
    /// raised by hand whenever IsBusy or HasUpdate changes.
    /// </summary>
    partial void OnIsBusyChanged(bool value) { OnPropertyChanged(nameof(CanInstall)); OnPropertyChanged(nameof(CanCheck)); }
    partial void OnHasUpdateChanged(bool value) => OnPropertyChanged(nameof(CanInstall));

    [RelayCommand]
    private Task CheckAsync() => CheckCoreAsync(true);

    /// <summary>
    /// A call made while another check or install is busy returns at once without changing the
    /// status.
    /// </summary>
    private async Task CheckCoreAsync(bool manual)
    {
        if (IsBusy) return;
        IsBusy = true; try
        {
            Status = "正在安全检查更新…";
            // Falls back to 1.0.0 when the assembly has no version, whereas CurrentVersion yields
            // an empty string in that case.
            var offer = await _client.CheckAsync(_settings.UpdateChannel, typeof(UpdateViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0", ProductVersion.Build, manual);
            _offer = offer; HasUpdate = offer is not null;
            if (offer is not null)
            {
                LatestVersion = offer.Manifest.Version;
                Notes = offer.Manifest.Notes;
                // Size is in bytes, so 52428800 bytes divided by 1048576 is shown as 50.0 MiB.
                DownloadDetails = $"完整安装包 · {offer.Manifest.Size / 1048576.0:F1} MiB";
                Status = offer.Manifest.SecurityCritical ? "重要安全更新 · 更新后继续使用" : "发现新版本 · 更新后继续使用";
                // Busy is cleared before OfferReady is raised, so handlers already see CanInstall
                // as true.
                IsBusy = false;
                OfferReady?.Invoke(this, EventArgs.Empty);
            }
            else
                Status = _client.Verifier.Configuration.Enabled ? "当前已是本通道最新版本。" : "更新服务尚未配置，不影响游戏启动。";
        }
        catch (Exception ex) { Status = "更新检查未完成：" + ex.Message; _logger.LogWarning(ex, "Update check failed; game remains available."); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Returns without effect if a check or install is running, no update is offered, or the
        // offer was cleared.
        if (!CanInstall || _offer is null) return;
        IsBusy = true; _download = new CancellationTokenSource();
        try
        {
            if (_hasActiveGameTask()) throw new InvalidOperationException("请先关闭游戏并等待游戏安装任务完成，再重试更新。");
            string root = AppContext.BaseDirectory;
            // Passes the game and data directories to the installer's root check before anything
            // is downloaded.
            new TransactionalInstaller(root).ValidateRoot([_settings.GameDirectory, _settings.DataDirectory]);
            var progress = new Progress<UpdateProgress>(p => { Status = p.Stage; Percent = p.Percent; DownloadDetails = $"{p.Bytes / 1048576.0:F1} / {p.Total / 1048576.0:F1} MiB · {p.BytesPerSecond / 1048576.0:F2} MiB/s"; });
            string payload = await _client.DownloadAsync(_offer, progress, _download.Token);
            // A cancellation that arrives after the download returns still stops here, before the
            // work directory is created.
            _download.Token.ThrowIfCancellationRequested();
            // 交接前重新确认没有游戏/启动/版本任务在运行，避免下载时间与文件替换之间出现竞态。
            if (_hasActiveGameTask()) throw new InvalidOperationException("游戏任务正在运行，更新包已缓存，请完成后重试。");
            Status = "准备重启并安装…";
            // Each attempt gets its own work directory named by a GUID, and SafePaths.NoLinks
            // checks it before any file is written there.
            string work = Path.Combine(_client.CacheDirectory, "work", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work); SafePaths.NoLinks(work);
            string updater = Path.Combine(work, "BririRo.Updater.exe");
            // The updater is started from this copy in the work directory rather than from the
            // install root.
            TransactionalInstaller.CopyFlushed(Path.Combine(root, "BririRo.Updater.exe"), updater);
            string manifest = Path.Combine(work, "manifest.json"); UpdateClient.WriteBytes(manifest, _offer.Envelope);
            using var parent = Process.GetCurrentProcess();
            string request = Path.Combine(work, "request.json");
            // The request records this process's id and UTC start ticks, along with the root,
            // payload, manifest, channel, current version and the game and data directories.
            UpdateJson.WriteDurable(request, new UpdateRequest(root, payload, manifest, parent.Id, parent.StartTime.ToUniversalTime().Ticks, _offer.Manifest.Channel, typeof(UpdateViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0", ProductVersion.Build, [_settings.GameDirectory, _settings.DataDirectory]));
            // ArgumentList passes the request path as its own argument, so spaces in the path need
            // no quoting.
            var start = new ProcessStartInfo(updater) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = work }; start.ArgumentList.Add("--request"); start.ArgumentList.Add(request);
            using var process = Process.Start(start) ?? throw new IOException("无法启动独立更新器。");
            // 等短时间确认更新器已接管；若立即失败则保持启动器继续运行以便重试。
            await Task.Delay(500);
            if (process.HasExited) throw new IOException("独立更新器提前退出，请查看更新日志。");
            // Shutdown is reached only on this success path; every failure leaves the launcher
            // running with IsBusy reset by finally.
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException) { Status = "下载已取消，已下载部分保留，可重试；需要更新才能继续使用。"; }
        catch (Exception ex) { Status = "更新未完成：" + ex.Message; _logger.LogError(ex, "Update failed before handoff."); }
        finally { _download?.Dispose(); _download = null; IsBusy = false; }
    }

    /// <summary>
    /// Has an effect only while an install's download is running; otherwise _download is null and
    /// nothing happens.
    /// </summary>
    [RelayCommand] private void Cancel() => _download?.Cancel();
    /// <summary>
    /// Signals any running download to cancel, then closes the application regardless.
    /// </summary>
    [RelayCommand] private void Exit() { _download?.Cancel(); Application.Current.Shutdown(); }
}
