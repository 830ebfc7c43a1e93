using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using CmlLib.Core;
using CmlLib.Core.Installers;
using BririRo.Core.Models;
using BririRo.Update;
using Microsoft.Extensions.Logging;

namespace BririRo.App.Services;

/// <summary>Finds, checks and installs the Java that a version's JSON chain asks for; writes version diagnostics.</summary>
public sealed partial class MinecraftGameService
{
    /// <summary>
    /// Order: the configured JavaPath, the version's Mojang runtime under the game's runtime folder,
    /// a runtime found by JavaCatalog, and only then (install) the Mojang runtime through CmlLib.
    /// Callers already hold the game directory's content lock, so it is not opened here.
    /// </summary>
    public async Task<(string Java, int Major)> ResolveJavaAsync(string versionId, LauncherSettings settings, CancellationToken token, bool install, IProgress<string>? status)
    {
        ValidateVersionId(versionId);
        status?.Report("检测 Java · 读取 " + versionId + " 的版本信息");
        bool installed = false;
        (IReadOnlyList<string> Chain, int Major, string? Component) version;
        try { version = ReadVersionChain(settings, versionId); }
        catch (FileNotFoundException) when (install)
        {
            // A version that is not installed yet gets its files and runtime in one go.
            await InstallJavaRuntimeAsync(versionId, null, settings, status, token);
            installed = true;
            version = ReadVersionChain(settings, versionId);
        }
        int major = version.Major;
        status?.Report($"检测 Java {major} · {versionId}");
        string configured = settings.JavaPath.Trim().Trim('"');
        int? configuredMajor = null;
        if (configured.Length > 0)
        {
            configuredMajor = await GetJavaMajorAsync(configured, token);
            if (configuredMajor is int found && Fits(found, major)) return (configured, found);
        }
        string? runtime = RuntimeJava(settings, version.Component);
        if (runtime is not null && await GetJavaMajorAsync(runtime, token) is int runtimeMajor && Fits(runtimeMajor, major)) return (runtime, runtimeMajor);
        status?.Report($"检测 Java {major} · 扫描本机 Java");
        // The exact major is preferred; the catalog's own order (newest first) breaks ties.
        foreach (JavaInstallation item in (await JavaCatalog.ScanAsync(settings.GameDirectory, null, token)).OrderBy(x => x.Major != major))
            if (Fits(item.Major, major)) return (item.Path, item.Major);
        if (!install)
            throw new InvalidOperationException(configuredMajor is int wrong
                ? $"所设 Java 为 {wrong}，而 {versionId} 需要 Java {major}。请检测或自动安装适配的 Java。"
                : $"{versionId} 需要 Java {major}，未找到可用的本机 Java。请自动安装 Java。");
        if (!installed) await InstallJavaRuntimeAsync(versionId, major, settings, status, token);
        runtime = RuntimeJava(settings, version.Component);
        if (runtime is not null && await GetJavaMajorAsync(runtime, token) is int installedMajor && Fits(installedMajor, major)) return (runtime, installedMajor);
        throw new InvalidDataException($"Java {major} 运行时安装后仍无法运行，请检查游戏目录后重试。");
    }

    /// <summary>Java 16 and later also run on a newer major; Java 8 versions need Java 8 itself.</summary>
    private static bool Fits(int found, int required) => found == required || required >= 16 && found > required;

    private static void ValidateVersionId(string versionId)
    {
        if (string.IsNullOrWhiteSpace(versionId) || versionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || versionId.IndexOfAny(['/', '\\', ':']) >= 0 || versionId.Contains(".."))
            throw new ArgumentException("游戏版本编号无效。", nameof(versionId));
    }

    /// <summary>
    /// Follows inheritsFrom from the version to its base. The first javaVersion on the way wins; a
    /// chain without one is an old version that runs on Java 8 (Mojang's "jre-legacy").
    /// </summary>
    private static (IReadOnlyList<string> Chain, int Major, string? Component) ReadVersionChain(LauncherSettings settings, string versionId)
    {
        List<string> chain = [];
        int? major = null;
        string? component = null;
        for (string? id = versionId; id is not null; )
        {
            ValidateVersionId(id);
            if (chain.Contains(id, StringComparer.OrdinalIgnoreCase) || chain.Count >= 8) throw new InvalidDataException($"{versionId} 的版本继承关系循环或过长。");
            chain.Add(id);
            string file = SafePaths.Under(settings.GameDirectory, $"versions/{id}/{id}.json");
            if (!File.Exists(file)) throw new FileNotFoundException($"缺少版本文件 {id}.json，请先安装或修复 {versionId}。", file);
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(file));
            JsonElement root = document.RootElement;
            if (major is null && root.TryGetProperty("javaVersion", out JsonElement java) && java.TryGetProperty("majorVersion", out JsonElement value) && value.TryGetInt32(out int number))
            {
                major = number;
                component = java.TryGetProperty("component", out JsonElement name) ? name.GetString() : null;
            }
            id = root.TryGetProperty("inheritsFrom", out JsonElement parent) ? parent.GetString() : null;
        }
        if (major is null) return (chain, 8, "jre-legacy");
        // The component becomes a folder name under the runtime directory.
        if (component is not null && !Regex.IsMatch(component, "^[A-Za-z0-9._-]{1,64}$")) throw new InvalidDataException($"{versionId} 的 Java 运行时名称无效。");
        return (chain, major.Value, component);
    }

    /// <summary>The version's Mojang runtime as CmlLib lays it out: &lt;runtime&gt;/&lt;component&gt;/bin/java.</summary>
    private static string? RuntimeJava(LauncherSettings settings, string? component)
    {
        if (component is null) return null;
        string bin = SafePaths.Under(CreateGamePath(settings).Runtime, component + "/bin");
        string[] names = OperatingSystem.IsWindows() ? ["javaw.exe", "java.exe"] : ["java"];
        return names.Select(name => Path.Combine(bin, name)).FirstOrDefault(File.Exists);
    }

    private async Task InstallJavaRuntimeAsync(string versionId, int? major, LauncherSettings settings, IProgress<string>? status, CancellationToken token)
    {
        string label = major is null ? "安装 Java" : $"安装 Java {major}";
        status?.Report(label + " · 下载 " + versionId + " 所需的 Mojang 运行时…");
        long last = 0;
        InlineProgress<InstallerProgressChangedEventArgs> files = new(e =>
        {
            // At most one status line per quarter second; the exchange lets one thread claim a slot.
            long now = Stopwatch.GetTimestamp(), previous = Interlocked.Read(ref last);
            if (now - previous > Stopwatch.Frequency / 4 && Interlocked.CompareExchange(ref last, now, previous) == previous)
                status?.Report($"{label} · {e.ProgressedTasks}/{e.TotalTasks} 个文件");
        });
        // CmlLib installs the version's runtime together with its other files.
        await CreateLauncher(settings).InstallAsync(versionId, files, null, token);
        _logger.LogInformation("Java runtime for Minecraft {Version} installed in {Directory}", versionId, settings.GameDirectory);
    }

    /// <summary>Version facts for a diagnostics archive: directories, installed versions and the selected chain. No account data.</summary>
    public string GetDiagnosticsText(LauncherSettings settings, string? selectedVersionId, string dataDirectory)
    {
        object? selected = null;
        if (selectedVersionId is not null)
        {
            try
            {
                var version = ReadVersionChain(settings, selectedVersionId);
                selected = new { id = selectedVersionId, chain = version.Chain, javaMajor = version.Major, javaComponent = version.Component, runtimeJava = RuntimeJava(settings, version.Component) };
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
            {
                selected = new { id = selectedVersionId, error = ex.Message };
            }
        }
        object[] installed;
        try
        {
            installed = GetInstalledVersionIds(settings).Select(id =>
            {
                try { var version = ReadVersionChain(settings, id); return (object)new { id, chain = version.Chain, javaMajor = version.Major }; }
                catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or ArgumentException or InvalidOperationException or UnauthorizedAccessException) { return new { id, error = ex.Message }; }
            }).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            installed = [new { error = ex.Message }];
        }
        return JsonSerializer.Serialize(new
        {
            gameDirectory = settings.GameDirectory,
            runDirectory = settings.RunDirectory,
            runtimeDirectory = CreateGamePath(settings).Runtime,
            dataDirectory,
            javaPath = settings.JavaPath,
            memoryMiB = settings.AutoMemory ? (int?)null : settings.MemoryMiB,
            autoMemory = settings.AutoMemory,
            gameRunning = IsGameRunning,
            installedVersions = installed,
            selectedVersion = selected
        }, new JsonSerializerOptions { WriteIndented = true });
    }
}
