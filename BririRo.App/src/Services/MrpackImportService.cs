/*
 * Imports a pack archive as a new, separate game version and leaves the version it builds on
 * unchanged. Inspect validates the archive and its Modrinth index, or hands off to PrismPackFormat
 * when the index is absent, and returns a plan bound to the archive's SHA-256. ImportAsync takes
 * that plan and inspects again, picks an installed parent version, and downloads the listed files
 * into a staging folder. It then extracts the override entries there, moves the folder into place,
 * and writes the version JSON last. The _gate semaphore and IsInstalling are shared by all imports
 * on one instance, and a lock file serialises the content step.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using CmlLib.Core;
using LauncherSettings = BririRo.Core.Models.LauncherSettings;
using BririRo.Core.Services;
using BririRo.Update;

namespace BririRo.App.Services;

/// <summary>
/// 导入 Modrinth 整合包为独立版本隔离。
/// 管理方式：写独立目录 versions/BririRo-Pack-&lt;uuid&gt;
/// 原版本保持不变。
/// </summary>
public sealed class MrpackImportService
{
    /// <summary>
    /// For paths with more than one segment, only the first segment is checked against this set,
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Folders = new(StringComparer.OrdinalIgnoreCase)
    {
        "mods", "config", "defaultconfigs", "resourcepacks", "shaderpacks", "kubejs",
        "scripts", "datapacks", "saves", "patchouli_books", "fancymenu", "defaultoptions"
    };
    /// <summary>
    /// Game files sitting directly at the instance root must be one of these exact names.
    /// </summary>
    private static readonly HashSet<string> RootFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "options.txt", "optionsof.txt", "optionsshaders.txt", "servers.dat"
    };
    /// <summary>
    /// Path.GetExtension returns only the last extension, so "mods/a.dll" is rejected while
    /// "mods/a.jar" passes this check.
    /// </summary>
    private static readonly HashSet<string> Executables = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".bat", ".cmd", ".ps1", ".vbs", ".msi", ".msix", ".com", ".scr",
        ".lnk", ".url", ".reg", ".sh"
    };
    private readonly HttpClient _http;
    private readonly MinecraftGameService _game;
    /// <summary>
    /// Holds one import at a time; ImportAsync waits zero milliseconds, so a second caller fails at
    /// once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    public MrpackImportService(HttpClient http, MinecraftGameService game) { _http = http; _game = game; }
    /// <summary>
    /// Also read by the download progress callback, which drops reports once the import has
    /// finished.
    /// </summary>
    public bool IsInstalling { get; private set; }

    /// <summary>
    /// Returns its input unchanged so callers can validate inline. With gameFile false, only the
    /// path's syntax is checked, which is how raw archive entry names are screened.
    /// </summary>
    public static string ValidatePath(string path, bool gameFile = true)
    {
        // The colon test covers drive letters and alternate data streams, and the slash tests
        // reject rooted or Windows-style paths.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 180 || path.Contains('\\') || path.StartsWith('/') || path.Contains(':'))
        {
            throw new InvalidDataException("整合包路径不安全。");
        }
        var seg = path.Split('/');
        // An empty segment catches "a//b"; the device-name pattern also matches names such as
        // "nul.txt" through the "(?:\.|$)" tail.
        if (seg.Any(x => x is "" or "." or ".." || x.EndsWith('.') || x.EndsWith(' ') || x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(x, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase)))
            throw new InvalidDataException("整合包路径包含非法文件名。");
        // For example, "options.txt" and "mods/x.jar" pass, while "mods/x.exe", "readme.md" (not a
        // root file) and "foo/bar" (folder not listed) are rejected.
        if (gameFile && (Executables.Contains(Path.GetExtension(path)) || (seg.Length == 1 ? !RootFiles.Contains(path) : !Folders.Contains(seg[0]))))
            throw new InvalidDataException("此版暂不支持整合包文件：" + path);
        return path;
    }

    public static MrpackPlan Inspect(string file)
    {
        // The archive is hashed before it is opened as a ZIP, then rewound, so the plan's hash
        // covers the exact bytes that were inspected.
        SafePaths.NoLinks(file); using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length > 512L * 1024 * 1024) throw new InvalidDataException("整合包归档超过 512 MiB。");
        string sha = Convert.ToHexString(SHA256.HashData(input)); input.Position = 0;
        using var arch = new ZipArchive(input, ZipArchiveMode.Read);
        // These sizes are the uncompressed lengths declared in the entry headers; extraction in
        // ImportAsync checks the real byte counts against them.
        if (arch.Entries.Count > 20000 || arch.Entries.Sum(x => x.Length) > 2147483648L) throw new InvalidDataException("整合包展开体积或文件数量超限。");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); int overrides = 0;
        foreach (var raw in arch.Entries)
        {
            // Trimming the slash makes a directory entry "mods/" and a file "mods" collide in the
            // duplicate set.
            string p = raw.FullName.TrimEnd('/'); ValidatePath(p, false);
            // In the upper 16 bits of the external attributes, file type 0xA000 marks a Unix
            // symlink; 0x400 is the Windows reparse-point attribute.
            if (!paths.Add(p) || ((raw.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (raw.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("整合包包含重复路径或文件链接。");
            if (!raw.FullName.EndsWith('/'))
            {
                if (raw.Length > 256L * 1024 * 1024) throw new InvalidDataException("整合包单文件超过 256 MiB。");
                // Only override entries get the full game-file check here; other entries have
                // passed the syntax check above.
                string? rel = OverridePath(raw.FullName);
                if (rel is not null) { ValidatePath(rel); overrides++; }
            }
        }
        var entry = arch.GetEntry("modrinth.index.json");
        // Without a Modrinth index, the Prism handler receives the already-open archive and the
        // hash computed above.
        if (entry is null) return PrismPackFormat.Inspect(file, sha, arch);
        if (arch.GetEntry("mmc-pack.json") is not null) throw new InvalidDataException("归档同时包含两种实例清单，不能确定格式。");
        if (entry.Length > 4L * 1024 * 1024) throw new InvalidDataException("整合包清单过大。");
        using var doc = JsonDocument.Parse(ZipIntegrity.ReadManifest(entry)); var root = doc.RootElement;
        // A missing property makes GetProperty throw KeyNotFoundException rather than
        // InvalidDataException.
        if (root.GetProperty("formatVersion").GetInt32() != 1 || root.GetProperty("game").GetString() != "minecraft") throw new InvalidDataException("整合包格式版本不受支持。");
        if (string.IsNullOrWhiteSpace(root.GetProperty("versionId").GetString())) throw new InvalidDataException("整合包缺少版本标识。");
        string name = root.GetProperty("name").GetString()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64) throw new InvalidDataException("整合包名称无效。");
        var deps = root.GetProperty("dependencies");
        foreach (var d in deps.EnumerateObject()) if (d.Name is not ("minecraft" or "fabric-loader" or "forge" or "neoforge" or "quilt-loader")) throw new InvalidDataException("暂不支持整合包依赖：" + d.Name);
        string mc = deps.GetProperty("minecraft").GetString() ?? throw new InvalidDataException("整合包缺少 Minecraft 版本。");
        // The result is discarded, so this call matters only for what it checks or throws on the
        // Minecraft version string.
        InstanceDirectories.Resolve(Path.GetTempPath(), mc, false);
        var loaders = deps.EnumerateObject().Where(x => x.Name != "minecraft").ToArray();
        if (loaders.Length > 1) throw new InvalidDataException("暂不支持多加载器整合包。");
        // "fabric-loader" becomes "fabric" and "quilt-loader" becomes "quilt"; "forge" and
        // "neoforge" stay as they are.
        string? loader = loaders.Length == 0 ? null : loaders[0].Name.Replace("-loader", "", StringComparison.Ordinal);
        string? loaderVersion = loaders.Length == 0 ? null : loaders[0].Value.GetString();
        var list = new List<MrpackFile>(); var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (var f in root.GetProperty("files").EnumerateArray())
        {
            // Targets are recorded before the env filter, so an unsupported entry still counts
            // toward duplicate detection.
            string path = ValidatePath(f.GetProperty("path").GetString()!); if (!targets.Add(path)) throw new InvalidDataException("整合包文件目标重复。");
            // A missing env or client key, or a null client value, is treated as required.
            string side = f.TryGetProperty("env", out var env) && env.TryGetProperty("client", out var c) ? c.GetString() ?? "required" : "required";
            if (side is not ("required" or "optional" or "unsupported")) throw new InvalidDataException("整合包环境声明无效。");
            if (side == "unsupported") continue;
            var hashes = f.GetProperty("hashes"); string sha512 = hashes.GetProperty("sha512").GetString() ?? "", sha1 = hashes.GetProperty("sha1").GetString() ?? ""; long size = f.GetProperty("fileSize").GetInt64();
            // The hashes must be 128 and 40 hex characters. SHA-1 is only format-checked, and
            // SHA-512 is what the download verifies.
            if (!Regex.IsMatch(sha512, "^[a-fA-F0-9]{128}$") || !Regex.IsMatch(sha1, "^[a-fA-F0-9]{40}$") || size is < 0 or > 256L * 1024 * 1024) throw new InvalidDataException("整合包文件哈希或大小无效。");
            string? url = null;
            // Each URL that TrustedFile rejects throws InvalidDataException and is skipped; the
            // first accepted one is used.
            foreach (var d in f.GetProperty("downloads").EnumerateArray()) try { url = ModrinthService.TrustedFile(d.GetString()).AbsoluteUri; break; } catch (InvalidDataException) { }
            if (url is null) throw new InvalidDataException("此版整合包只下载 Modrinth 官方 CDN 文件，未找到可用来源：" + path);
            // The total counts only files kept after the env filter, capped at 10000 files and 2
            // GiB.
            list.Add(new MrpackFile(path, url, size, sha512, side == "optional")); total += size; if (list.Count > 10000 || total > 2147483648L) throw new InvalidDataException("整合包下载总量超限。");
        }
        if (loader is null && list.Any(x => x.Path.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("整合包含模组但未声明加载器。");
        // The full path is stored so that ImportAsync reopens the same file no matter what the
        // working directory is.
        return new(Path.GetFullPath(file), sha, name, mc, loader, loaderVersion, list.ToArray(), overrides);
    }

    /// <summary>
    /// The slice lengths match the prefixes: "overrides/mods/a.jar" becomes "mods/a.jar", and
    /// "client-overrides/" is 17 characters long.
    /// </summary>
    private static string? OverridePath(string path) =>
        path.StartsWith("client-overrides/", StringComparison.Ordinal) ? path[17..] :
        path.StartsWith("overrides/", StringComparison.Ordinal) ? path[10..] : null;

    private static string? ContentPath(MrpackPlan plan, string path) =>
        plan.Format == "prism" ? PrismPackFormat.ContentPath(plan, path) : OverridePath(path);

    /// <summary>
    /// Returns the first installed version, other than a pack version, whose detected Minecraft and
    /// loader match the plan. The loader version is compared only when the plan names a loader, and
    /// versions whose detection fails are skipped.
    /// </summary>
    public string FindParent(MrpackPlan plan, LauncherSettings settings)
    {
        foreach (string id in _game.GetInstalledVersionIds(settings))
        {
            if (id.StartsWith("BririRo-Pack-", StringComparison.Ordinal)) continue;
            try
            {
                var instance = ModrinthService.DetectInstance(settings.GameDirectory, id, null);
                if (instance.MinecraftVersion == plan.Minecraft && instance.Loader == plan.Loader && (plan.Loader is null || instance.LoaderVersion == plan.LoaderVersion)) return id;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException) { }
        }
        throw new InvalidDataException("尚未找到 Minecraft " + plan.Minecraft + (plan.Loader is null ? "。" :
            $" 与 {plan.Loader} {plan.LoaderVersion}。") + "点击「校验 / 准备所需游戏版本」，或在下载页安装后重新检查。" );
    }

    public async Task<MrpackResult> ImportAsync(MrpackPlan preview, LauncherSettings settings, bool includeOptional,
        IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        // If the gate is busy, this throws before the try block, so the finally never releases a
        // semaphore that was not taken.
        if (_game.IsGameRunning || !await _gate.WaitAsync(0, token)) throw new InvalidOperationException("请先结束游戏或其他整合包任务。");
        IsInstalling = true; string? stage = null;
        try
        {
            token.ThrowIfCancellationRequested();
            // Inspecting again instead of trusting the preview, then comparing hashes, catches an
            // archive that was replaced since it was previewed.
            var plan = Inspect(preview.Archive);
            token.ThrowIfCancellationRequested();
            if (plan.Sha256 != preview.Sha256) throw new InvalidDataException("整合包已发生变化，请重新预览。");
            string parent = FindParent(plan, settings);
            var launcher = new MinecraftLauncher(new MinecraftPath(settings.GameDirectory));
            var parentVersion = await launcher.GetVersionAsync(parent, token);
            // The new version reuses the parent's main jar; the Resolve call's result is
            // discarded.
            string jar = parentVersion.MainJarId;
            InstanceDirectories.Resolve(settings.GameDirectory, jar, false);
            string id = "BririRo-Pack-" + Guid.NewGuid().ToString("N");
            string run = InstanceDirectories.Resolve(settings.GameDirectory, id, true);
            string imports = SafePaths.Under(settings.GameDirectory, ".bririro-imports"); Directory.CreateDirectory(imports);
            // 内容准备与最终发布必须原子化，避免两个任务把整合包写入同一个版本目录。
            MrpackFile[] files;
            // FileShare.None makes any second opener fail with an IOException instead of waiting,
            // so a concurrent import fails fast.
            using (new FileStream(SafePaths.Under(settings.GameDirectory, ".bririro-content.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None))
            {
                stage = SafePaths.Under(imports, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
                files = plan.Files.Where(x => !x.Optional || includeOptional).ToArray();
                // Progress is keyed by path and keeps the maximum reported bytes per file, so a
                // retry or a late report cannot lower the total.
                long total = files.Sum(x => x.Size); var downloaded = new System.Collections.Concurrent.ConcurrentDictionary<string, long>(); var watch = Stopwatch.StartNew();
            // DownloadConcurrency is clamped to 1..8, so zero or negative settings still download.
            await Parallel.ForEachAsync(files, new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(settings.DownloadConcurrency, 1, 8), CancellationToken = token },
                async (file, fileToken) =>
                {
                    fileToken.ThrowIfCancellationRequested(); string target = SafePaths.Under(stage!, file.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    void Report(long bytes)
                    {
                        if (!IsInstalling) return;
                        downloaded.AddOrUpdate(file.Path, bytes, (_, old) => Math.Max(old, bytes));
                        // Speed is bytes divided by elapsed seconds, floored at 0.001 s to avoid
                        // dividing by zero; 10 MiB after 2 s reports 5 MiB/s.
                        long current = downloaded.Values.Sum(); progress?.Report(new($"下载与校验 {file.Path}", current, total, current / Math.Max(watch.Elapsed.TotalSeconds, .001)));
                    }
                    var item = new Progress<UpdateProgress>(p => Report(p.Bytes));
                    // The final Report counts the file at its full size even if the downloader
                    // never reported the last bytes.
                    await ModrinthDownload.ToFileAsync(_http, new(file.Url), file.Size, file.Sha512, target, item, fileToken); Report(file.Size);
                });
                using (var input = new FileStream(plan.Archive, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The archive is hashed again after the downloads, which can take a long time,
                    // so that extraction reads the bytes that were inspected.
                    if (Convert.ToHexString(SHA256.HashData(input)) != plan.Sha256) throw new InvalidDataException("整合包已发生变化。");
                    input.Position = 0;
                    using (var arch = new ZipArchive(input, ZipArchiveMode.Read))
                    {
                        progress?.Report(new("解压包内游戏文件", 0, 0, 0));
                        // OrderBy on a bool puts false first, so plain overrides are written
                        // before client-overrides, and FileMode.Create lets the client copy win on
                        // a shared target.
                        foreach (var raw in arch.Entries.Where(x => !x.FullName.EndsWith('/') && ContentPath(plan, x.FullName) is not null).OrderBy(x => x.FullName.StartsWith("client-overrides/", StringComparison.Ordinal)))
                        {
                            token.ThrowIfCancellationRequested(); string target = SafePaths.Under(stage, ValidatePath(ContentPath(plan, raw.FullName)!)); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                            await using var source = raw.Open();
                            await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                            {
                                var buffer = new byte[65536]; long copied = 0; uint crc = ZipIntegrity.Initial; int read;
                                while ((read = await source.ReadAsync(buffer, token)) != 0)
                                {
                                    // Stops as soon as the stream produces more than the
                                    // header-declared length, rather than after writing all of it.
                                    copied += read; if (copied > raw.Length) throw new InvalidDataException("整合包文件展开长度不符。");
                                    crc = ZipIntegrity.Append(crc, buffer, read); await output.WriteAsync(buffer.AsMemory(0, read), token);
                                }
                                // Under-length output and CRC mismatches are rejected only after
                                // the whole entry has been copied.
                                if (copied != raw.Length) throw new InvalidDataException("整合包文件被截断。"); ZipIntegrity.Verify(crc, raw);
                                // Flush(true) also flushes the operating system buffers to disk
                                // before the stage is moved.
                                await output.FlushAsync(token); output.Flush(true);
                            }
                        }
                    }
                }
                token.ThrowIfCancellationRequested();

                // This metadata file lands in the run directory, which is why the returned file
                // count subtracts one.
                UpdateJson.WriteDurable(Path.Combine(stage, ".bririro-pack.json"), new
                {
                    packVersionId = id, parentVersion = parent,
                    name = plan.Name, sha256 = plan.Sha256, format = plan.Format, minecraft = plan.Minecraft,
                    loader = plan.Loader, loaderVersion = plan.LoaderVersion, importedAt = DateTimeOffset.UtcNow
                });
                SafePaths.NoLinks(run); Directory.CreateDirectory(Path.GetDirectoryName(run)!);
                // Clearing stage stops the finally block from deleting the directory that has just
                // been moved into place.
                Directory.Move(stage, run); stage = null;
                // 最后一步才创建启动入口：崩溃时不会留下一个无法启动的半成品版本 JSON。
                string vdir = SafePaths.Under(settings.GameDirectory, "versions/" + id); if (Directory.Exists(vdir)) throw new IOException("整合包版本目录已存在，不覆盖。");
                Directory.CreateDirectory(vdir);
                // The version inherits from the parent and points at the parent's jar, so
                // launching uses the parent's game files and libraries.
                UpdateJson.WriteDurable(Path.Combine(vdir, id + ".json"), new
                {
                    id, inheritsFrom = parent, jar, type = "release",
                    time = DateTimeOffset.UtcNow, releaseTime = DateTimeOffset.UtcNow
                });
                // The count subtracts one for the .bririro-pack.json written into the stage, so
                // only game files are reported.
                return new(id, plan.Name, run, Directory.EnumerateFiles(run, "*", SearchOption.AllDirectories).Count() - 1);
            }
        }
        finally { try { if (stage is not null && Directory.Exists(stage)) { SafePaths.NoLinks(stage); Directory.Delete(stage, true); } } finally { IsInstalling = false; _gate.Release(); } }
    }
}
