// Stands in for CmlLib.Core's launcher (MinecraftPath, MinecraftLauncherParameters, MinecraftLauncher): own code written from BririRo's callers.
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CmlLib.Core.Files;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.Version;

namespace CmlLib.Core;

/// <summary>The folders of one game directory; every segment can be pointed elsewhere.</summary>
public class MinecraftPath
{
    public MinecraftPath(string basePath)
    {
        BasePath = Path.GetFullPath(basePath);
        Versions = Path.Combine(BasePath, "versions"); Library = Path.Combine(BasePath, "libraries");
        Assets = Path.Combine(BasePath, "assets"); Runtime = Path.Combine(BasePath, "runtime"); Resource = Path.Combine(BasePath, "resources");
    }
    public string BasePath { get; }
    public string Versions { get; set; }
    public string Library { get; set; }
    public string Assets { get; set; }
    public string Runtime { get; set; }
    public string Resource { get; set; }
    internal string VersionJson(string id) => Path.Combine(Versions, id, id + ".json");
    internal string VersionJar(string id) => Path.Combine(Versions, id, id + ".jar");
}

public sealed class MinecraftLauncherParameters
{
    private MinecraftLauncherParameters(MinecraftPath path, HttpClient http) { MinecraftPath = path; HttpClient = http; }
    internal MinecraftPath MinecraftPath { get; }
    internal HttpClient HttpClient { get; }
    public IGameInstaller? GameInstaller { get; set; }
    public static MinecraftLauncherParameters CreateDefault(MinecraftPath path, HttpClient http) =>
        new(path, http) { GameInstaller = new ParallelGameInstaller(Environment.ProcessorCount, 8, 1024, http) };
}

public sealed class MinecraftLauncher
{
    internal const string VersionManifest = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    internal const string RuntimeIndex = "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";
    private static readonly HttpClient SharedHttp = new();
    private readonly MinecraftLauncherParameters parameters;

    public MinecraftLauncher(MinecraftPath path) : this(MinecraftLauncherParameters.CreateDefault(path, SharedHttp)) { }
    public MinecraftLauncher(MinecraftLauncherParameters parameters) => this.parameters = parameters;
    internal MinecraftPath MinecraftPath => parameters.MinecraftPath;
    internal IGameInstaller GameInstaller => parameters.GameInstaller ?? throw new InvalidOperationException("未设置游戏文件安装器。");
    internal HttpClient HttpClient => parameters.HttpClient;

    /// <summary>Reads versions/&lt;id&gt;/&lt;id&gt;.json (fetched from Mojang's manifest when absent) and merges its inheritsFrom chain.</summary>
    public async Task<VersionMetadata> GetVersionAsync(string id, CancellationToken cancellationToken = default)
    {
        var chain = new List<VersionMetadata>();
        for (string? next = id; next is not null; next = chain[^1].InheritsFrom)
        {
            if (chain.Any(v => v.Id == next)) throw new InvalidDataException("版本继承关系出现循环：" + next);
            chain.Add(VersionMetadata.Parse(await ReadVersionJsonAsync(next, cancellationToken), next));
        }
        var merged = chain[^1];
        for (int i = chain.Count - 2; i >= 0; i--) merged = chain[i].InheritFrom(merged);
        return merged;
    }

    private async Task<JsonObject> ReadVersionJsonAsync(string id, CancellationToken token)
    {
        string path = MinecraftPath.VersionJson(id);
        if (!File.Exists(path))
        {
            var manifest = await GetJsonAsync(VersionManifest, token);
            var entry = manifest["versions"]?.AsArray().FirstOrDefault(v => (string?)v?["id"] == id)
                ?? throw new InvalidDataException("官方版本清单中没有此版本：" + id);
            await GameInstaller.Install([new GameFile(id + ".json") { Url = (string?)entry["url"], Path = path, Sha1 = (string?)entry["sha1"] }], null, null, token);
        }
        return JsonNode.Parse(await File.ReadAllTextAsync(path, token)) as JsonObject ?? throw new InvalidDataException("版本文件无效：" + path);
    }

    private async Task<JsonObject> GetJsonAsync(string url, CancellationToken token)
    {
        using var response = await HttpClient.GetAsync(url, token);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(token)) as JsonObject ?? throw new InvalidDataException("无效的 JSON：" + url);
    }

    private static GameFile Download(string name, JsonNode? download, string path) => new(name)
    { Url = (string?)download?["url"], Path = path, Sha1 = (string?)download?["sha1"], Size = (long?)download?["size"] ?? 0 };

    /// <summary>Checks and downloads everything the version needs: client jar, libraries, natives, assets, logging config and its Java runtime.</summary>
    public async ValueTask InstallAsync(string id, IProgress<InstallerProgressChangedEventArgs>? fileProgress, IProgress<ByteProgress>? byteProgress,
        CancellationToken cancellationToken = default)
    {
        var version = await GetVersionAsync(id, cancellationToken);
        var p = MinecraftPath;
        var files = new List<GameFile>();
        if (version.Client is { } client) files.Add(Download(version.MainJarId + ".jar", client, p.VersionJar(version.MainJarId)));
        files.AddRange(Libraries(version).Select(l => l.File).Where(f => !string.IsNullOrEmpty(f.Url)));
        if (version.LoggingFile is { } log) files.Add(Download("log_configs/" + log["id"], log, LogConfigPath(version)!));
        var copies = new List<(string From, string To)>();
        if (version.AssetIndex is { } index)
        {
            string indexId = (string?)index["id"] ?? "legacy", indexPath = Path.Combine(p.Assets, "indexes", indexId + ".json");
            await GameInstaller.Install([Download("assets/indexes/" + indexId + ".json", index, indexPath)], fileProgress, byteProgress, cancellationToken);
            var assets = JsonNode.Parse(await File.ReadAllTextAsync(indexPath, cancellationToken))!;
            string? copyRoot = (bool?)assets["map_to_resources"] == true ? p.Resource : (bool?)assets["virtual"] == true ? Path.Combine(p.Assets, "virtual", indexId) : null;
            foreach (var (name, obj) in assets["objects"]?.AsObject() ?? [])
            {
                string hash = (string)obj!["hash"]!, objectPath = Path.Combine(p.Assets, "objects", hash[..2], hash);
                files.Add(new GameFile("assets/" + name) { Url = $"https://resources.download.minecraft.net/{hash[..2]}/{hash}", Path = objectPath, Sha1 = hash, Size = (long?)obj["size"] ?? 0 });
                if (copyRoot is not null) copies.Add((objectPath, Path.Combine(copyRoot, name)));
            }
        }
        var (runtimeFiles, executables, links) = await RuntimeFilesAsync(version.JavaComponent, cancellationToken);
        files.AddRange(runtimeFiles);
        await GameInstaller.Install(files, fileProgress, byteProgress, cancellationToken);
        foreach (var (from, to) in copies)
            if (!File.Exists(to)) { Directory.CreateDirectory(Path.GetDirectoryName(to)!); File.Copy(from, to); }
        if (!OperatingSystem.IsWindows())
        {
            foreach (var file in executables) File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            foreach (var (link, target) in links)
                if (!File.Exists(link) && !Directory.Exists(link)) { Directory.CreateDirectory(Path.GetDirectoryName(link)!); File.CreateSymbolicLink(link, target); }
        }
    }

    private string? LogConfigPath(VersionMetadata version) =>
        version.LoggingFile is { } log ? Path.Combine(MinecraftPath.Assets, "log_configs", (string?)log["id"] ?? "client.xml") : null;

    // Mojang's runtime for the version, laid out under <Runtime>/<component> so that bin/java(.exe) sits there.
    private async Task<(List<GameFile> Files, List<string> Executables, List<(string Link, string Target)> Links)> RuntimeFilesAsync(string? component, CancellationToken token)
    {
        var result = (Files: new List<GameFile>(), Executables: new List<string>(), Links: new List<(string, string)>());
        if (string.IsNullOrEmpty(component)) return result;
        var index = await GetJsonAsync(RuntimeIndex, token);
        // Only two platform keys are used in this stub: windows-x64 on Windows and linux
        // everywhere else. CmlLib's own runtime lookup also chooses macOS, ARM and 32-bit entries.
        // If the component is missing under the chosen key, the method returns empty lists and no
        // runtime is installed.
        string platform = OperatingSystem.IsWindows() ? "windows-x64" : "linux";
        if (index[platform]?[component]?.AsArray().FirstOrDefault()?["manifest"]?["url"] is not JsonNode url) return result;
        var manifest = await GetJsonAsync((string)url!, token);
        string root = Path.Combine(MinecraftPath.Runtime, component);
        foreach (var (name, entry) in manifest["files"]?.AsObject() ?? [])
        {
            string path = Path.GetFullPath(Path.Combine(root, name));
            switch ((string?)entry?["type"])
            {
                case "directory": Directory.CreateDirectory(path); break;
                case "link": result.Links.Add((path, (string)entry!["target"]!)); break;
                case "file":
                    result.Files.Add(Download("runtime/" + component + "/" + name, entry!["downloads"]?["raw"], path));
                    if ((bool?)entry["executable"] == true) result.Executables.Add(path);
                    break;
            }
        }
        return result;
    }

    private sealed record LibraryFile(GameFile File, bool Native, JsonNode? Exclude);

    // Allowed libraries of the chain: classpath artifacts and, for libraries with a "natives" map, this OS's natives jar.
    private List<LibraryFile> Libraries(VersionMetadata version)
    {
        var result = new List<LibraryFile>();
        foreach (var library in version.Libraries)
        {
            if (!VersionRules.Allowed(library["rules"])) continue;
            string name = (string?)library["name"] ?? "";
            string baseUrl = (string?)library["url"] ?? "https://libraries.minecraft.net/";
            var downloads = library["downloads"];
            if (library["natives"] is JsonObject natives)
            {
                if ((string?)natives[VersionRules.OsName] is not { } classifier) continue;
                classifier = classifier.Replace("${arch}", VersionRules.Arch);
                var native = downloads?["classifiers"]?[classifier];
                string relative = (string?)native?["path"] ?? MavenPath(name, classifier);
                result.Add(new(Download(relative, native ?? Fallback(baseUrl, relative, library), Path.Combine(MinecraftPath.Library, relative)), true, library["extract"]?["exclude"]));
                if (downloads?["artifact"] is null) continue;
            }
            var artifact = downloads?["artifact"];
            if (downloads is not null && artifact is null) continue;
            string artifactPath = (string?)artifact?["path"] ?? MavenPath(name, null);
            result.Add(new(Download(artifactPath, artifact ?? Fallback(baseUrl, artifactPath, library), Path.Combine(MinecraftPath.Library, artifactPath)), false, null));
        }
        return result;
    }

    private static JsonObject Fallback(string baseUrl, string relative, JsonObject library) => new()
    { ["url"] = baseUrl.TrimEnd('/') + "/" + relative, ["sha1"] = (string?)library["sha1"], ["size"] = (long?)library["size"] };

    // "group:artifact:version[:classifier][@ext]" -> group/path/artifact/version/artifact-version[-classifier].ext
    private static string MavenPath(string name, string? classifier)
    {
        string ext = "jar";
        int at = name.IndexOf('@');
        if (at >= 0) { ext = name[(at + 1)..]; name = name[..at]; }
        var parts = name.Split(':');
        if (parts.Length < 3) throw new InvalidDataException("无效的库名称：" + name);
        classifier ??= parts.Length > 3 ? parts[3] : null;
        return $"{parts[0].Replace('.', '/')}/{parts[1]}/{parts[2]}/{parts[1]}-{parts[2]}{(classifier is null ? "" : "-" + classifier)}.{ext}";
    }

    /// <summary>Builds (does not start) the game process: natives extracted, classpath, JVM and game arguments filled in.</summary>
    public async Task<Process> BuildProcessAsync(string id, MLaunchOption option, CancellationToken cancellationToken = default)
    {
        var version = await GetVersionAsync(id, cancellationToken);
        var p = MinecraftPath;
        if (option.Session is null) throw new ArgumentException("缺少玩家会话。", nameof(option));
        if (version.MainClass is null) throw new InvalidDataException("版本缺少主类：" + id);
        var libraries = Libraries(version);
        string natives = Path.Combine(p.Versions, id, "natives");
        Directory.CreateDirectory(natives);
        foreach (var native in libraries.Where(l => l.Native))
        {
            var excluded = native.Exclude?.AsArray().Select(x => (string?)x).OfType<string>().ToArray() ?? [];
            using var zip = ZipFile.OpenRead(native.File.Path!);
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName.EndsWith('/') || excluded.Any(e => entry.FullName.StartsWith(e, StringComparison.Ordinal))) continue;
                string target = Path.GetFullPath(Path.Combine(natives, entry.FullName));
                if (!target.StartsWith(Path.GetFullPath(natives) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }
        }
        var classpath = libraries.Where(l => !l.Native).Select(l => l.File.Path!).Append(p.VersionJar(version.MainJarId)).Distinct().ToList();

        bool quickPlay = version.GameArguments.OfType<JsonObject>().Any(a => a["rules"]?.ToJsonString().Contains("is_quick_play_multiplayer") == true);
        bool server = !string.IsNullOrWhiteSpace(option.ServerIp);
        string serverAddress = option.ServerIp + ":" + (option.ServerPort > 0 ? option.ServerPort : 25565);
        var features = new Dictionary<string, bool>
        {
            ["has_custom_resolution"] = option.ScreenWidth > 0 && option.ScreenHeight > 0,
            ["is_quick_play_multiplayer"] = server && quickPlay,
        };
        var session = option.Session;
        string assetIndex = (string?)version.AssetIndex?["id"] ?? "legacy";
        var values = new Dictionary<string, string?>
        {
            ["auth_player_name"] = session.Username, ["auth_uuid"] = session.UUID, ["auth_access_token"] = session.AccessToken,
            ["auth_session"] = session.AccessToken, ["auth_xuid"] = "", ["clientid"] = "",
            ["user_type"] = session.UserType, ["user_properties"] = "{}", ["version_name"] = id, ["version_type"] = version.Type ?? "release",
            ["game_directory"] = p.BasePath, ["assets_root"] = p.Assets, ["assets_index_name"] = assetIndex,
            ["game_assets"] = Directory.Exists(Path.Combine(p.Assets, "virtual", assetIndex)) ? Path.Combine(p.Assets, "virtual", assetIndex) : assetIndex is "legacy" or "pre-1.6" ? p.Resource : p.Assets,
            ["natives_directory"] = natives, ["library_directory"] = p.Library, ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["classpath"] = string.Join(Path.PathSeparator, classpath), ["launcher_name"] = option.GameLauncherName ?? "minecraft-launcher",
            ["launcher_version"] = option.GameLauncherVersion ?? "2", ["resolution_width"] = option.ScreenWidth.ToString(),
            ["resolution_height"] = option.ScreenHeight.ToString(), ["quickPlayMultiplayer"] = serverAddress, ["path"] = LogConfigPath(version),
        };
        string Fill(string text) => Regex.Replace(text, @"\$\{([^}]+)\}", m => values.TryGetValue(m.Groups[1].Value, out var v) && v is not null ? v : m.Value);
        IEnumerable<string> Expand(IEnumerable<JsonNode> args) => args.SelectMany(a => a switch
        {
            JsonValue v => [(string)v!],
            JsonObject o when VersionRules.Allowed(o["rules"], features) => o["value"] is JsonArray many ? many.Select(x => (string)x!) : [(string)o["value"]!],
            _ => Array.Empty<string>(),
        }).Select(Fill);

        var jvm = Expand(version.JvmArguments).ToList();
        if (!version.JvmArguments.Any(a => a.ToJsonString().Contains("${classpath}")))
            jvm.InsertRange(0, ["-Djava.library.path=" + natives, "-cp", values["classpath"]!]);
        var game = new List<string>();
        if (version.LegacyArguments is { } legacy) game.AddRange(legacy.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Fill));
        game.AddRange(Expand(version.GameArguments));
        if (version.GameArguments.Count == 0 && features["has_custom_resolution"])
            game.AddRange(["--width", values["resolution_width"]!, "--height", values["resolution_height"]!]);
        if (server && !quickPlay) game.AddRange(["--server", option.ServerIp!, "--port", (option.ServerPort > 0 ? option.ServerPort : 25565).ToString()]);

        var start = new ProcessStartInfo(option.JavaPath ?? DefaultJava(version)) { UseShellExecute = false, WorkingDirectory = p.BasePath };
        if (option.MaximumRamMb > 0) start.ArgumentList.Add($"-Xmx{option.MaximumRamMb}M");
        foreach (var extra in option.ExtraJvmArguments ?? []) foreach (var value in extra.Values) start.ArgumentList.Add(value);
        foreach (var arg in jvm) start.ArgumentList.Add(arg);
        if (version.LoggingArgument is { } logging && values["path"] is not null && File.Exists(values["path"])) start.ArgumentList.Add(Fill(logging));
        start.ArgumentList.Add(version.MainClass);
        foreach (var arg in game) start.ArgumentList.Add(arg);
        return new Process { StartInfo = start };
    }

    private string DefaultJava(VersionMetadata version)
    {
        string java = Path.Combine(MinecraftPath.Runtime, version.JavaComponent ?? "", "bin", OperatingSystem.IsWindows() ? "javaw.exe" : "java");
        return version.JavaComponent is not null && File.Exists(java) ? java : "java";
    }
}
