/*
 * Lists the Fabric, Forge, NeoForge or Quilt loader versions for a Minecraft version, caching them
 * per loader and version for two minutes, and installs a chosen one. InstallAsync first checks the
 * choice against GetVersionsAsync, then takes a one-at-a-time gate and a file lock in the game
 * directory. Forge and NeoForge get a verifying game-file installer from GuardInstallerAsync.
 * Library installers fetch through Requests, which ties each request to the operation's token.
 * ModrinthDownload streams a file through manually followed redirects, checking its size and
 * SHA-512 and retrying on network errors.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using CmlLib.Core;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.Installer.Forge.Versions;
using CmlLib.Core.Installer.NeoForge;
using CmlLib.Core.Installer.NeoForge.Installers;
using CmlLib.Core.Installer.NeoForge.Versions;
using CmlLib.Core.ModLoaders.FabricMC;
using BririRo.Core.Models;
using BririRo.Update;

namespace BririRo.App.Services;

/// <summary>
/// Name is the exact string matched against the user's selection; Label only adds a stability or
/// recommendation tag for display.
/// </summary>
public sealed record LoaderVersion(string Name, string Label);
/// <summary>
/// IsNew is true when the installed id was absent from the version list taken before installing.
/// </summary>
public sealed record LoaderInstallResult(string VersionId, bool IsNew);

public sealed class ModLoaderService(HttpClient http, MinecraftGameService game)
{
    /// <summary>
    /// Lets library installers send through the shared client while also being cancelled by the
    /// operation token. Only method, URI, version settings and headers are copied, not request
    /// content.
    /// </summary>
    private sealed class RequestRelay(HttpClient inner, CancellationToken operation) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Cancels when either the operation token or the per-call token fires.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(operation, cancellationToken);
            // A new message is needed because the outer HttpClient has already marked the received
            // request as sent, and HttpClient refuses to send a request twice.
            using var forwarded = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Version = request.Version, VersionPolicy = request.VersionPolicy
            };
            foreach (var header in request.Headers) forwarded.Headers.TryAddWithoutValidation(header.Key, header.Value);
            // The body is buffered completely so it is read while the linked token source still
            // exists.
            return await inner.SendAsync(forwarded, HttpCompletionOption.ResponseContentRead, linked.Token);
        }
    }

    /// <summary>
    /// Allows one install at a time; InstallAsync polls it with a zero timeout, so a second install
    /// fails instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by "kind:minecraft"; the stored time decides whether an entry is still fresh.
    /// </summary>
    private readonly Dictionary<string, (DateTime When, LoaderVersion[] Items)> _cache = [];
    public bool IsInstalling { get; private set; }

    /// <summary>
    /// kind must be one of four lowercase names; minecraft must be 1 to 100 letters, digits, dots,
    /// underscores or hyphens with no "..", so "1.20.1" passes and "1..20" or "Fabric" as a kind
    /// fail.
    /// </summary>
    private static void Validate(string kind, string minecraft)
    {
        if (kind is not ("fabric" or "forge" or "neoforge" or "quilt"))
            throw new InvalidDataException("加载器类型无效。");
        if (!Regex.IsMatch(minecraft, "^[A-Za-z0-9._-]{1,100}$") || minecraft.Contains("..", StringComparison.Ordinal))
            throw new InvalidDataException("Minecraft 版本无效。");
    }

    public async Task<LoaderVersion[]> GetVersionsAsync(string kind, string minecraft, string directory, CancellationToken token)
    {
        Validate(kind, minecraft);
        token.ThrowIfCancellationRequested();
        var key = kind + ":" + minecraft;
        // A repeat call 90 seconds after a fetch returns the stored array without a request; after
        // 2 minutes it fetches again.
        if (_cache.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.When < TimeSpan.FromMinutes(2))
            return cached.Items;
        // The relay client is disposed when the method returns; the launcher is used only by the
        // Forge query.
        using var requests = Requests(token);
        var launcher = new MinecraftLauncher(new MinecraftPath(directory));
        // The default arm handles only "neoforge", because Validate has already rejected any other
        // kind.
        var versions = kind switch
        {
            "quilt" => await new QuiltProfileService(requests).GetVersionsAsync(minecraft, token),
            "fabric" => (await new FabricInstaller(requests).GetLoaders(minecraft)).Select(x =>
                new LoaderVersion(x.Version ?? throw new InvalidDataException("Fabric 返回无效版本。"),
                x.Version + (x.Stable ? " · 稳定版" : " · 测试版"))).ToArray(),
            "forge" => (await new ForgeInstaller(launcher, requests).GetForgeVersions(minecraft)).Select(x =>
                new LoaderVersion(x.ForgeVersionName, x.ForgeVersionName + (x.IsRecommendedVersion ? " · 推荐" :
                x.IsLatestVersion ? " · 最新" : ""))).ToArray(),
            _ => (await new NeoForgeVersionLoader(requests).GetNeoForgeVersions(minecraft)).Select(x =>
                new LoaderVersion(x.VersionName, x.VersionName)).ToArray()
        };
        token.ThrowIfCancellationRequested();
        // Keeps at most the first 500 entries, in the order the source returned them.
        versions = [.. versions.Take(500)];
        _cache[key] = (DateTime.UtcNow, versions);
        return versions;
    }

    public async Task<LoaderInstallResult> InstallAsync(string kind, string minecraft, string loader,
        LauncherSettings settings, IProgress<string>? status, IProgress<GameInstallStatus>? progress,
        CancellationToken token)
    {
        Validate(kind, minecraft);
        // The selection is checked before the gate is taken, and may be checked against a cached
        // list.
        var available = await GetVersionsAsync(kind, minecraft, settings.GameDirectory, token);
        if (!available.Any(x => x.Name == loader))
            throw new InvalidDataException("所选加载器不在该 Minecraft 版本的官方兼容清单中。");
        // The try block starts only after the gate is acquired, so the finally never releases a
        // gate this call does not hold.
        if (!await _gate.WaitAsync(0, token)) throw new InvalidOperationException("已有加载器安装任务。");
        IsInstalling = true;
        try
        {
            if (game.IsGameRunning) throw new InvalidOperationException("请先关闭 Minecraft，再安装加载器。");
            // Installs target the game directory itself, with the run directory cleared and server
            // registration turned off.
            var shared = settings with { RunDirectory = null, AddCommunityServerAfterInstall = false };
            // Case-insensitive snapshot used later to decide IsNew.
            var before = game.GetInstalledVersionIds(shared).ToHashSet(StringComparer.OrdinalIgnoreCase);
            string installed;
            // FileShare.None makes the open fail while another holder has the lock file open. The
            // lock covers only the loader step, not the later client install.
            using (new FileStream(SafePaths.Under(shared.GameDirectory, ".bririro-content.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            using (var requests = Requests(token))
            {
                token.ThrowIfCancellationRequested();
                status?.Report("安装 " + kind + " " + loader);
                // These parameters use the shared client directly, not the relay.
                var parameters = MinecraftLauncherParameters.CreateDefault(MinecraftGameService.CreateGamePath(shared), http);
                var launcher = new MinecraftLauncher(parameters);
                if (kind == "quilt")
                    installed = await new QuiltProfileService(requests).InstallProfileAsync(minecraft, loader,
                        shared.GameDirectory, token);
                else if (kind == "fabric")
                {
                    var installer = new FabricInstaller(requests);
                    var expected = FabricInstaller.GetVersionName(minecraft, loader);
                    // When the expected version JSON already exists, the Fabric install is skipped
                    // and the expected id is reused.
                    installed = File.Exists(SafePaths.Under(shared.GameDirectory, "versions/" + expected + "/" + expected + ".json")) ?
                        expected : await installer.Install(minecraft, loader, new MinecraftPath(shared.GameDirectory));
                }
                else
                {
                    // Forge and NeoForge run an installer under Java, so a runtime suitable for
                    // this Minecraft version is resolved first.
                    var java = await game.ResolveJavaAsync(minecraft, shared, token, true, status);
                    var directory = Path.GetDirectoryName(java.Java)!;
                    var console = Path.Combine(directory, "java.exe");
                    // Prefers java.exe in the same folder as the resolved runtime and falls back
                    // to the resolved path.
                    var javaPath = File.Exists(console) ? console : java.Java;
                    // Installers can emit frequent lines; forward only compact updates.
                    long lastOutput = 0;
                    // Reports a line only when more than a quarter second has passed since the
                    // last report, cut to 180 characters. The compare-exchange lets one of several
                    // simultaneous callbacks claim each slot. Because lastOutput starts at zero,
                    // the first line always gets through.
                    var output = new Progress<string>(line =>
                    {
                        long current = Stopwatch.GetTimestamp(), previous = Interlocked.Read(ref lastOutput);
                        if (current - previous > Stopwatch.Frequency / 4 &&
                            Interlocked.CompareExchange(ref lastOutput, current, previous) == previous)
                            status?.Report("安装器：" + line[..Math.Min(line.Length, 180)]);
                    });
                    (MinecraftLauncher launcher, VerifiedLoaderInstaller guard) verified;
                    if (kind == "forge")
                    {
                        var selected = (await new ForgeInstaller(launcher, requests).GetForgeVersions(minecraft))
                            .First(x => x.ForgeVersionName == loader);
                        var installerFile = selected.GetInstallerFile() ?? throw new InvalidDataException("该 Forge 版本没有支持的官方安装器。");
                        // Forge supplies the listed SHA-1 as a hash hint; NeoForge passes none.
                        verified = await GuardInstallerAsync(parameters, shared.GameDirectory,
                            installerFile.DirectUrl, installerFile.SHA1, token);
                        installed = await new ForgeInstaller(verified.launcher, requests).Install(selected,
                            new ForgeInstallOptions { JavaPath = javaPath, CancellationToken = token,
                                SkipIfAlreadyInstalled = false, InstallerOutput = output });
                        // A completed install is still rejected unless the guard reports that the
                        // installer file matched.
                        if (!verified.guard.Verified) throw new InvalidDataException("安装器未通过文件验证。");
                    }
                    else
                    {
                        var selected = (await new NeoForgeVersionLoader(requests).GetNeoForgeVersions(minecraft))
                            .FirstOrDefault(x => x.VersionName == loader && x.MinecraftVersion == minecraft) ??
                            throw new InvalidDataException("NeoForge 版本与所选 Minecraft 不匹配。");
                        var installerFile = selected.GetInstallerFile() ?? throw new InvalidDataException("该 NeoForge 版本没有官方安装器。");
                        verified = await GuardInstallerAsync(parameters, shared.GameDirectory,
                            installerFile.DirectUrl, null, token);
                        installed = await new NeoForgeInstaller(verified.launcher).Install(selected,
                            new NeoForgeInstallOptions { JavaPath = javaPath, CancellationToken = token,
                                SkipIfAlreadyInstalled = false, InstallerOutput = output });
                        if (!verified.guard.Verified) throw new InvalidDataException("安装器未通过文件验证。");
                    }
                }
                token.ThrowIfCancellationRequested();
            }
            status?.Report("校验加载器客户端与依赖");
            // Downloads the client and dependencies for the new version id, after the lock has
            // been released.
            await game.InstallAsync(installed, shared, progress, token);
            var result = ModrinthService.DetectInstance(shared.GameDirectory, installed, null);
            // Reads the installed instance back and requires its loader and Minecraft version to
            // equal the request.
            if (result.Loader != kind || result.MinecraftVersion != minecraft)
                throw new InvalidDataException("安装后的加载器元数据验证失败，请检查日志。");
            status?.Report("安装完成 · " + installed);
            return new LoaderInstallResult(installed, !before.Contains(installed));
        }
        finally { IsInstalling = false; _gate.Release(); }
    }

    /// <summary>
    /// Fetches the official hash for the installer URL and wraps the existing game installer in a
    /// VerifiedLoaderInstaller. The parameters object is modified in place, so any launcher built
    /// from it afterwards also uses the guard.
    /// </summary>
    private async Task<(MinecraftLauncher launcher, VerifiedLoaderInstaller guard)> GuardInstallerAsync(
        MinecraftLauncherParameters parameters, string root, string url, string? hashHint,
        CancellationToken token)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) throw new InvalidDataException("官方安装器地址无效。");
        var hash = await VerifiedLoaderInstaller.ReadOfficialHashAsync(http, uri, hashHint, token);
        var guard = new VerifiedLoaderInstaller(parameters.GameInstaller ??
            throw new InvalidDataException("未初始化游戏文件安装器。"), http, uri, hash, root);
        parameters.GameInstaller = guard;
        return (new MinecraftLauncher(parameters), guard);
    }

    /// <summary>
    /// A fresh client per operation with a 30-second timeout. Disposing it disposes only the relay,
    /// which does not dispose the shared client.
    /// </summary>
    private HttpClient Requests(CancellationToken token) => new(new RequestRelay(http, token))
    { Timeout = TimeSpan.FromSeconds(30) };
}

internal static class ModrinthDownload
{
    /// <summary>
    /// Requires a source accepted by TrustedFile, a size from 0 to 256 MiB, a 128-hex-digit SHA-512
    /// and a destination that does not exist yet.
    /// </summary>
    public static async Task ToFileAsync(HttpClient http, Uri source, long size, string sha512,
        string destination, IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        ModrinthService.TrustedFile(source.AbsoluteUri);
        if (size is < 0 or > 256L * 1024 * 1024 || !Regex.IsMatch(sha512, "^[A-Fa-f0-9]{128}$"))
            throw new InvalidDataException("下载缺少可信 SHA-512 或文件大小超限。");
        SafePaths.NoLinks(destination);
        if (File.Exists(destination)) throw new IOException("下载目标已存在，不覆盖。");
        bool created = false;
        try
        {
            // Retries only HttpRequestException, after 400 ms and then 800 ms; the third failure
            // and any other exception propagate.
            for (int attempt = 0; true; attempt++)
            {
                try
                {
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Each attempt gets its own eight-minute limit on top of the caller's token.
                    linked.CancelAfter(TimeSpan.FromMinutes(8));
                    using var response = await FetchAsync(http, source, linked.Token);
                    // A missing Content-Length is accepted; the byte count check below still
                    // applies.
                    if (response.Content.Headers.ContentLength is { } length && length != size)
                        throw new InvalidDataException("Modrinth 文件大小不符。");
                    await using var input = await response.Content.ReadAsStreamAsync(linked.Token);
                    // CreateNew refuses to overwrite. created records that this call made the
                    // file, so only that file is deleted on failure.
                    await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 65536, true);
                    created = true;
                    var watch = Stopwatch.StartNew();
                    byte[] buffer = new byte[65536];
                    long done = 0; var tick = TimeSpan.Zero;
                    using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA512);
                    for (int count; (count = await input.ReadAsync(buffer, linked.Token)) > 0; )
                    {
                        // Rejects a chunk that would exceed the expected size before writing it.
                        if (done + count > size) throw new InvalidDataException("下载文件超出官方大小。");
                        await output.WriteAsync(buffer.AsMemory(0, count), linked.Token);
                        hash.AppendData(buffer, 0, count);
                        done += count;
                        // Reports at most about every 120 ms; speed is bytes over elapsed seconds,
                        // so 10 MiB after 2 seconds shows 5 MiB/s.
                        if (watch.Elapsed - tick > TimeSpan.FromMilliseconds(120))
                        {
                            progress?.Report(new UpdateProgress("下载 " + Path.GetFileName(destination), done, size,
                                done / Math.Max(watch.Elapsed.TotalSeconds, .001)));
                            tick = watch.Elapsed;
                        }
                    }
                    // Both the exact length and the hash must match; hex letter case is ignored.
                    if (done != size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(sha512, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("文件完整性校验失败，已拒绝安装。");
                    // Flush(true) forces the data to disk before the loop exits successfully.
                    await output.FlushAsync(token); output.Flush(true); token.ThrowIfCancellationRequested(); break;
                }
                catch (HttpRequestException) when (attempt < 2)
                {
                    // Removes the partial file so the next attempt's CreateNew can succeed.
                    if (created && File.Exists(destination)) { File.Delete(destination); created = false; }
                    await Task.Delay(400 * (attempt + 1), token);
                }
            }
        }
        catch { if (created && File.Exists(destination)) File.Delete(destination); throw; }
    }

    /// <summary>
    /// Follows redirects by hand so that every hop is checked with TrustedFile. It makes at most
    /// six requests: the original plus five redirects.
    /// </summary>
    private static async Task<HttpResponseMessage> FetchAsync(HttpClient http, Uri source, CancellationToken token)
    {
        var current = source;
        for (int redirects = 0; redirects <= 5; redirects++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            var code = (int)response.StatusCode;
            if (code is 301 or 302 or 303 or 307 or 308)
            {
                var location = response.Headers.Location; response.Dispose();
                if (location is null) throw new InvalidDataException("下载重定向缺少地址。");
                // A relative Location is resolved against the URI that produced it.
                current = ModrinthService.TrustedFile(new Uri(current, location).AbsoluteUri); continue;
            }
            try
            {
                response.EnsureSuccessStatusCode();
                // Checks the URI that was finally requested as well, in case the client followed a
                // redirect itself.
                var final = response.RequestMessage?.RequestUri;
                if (final is not null) ModrinthService.TrustedFile(final.AbsoluteUri);
                return response;
            }
            catch { response.Dispose(); throw; }
        }
        // Reached only when all six responses were redirects.
        throw new InvalidDataException("下载重定向次数超限。");
    }
}
