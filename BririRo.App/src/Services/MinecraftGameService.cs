/*
 * Lists the versions published in the official version manifest, lists the versions already
 * installed on disk, deletes one version's files, installs versions through CmlLib, and launches
 * the game with an offline session. Install, delete and launch each open the same lock file in the
 * game directory with no sharing, so in one process or across processes only one of them can touch
 * game content at a time. A single running-game flag blocks a second launch and any delete while a
 * game is running. The install retry loop turns off the mirror preference on the shared handler
 * after a failure and turns it back on when the install ends.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.Installer.NeoForge;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.Version;
using BririRo.Core.Models;
using BririRo.Core.Services;
using BririRo.Update;
using Microsoft.Extensions.Logging;

namespace BririRo.App.Services;

/// <summary>Downloads and launches Minecraft only through native CmlLib APIs.</summary>
public sealed partial class MinecraftGameService
{
    private HttpClient _http;
    private ILogger _logger;
    private BmclMirrorHandler _mirror;
    /// <summary>
    /// Kept as an int rather than a bool so Interlocked.CompareExchange in LaunchAsync can claim it
    /// atomically; 1 means a launch is in progress and 0 means idle.
    /// </summary>
    private int _gameRunning;

    public bool IsGameRunning => Volatile.Read(ref _gameRunning) != 0;

    /// <summary>
    /// Set by InstallAsync only: cleared at the start of each install, then filled in once the
    /// files install successfully, so it stays empty if every attempt fails.
    /// </summary>
    public string LastServerPresetStatus { get; private set; } = "";

    public MinecraftGameService(HttpClient http, ILogger logger, BmclMirrorHandler? mirror = null)
    {
        _http = http;
        _logger = logger;
        _mirror = mirror;
    }

    public async Task<IReadOnlyList<MinecraftVersion>> GetVersionsAsync(CancellationToken token = default)
    {
        using HttpResponseMessage response = await _http.GetAsync("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", token);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(token);
        using JsonDocument json = await JsonDocument.ParseAsync(stream, default, token);
        List<MinecraftVersion> result = new List<MinecraftVersion>();
        // Entries whose type is not one of the four known strings map to null and are skipped, so
        // the result can be shorter than the manifest's array.
        foreach (JsonElement item in json.RootElement.GetProperty("versions").EnumerateArray())
        {
            MinecraftVersionType? type = item.GetProperty("type").GetString() switch
            {
                "release" => MinecraftVersionType.Release,
                "snapshot" => MinecraftVersionType.Snapshot,
                "old_beta" => MinecraftVersionType.OldBeta,
                "old_alpha" => MinecraftVersionType.OldAlpha,
                _ => null,
            };
            if (type.HasValue)
            {
                result.Add(new MinecraftVersion(item.GetProperty("id").GetString(), type.Value, item.GetProperty("releaseTime").GetDateTimeOffset(), new Uri(item.GetProperty("url").GetString())));
            }
        }
        return result;
    }

    private MinecraftLauncher CreateLauncher(LauncherSettings settings)
    {
        MinecraftLauncherParameters parameters = MinecraftLauncherParameters.CreateDefault(CreateGamePath(settings), _http);
        // DownloadConcurrency is passed as both of the first two limits; 2048 is passed as the
        // third argument.
        parameters.GameInstaller = new ParallelGameInstaller(settings.DownloadConcurrency, settings.DownloadConcurrency, 2048, _http);

        return new MinecraftLauncher(parameters);
    }

    public static MinecraftPath CreateGamePath(LauncherSettings settings)
    {
        // CmlLib exposes mutable path segments. Assign all settled values before returning.
        MinecraftPath gamePath = new(Path.GetFullPath(settings.GameDirectory));
        // With no separate run directory, everything lives under the game directory.
        if (string.IsNullOrEmpty(settings.RunDirectory)) return gamePath;
        // The returned path's base is the run directory, while versions, libraries, assets,
        // runtime and resources still point into the game directory. Several run directories can
        // therefore share one set of downloaded files.
        return new(Path.GetFullPath(settings.RunDirectory))
        {
            Versions = gamePath.Versions,
            Library = gamePath.Library,
            Assets = gamePath.Assets,
            Runtime = gamePath.Runtime,
            Resource = gamePath.Resource
        };
    }

    public IReadOnlyList<string> GetInstalledVersionIds(LauncherSettings settings)
    {
        string versionsDirectory = Path.Combine(settings.GameDirectory, "versions");
        if (!Directory.Exists(versionsDirectory))
        {
            return Array.Empty<string>();
        }

        // A subfolder counts as installed only if it holds a JSON file with its own name, for
        // example versions/1.20.1/1.20.1.json. Sorting is by string, not by version number, so
        // "1.9" comes before "1.21" because '9' sorts above '2'.
        return Directory.EnumerateDirectories(versionsDirectory)
            .Select(Path.GetFileName)
            .Where(id => id is not null && File.Exists(Path.Combine(versionsDirectory, id, id + ".json")))
            .Select(id => id!)
            .OrderByDescending(id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<GameInstance> GetInstalledInstances(LauncherSettings settings)
    {
        List<GameInstance> instances = new();
        foreach (string id in GetInstalledVersionIds(settings))
        {
            string dir = Path.Combine(settings.GameDirectory, "versions", id);
            MinecraftVersionType? type = default;
            int? java = default;
            bool modded = false;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, id + ".json")));
                // A version counts as modded if it inherits from another version or its ID
                // contains "fabric" or "forge"; the second test also matches IDs containing
                // "neoforge".
                modded = doc.RootElement.TryGetProperty("inheritsFrom", out _)
                         || id.Contains("fabric", StringComparison.OrdinalIgnoreCase)
                         || id.Contains("forge", StringComparison.OrdinalIgnoreCase);
                if (doc.RootElement.TryGetProperty("type", out var t))
                    type = t.GetString() switch
                    {
                        "release" => MinecraftVersionType.Release,
                        "snapshot" => MinecraftVersionType.Snapshot,
                        "old_beta" => MinecraftVersionType.OldBeta,
                        "old_alpha" => MinecraftVersionType.OldAlpha,
                        _ => null
                    };
                // The Java major version is read only when it is stored as an integer; any other
                // shape leaves java null.
                if (doc.RootElement.TryGetProperty("javaVersion", out var jv)
                    && jv.TryGetProperty("majorVersion", out var mv) && mv.TryGetInt32(out var major))
                    java = major;
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
            {
                // Damaged metadata still appears as a normal instance computed from its ID.
                _logger.LogWarning(ex, "Could not read local metadata for {Version}", id);
            }
            // Runs after either the try or the catch, so a version whose JSON is unreadable is
            // still listed, with null type, null Java version and modded false.
            instances.Add(new GameInstance(id, id, dir, id, type, java, modded));
        }
        return instances;
    }

    public void DeleteVersionFiles(LauncherSettings settings, string versionId)
    {
        // Checked before taking any lock, so deleting is refused while LaunchAsync holds the
        // running flag.
        if (IsGameRunning) throw new InvalidOperationException("请先关闭 Minecraft 再删除版本。");
        SafePaths.NoLinks(settings.GameDirectory);
        // FileShare.None makes this open fail with an IOException if an install or launch already
        // holds the lock file, so deletion never overlaps them.
        using var contentLock = new FileStream(Path.Combine(settings.GameDirectory, ".bririro-content.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string root = Path.GetFullPath(Path.Combine(settings.GameDirectory, "versions"));
        string folder = Path.GetFullPath(Path.Combine(root, versionId));
        // The resolved folder's parent must equal the versions root. IDs that are blank, "." or
        // "..", or that contain characters invalid in file names, are rejected before anything is
        // deleted.
        if (string.IsNullOrWhiteSpace(versionId) || versionId is "." or ".." || versionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !string.Equals(Path.GetDirectoryName(folder), root, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("游戏版本编号无效。", nameof(versionId));
        if (Directory.Exists(settings.GameDirectory) && (File.GetAttributes(settings.GameDirectory) & FileAttributes.ReparsePoint) != 0
            || Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("游戏目录包含链接，已停止删除以保护其他文件。");
        // A version with no folder counts as already deleted and returns without error.
        if (!Directory.Exists(folder)) return;
        // Every other installed version is scanned. One whose JSON names this version in
        // inheritsFrom stops the delete with an InvalidOperationException. That exception is not
        // caught by the JsonException handler, so it reaches the caller.
        foreach (string other in GetInstalledVersionIds(settings).Where(x => x != versionId))
        {
            try
            {
                string jsonFile = SafePaths.Under(settings.GameDirectory, $"versions/{other}/{other}.json");
                // JSON files larger than 4 MiB (4 * 1024 * 1024 = 4,194,304 bytes) are skipped, as
                // are files that fail to parse, so neither can block the delete.
                if (new FileInfo(jsonFile).Length > 4 * 1024 * 1024) continue;
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(jsonFile));
                if (doc.RootElement.TryGetProperty("inheritsFrom", out var parent) && string.Equals(parent.GetString(), versionId, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"{other} 依赖此版本。请先移除其客户端定义；存档与配置会保留。");
            }
            catch (JsonException) { }
        }
        SafePaths.NoLinks(folder);
        SafePaths.NoLinks(Path.Combine(folder, versionId + ".json"));
        SafePaths.NoLinks(Path.Combine(folder, versionId + ".jar"));
        // Only the version's JSON and JAR are removed; other files in the folder stay.
        File.Delete(Path.Combine(folder, versionId + ".json"));
        File.Delete(Path.Combine(folder, versionId + ".jar"));
        // The folder itself is removed only when nothing else remains in it, so leftover files
        // keep the folder in place.
        if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        _logger.LogInformation("Deleted version files for {Version} under {Root}", versionId, root);
    }

    public async Task InstallAsync(string versionId, LauncherSettings settings, IProgress<GameInstallStatus>? progress, CancellationToken token)
    {
        LastServerPresetStatus = "";
        // Validate is called before the game directory is created; the lock is then held for the
        // whole install, including every retry.
        settings.Validate();
        Directory.CreateDirectory(settings.GameDirectory);
        using var contentLock = new FileStream(Path.Combine(settings.GameDirectory, ".bririro-content.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Any ID containing "..", not just an exact "..", is rejected, along with blank IDs and
        // characters invalid in file names.
        if (string.IsNullOrWhiteSpace(versionId) || versionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || versionId.Contains(".."))
            throw new ArgumentException("游戏版本编号无效。", nameof(versionId));
        MinecraftLauncher launcher = CreateLauncher(settings);
        Stopwatch timer = Stopwatch.StartNew();
        long lastBytes = 0, totalBytes = 0;
        double lastSeconds = 0, currentSpeed = 0;
        int completed = 0, total = 0;
        string message = "正在分析并检查所需文件";
        long lastUiTick = 0;
        // Both progress callbacks run on installer threads, because InlineProgress calls them
        // directly. They share the counters and lastUiTick, so all reads and writes go through
        // this lock, and Report is called outside it.
        object progressGate = new();
        progress?.Report(new GameInstallStatus(message, 0, 0, 0, 0, 0));
        InlineProgress<InstallerProgressChangedEventArgs> fileProgress = new(e =>
        {
            GameInstallStatus? snapshot = null;
            lock (progressGate)
            {
                completed = e.ProgressedTasks;
                total = e.TotalTasks;
                message = e.Name ?? "正在安装游戏文件";
                long now = Stopwatch.GetTimestamp();
                // Stopwatch.Frequency / 5 ticks is 200 ms. Since lastUiTick is shared by both
                // callbacks, the two together send at most about five updates a second.
                if (now - lastUiTick >= Stopwatch.Frequency / 5)
                {
                    lastUiTick = now;
                    // The byte count here is lastBytes, the value from the last byte sample that
                    // was throttled through, so it can lag the true count by up to 200 ms.
                    snapshot = new GameInstallStatus(message, completed, total, lastBytes, totalBytes, currentSpeed);
                }
            }
            if (snapshot is not null) progress?.Report(snapshot);
        });
        InlineProgress<ByteProgress> byteProgress = new(e =>
        {
            GameInstallStatus? snapshot = null;
            lock (progressGate)
            {
                long now = Stopwatch.GetTimestamp();
                // The total is updated on every callback, but speed and lastBytes change only when
                // the throttle lets a sample through.
                totalBytes = e.TotalBytes;
                // Keep this bridge cheap; speed is an estimate, not an exact download metric.
                if (now - lastUiTick >= Stopwatch.Frequency / 5)
                {
                    double seconds = timer.Elapsed.TotalSeconds;
                    // Speed is bytes gained since the last sample divided by elapsed seconds, with
                    // the gap floored at 0.1 s. For example, 1,000,000 bytes over 0.5 s gives
                    // 2,000,000 B/s, while 50,000 bytes over 0.02 s is divided by 0.1 and gives
                    // 500,000 B/s.
                    currentSpeed = Math.Max(0, (e.ProgressedBytes - lastBytes) / Math.Max(0.1, seconds - lastSeconds));
                    lastBytes = e.ProgressedBytes;
                    lastSeconds = seconds;
                    lastUiTick = now;
                    snapshot = new GameInstallStatus(message, completed, total, e.ProgressedBytes, totalBytes, currentSpeed);
                }
            }
            if (snapshot is not null) progress?.Report(snapshot);
        });
        try
        {
            // Up to three attempts. After a failed first attempt the loop waits 2 s, after a
            // failed second attempt it waits 4 s, and a third failure is not caught here, so it
            // reaches the outer handler.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    await launcher.InstallAsync(versionId, fileProgress, byteProgress, token);
                    if (settings.AddCommunityServerAfterInstall)
                    {
                        try
                        {
                            // A failure to add the server preset is logged and recorded in the
                            // status text but does not fail the install, which already succeeded.
                            var presetResult = await ServerListPreset.EnsureAsync(settings.GameDirectory, token);
                            LastServerPresetStatus = presetResult == ServerPresetResult.Added
                                ? "Harbor 服务器已加入多人列表。"
                                : "Harbor 服务器已在多人列表中。";
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
                        {
                            LastServerPresetStatus = "Harbor 服务器预置失败，原服务器列表已保留。";
                            _logger.LogWarning(ex,
                                          "Could not add Harbor server preset; existing server list preserved.");
                        }
                    }
                    else LastServerPresetStatus = "未添加社区服务器（可在下载页主动选择）。";
                    // Completed and total are both set to the task total, and lastBytes is used
                    // for both byte fields, so the bar shows full.
                    progress?.Report(new GameInstallStatus("安装完成，文件已验证", total, total, lastBytes, lastBytes, 0));
                    _logger.LogInformation("Minecraft {Version} installed in {Directory}", versionId, settings.GameDirectory);
                    break;
                }
                catch (Exception ex) when (attempt < 3 && !token.IsCancellationRequested && ex is not ArgumentException)
                {
                    _logger.LogWarning(ex, "Install {Version} attempt {Attempt} failed", versionId, attempt);
                    // After a failure, later attempts ask the shared mirror handler to stop
                    // preferring the mirror.
                    if (_mirror is not null) _mirror.PreferMirror = false; // next attempt uses official source (fallback)
                    progress?.Report(new GameInstallStatus($"下载失败，正在重试 {attempt}/3；改用官方源", completed, total, lastBytes, totalBytes, 0));
                    // Cancellation during the delay throws OperationCanceledException, which the
                    // outer filter lets through without an error log.
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), token);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Minecraft {Version} installation failed", versionId);
            throw;
        }
        finally
        {
            // Runs on success, failure or cancellation, so the mirror preference always ends up
            // true, whatever it was before the install.
            if (_mirror is not null) _mirror.PreferMirror = true;
        }
    }

    public static async Task<int?> GetJavaMajorAsync(string path, CancellationToken token = default)
    {
        try
        {
            // javaw has no console output, so the java executable in the same folder, when
            // present, is run in its place.
            if (Path.GetFileName(path).Equals("javaw.exe", StringComparison.OrdinalIgnoreCase))
            {
                string console = Path.Combine(Path.GetDirectoryName(path) ?? "", "java.exe");
                if (File.Exists(console)) path = console;
            }
            ProcessStartInfo info = new(path, "-version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            using Process? process = Process.Start(info);
            if (process == null) return null;
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            // Both streams are drained while waiting for exit, because a child process can block
            // on a full pipe that nobody reads. The -version text can appear on stderr, so both
            // streams are captured.
            Task<string> stderr = process.StandardError.ReadToEndAsync(timeout.Token), stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { try { process.Kill(); } catch (InvalidOperationException) { } return null; }
            string output = await stderr + "\n" + await stdout;
            // Takes the first number after "version " and a quote, plus an optional second number.
            Match match = Regex.Match(output, "version [\\\"](?<major>\\d+)(?:\\.(?<minor>\\d+))?");
            if (!match.Success) return null;
            int major = int.Parse(match.Groups["major"].Value);
            // The old "1.x" scheme maps to its minor number, so "1.8.0_392" gives 8, while
            // "17.0.2" gives 17.
            return major == 1 && match.Groups["minor"].Success ? int.Parse(match.Groups["minor"].Value) : major;
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException) { return null; }
    }

    public async Task<int> LaunchAsync(string versionId, PlayerAccount account, LauncherSettings settings, IProgress<string>? status, CancellationToken token, bool joinCommunity = false)
    {
        // Only the caller that changes the flag from 0 to 1 continues. This check sits outside the
        // try, so a rejected caller does not reset the flag the running game owns.
        if (Interlocked.CompareExchange(ref _gameRunning, 1, 0) != 0)
            throw new InvalidOperationException("已有 Minecraft 游戏正在运行，请先关闭它。");
        try
        {
        if (account.Kind != AccountKind.Offline) throw new InvalidOperationException("当前版本仅支持离线账户。");
        // The run directory falls back to the game directory, matching CreateGamePath.
        string runDir = Path.GetFullPath(string.IsNullOrEmpty(settings.RunDirectory) ? settings.GameDirectory : settings.RunDirectory);
        SafePaths.NoLinks(runDir);
        Directory.CreateDirectory(runDir);
        using var contentLock = new FileStream(Path.Combine(settings.GameDirectory, ".bririro-content.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // When the run directory is the game directory, a second open of the same lock file with
        // FileShare.None would fail, so the second lock is skipped.
        using var runLock = string.Equals(runDir, Path.GetFullPath(settings.GameDirectory), StringComparison.OrdinalIgnoreCase)
            ? null
            : new FileStream(Path.Combine(runDir, ".bririro-content.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        status?.Report("检测 Java");
        (string java, int major) = await ResolveJavaAsync(versionId, settings, token, true, status);
        status?.Report($"启动中 · Java {major}");
        MinecraftLauncher launcher = CreateLauncher(settings);
        MLaunchOption option = new()
        {
            Session = CreateOfflineSession(account),
            JavaPath = java,
            MaximumRamMb = settings.AutoMemory ? MemoryBudget.ForCurrentMachine() : settings.MemoryMiB,
            ScreenWidth = settings.WindowWidth,
            ScreenHeight = settings.WindowHeight,
            GameLauncherName = "BririRo",
            GameLauncherVersion = ProductVersion.Version,
        };
        // 25565 is the standard Minecraft server port.
        if (joinCommunity) { option.ServerIp = TorsavexCommunityService.Address; option.ServerPort = 25565; }
        if (!string.IsNullOrWhiteSpace(settings.JvmArguments))
            option.ExtraJvmArguments = [MArgument.FromCommandLine(settings.JvmArguments)];
        // Cancel stops the Process we already started.
        using Process process = await launcher.BuildProcessAsync(versionId, option, token);
        // Redirection must be set before Start, or the StandardOutput and StandardError readers
        // used below are unavailable.
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        if (!process.Start()) throw new InvalidOperationException("Java 进程未能启动。");
        status?.Report("游戏运行中 · Minecraft " + versionId);
        _logger.LogInformation("Minecraft {Version} started (PID {Pid}) with offline player {Player}", versionId, process.Id, account.PlayerName);
        // Game output is copied to the logger line by line while the process runs; stderr lines
        // are logged as warnings.
        Task stdout = ReadLogAsync(process.StandardOutput, false), stderr = ReadLogAsync(process.StandardError, true);
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed, the code waits for the exit and
            // lets the log readers finish before rethrowing, so nothing outlives the call.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            await Task.WhenAll(stdout, stderr);
            throw;
        }
        await Task.WhenAll(stdout, stderr);
        _logger.LogInformation("Minecraft exited with code {ExitCode}", process.ExitCode);
        return process.ExitCode;
        } catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogError(ex, "Minecraft {Version} launch failed", versionId); throw; } finally { Volatile.Write(ref _gameRunning, 0); }
    }

    public static MSession CreateOfflineSession(PlayerAccount account)
    {
        // Rejects non-offline accounts and player names that fail OfflineAccount.IsValidName.
        if (account.Kind != AccountKind.Offline || !OfflineAccount.IsValidName(account.PlayerName)) throw new ArgumentException("无效的离线账户。", nameof(account));

        // BririRo supports offline play only. A local account UUID makes skins, server state and logs stable.
        MSession session = MSession.CreateOfflineSession(account.PlayerName);
        // Format "N" gives 32 hex digits with no hyphens, so the same account always gets the same
        // UUID.
        session.UUID = account.Id.ToString("N");
        return session;
    }

    private async Task ReadLogAsync(StreamReader reader, bool error)
    {
        string? line;
        // Ends when the process closes the stream, which is why LaunchAsync can await both readers
        // after exit.
        while ((line = await reader.ReadLineAsync()) != null)
        {
            if (error) _logger.LogWarning("[Minecraft] {Line}", line);
            else _logger.LogInformation("[Minecraft] {Line}", line);
        }
    }

    /// <summary>Reports progress synchronously on the calling thread.</summary>
    private sealed class InlineProgress<T>(Action<T> action) : IProgress<T>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, this does not post to a captured synchronization context. The
        /// callback runs on whatever thread reports, which is why the callbacks in InstallAsync
        /// need their own lock.
        /// </summary>
        public void Report(T value) => action(value);
    }
}
