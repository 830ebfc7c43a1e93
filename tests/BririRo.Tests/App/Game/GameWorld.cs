/*
 * Builds a temp .minecraft folder and an HttpClient chain, BmclMirrorHandler over TestHandler,
 * that serves Files. Files maps a path suffix to bytes and holds a tiny Mojang and Fabric release,
 * the Fabric loader jar with its .sha1, and Mojang's Java runtime index whose bin/java is a shell
 * script. Every hash and size inside the JSON is computed from the served bytes, so downloads
 * verify. The constructor does all of this synchronously, and StartAsync must run before
 * SettingsPage or Session is used. A before hook, when given, sees each request first and can
 * override Answer.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BririRo.App.Services;
using BririRo.App.ViewModels;
using BririRo.Core.Config;
using BririRo.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace BririRo.Tests.App.Game;

/// <summary>
/// A temp game directory plus a tiny Mojang/Fabric world the test serves itself: a version manifest,
/// one version JSON, a client jar, one library, an asset index with one object, Fabric meta.
/// Requests are answered by the longest known path that ends the request path, so the mirror's
/// rewritten addresses (/maven, /assets prefixes) find the same files.
/// </summary>
public sealed class GameWorld : IDisposable
{
    public const string Version = "1.20.1";
    public const string Fabric = "0.15.0";
    public string Root { get; } = Directory.CreateTempSubdirectory("bririro-game-").FullName;
    public string GameDirectory => Path.Combine(Root, ".minecraft");
    public Dictionary<string, byte[]> Files { get; } = [];
    public TestHandler Handler { get; }
    public BmclMirrorHandler Mirror { get; }
    public HttpClient Http { get; }
    public MinecraftGameService Game { get; }
    public JsonObject VersionJson { get; }

    /// <summary>
    /// javaMajor sets both the version's required Java major and the runtime's version name; a
    /// non-null response from before wins over Answer.
    /// </summary>
    public GameWorld(int javaMajor = 17, Func<HttpRequestMessage, HttpResponseMessage?>? before = null)
    {
        byte[] client = Encoding.UTF8.GetBytes("client jar " + Version), library = Encoding.UTF8.GetBytes("demo library"),
            icon = Encoding.UTF8.GetBytes("icon bytes"), loader = Encoding.UTF8.GetBytes("fabric loader");
        string iconHash = Sha1(icon);
        // The index is built before VersionJson because its sha1 and size go into assetIndex.
        byte[] index = Json(new JsonObject { ["objects"] = new JsonObject { ["icons/icon.png"] = new JsonObject { ["hash"] = iconHash, ["size"] = icon.Length } } });
        VersionJson = new JsonObject
        {
            ["id"] = Version, ["type"] = "release", ["mainClass"] = "net.minecraft.client.main.Main", ["assets"] = "5",
            ["releaseTime"] = "2023-06-12T13:25:51+00:00", ["time"] = "2023-06-12T13:25:51+00:00",
            ["javaVersion"] = new JsonObject { ["component"] = "java-runtime-gamma", ["majorVersion"] = javaMajor },
            ["assetIndex"] = new JsonObject { ["id"] = "5", ["sha1"] = Sha1(index), ["size"] = index.Length, ["totalSize"] = icon.Length, ["url"] = $"https://piston-meta.mojang.com/v1/packages/{Sha1(index)}/5.json" },
            ["downloads"] = new JsonObject { ["client"] = new JsonObject { ["sha1"] = Sha1(client), ["size"] = client.Length, ["url"] = $"https://piston-data.mojang.com/v1/objects/{Sha1(client)}/client.jar" } },
            ["libraries"] = new JsonArray(new JsonObject
            {
                ["name"] = "com.example:demo:1.0",
                ["downloads"] = new JsonObject { ["artifact"] = new JsonObject { ["path"] = "com/example/demo/1.0/demo-1.0.jar", ["sha1"] = Sha1(library), ["size"] = library.Length, ["url"] = "https://libraries.minecraft.net/com/example/demo/1.0/demo-1.0.jar" } }
            }),
            ["arguments"] = new JsonObject
            {
                ["game"] = new JsonArray("--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}", "--assetsDir", "${assets_root}",
                    "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}", "--accessToken", "${auth_access_token}", "--userType", "${user_type}", "--versionType", "${version_type}"),
                ["jvm"] = new JsonArray("-Djava.library.path=${natives_directory}", "-cp", "${classpath}")
            }
        };
        // Serialized once here: the served bytes and the manifest's sha1 are fixed, so later edits
        // to VersionJson change neither.
        byte[] version = Json(VersionJson);
        // Besides the real release, the manifest lists a snapshot and an entry of unknown type;
        // their sha1 of 00 has no served file.
        Files["/mc/game/version_manifest_v2.json"] = Json(new JsonObject
        {
            ["latest"] = new JsonObject { ["release"] = Version, ["snapshot"] = Version },
            ["versions"] = new JsonArray(
                new JsonObject { ["id"] = Version, ["type"] = "release", ["url"] = $"https://piston-meta.mojang.com/v1/packages/{Sha1(version)}/{Version}.json", ["time"] = "2023-06-12T13:25:51+00:00", ["releaseTime"] = "2023-06-12T13:25:51+00:00", ["sha1"] = Sha1(version), ["complianceLevel"] = 1 },
                new JsonObject { ["id"] = "23w18a", ["type"] = "snapshot", ["url"] = "https://piston-meta.mojang.com/v1/packages/00/23w18a.json", ["time"] = "2023-05-03T12:00:00+00:00", ["releaseTime"] = "2023-05-03T12:00:00+00:00", ["sha1"] = "00", ["complianceLevel"] = 1 },
                new JsonObject { ["id"] = "future", ["type"] = "unknown_kind", ["url"] = "https://piston-meta.mojang.com/v1/packages/00/future.json", ["time"] = "2023-05-03T12:00:00+00:00", ["releaseTime"] = "2023-05-03T12:00:00+00:00", ["sha1"] = "00", ["complianceLevel"] = 1 })
        });
        // The older manifest name serves the same bytes.
        Files["/mc/game/version_manifest.json"] = Files["/mc/game/version_manifest_v2.json"];
        Files[$"/{Sha1(version)}/{Version}.json"] = version;
        Files[$"/{Sha1(index)}/5.json"] = index;
        Files[$"/{Sha1(client)}/client.jar"] = client;
        Files["/com/example/demo/1.0/demo-1.0.jar"] = library;
        // Asset objects are fetched under the first two hex characters of their hash, followed by
        // the full hash.
        Files[$"/{iconHash[..2]}/{iconHash}"] = icon;
        // Fabric meta: the loader list and the profile of the one loader.
        Files[$"/v2/versions/loader/{Version}"] = Json(new JsonArray(new JsonObject
        {
            ["loader"] = new JsonObject { ["separator"] = ".", ["build"] = 1, ["maven"] = "net.fabricmc:fabric-loader:" + Fabric, ["version"] = Fabric, ["stable"] = true },
            ["intermediary"] = new JsonObject { ["maven"] = "net.fabricmc:intermediary:" + Version, ["version"] = Version, ["stable"] = true }
        }));
        // The profile inherits from 1.20.1. Its loader library carries only a maven name, a base
        // URL, a sha1 and a size, and the jar is served at the path that follows the maven
        // coordinates.
        Files[$"/v2/versions/loader/{Version}/{Fabric}/profile/json"] = Json(new JsonObject
        {
            ["id"] = $"fabric-loader-{Fabric}-{Version}", ["inheritsFrom"] = Version, ["releaseTime"] = "2023-12-01T00:00:00+0000", ["time"] = "2023-12-01T00:00:00+0000",
            ["type"] = "release", ["mainClass"] = "net.fabricmc.loader.impl.launch.knot.KnotClient",
            ["arguments"] = new JsonObject { ["game"] = new JsonArray(), ["jvm"] = new JsonArray("-DFabricMcEmu= net.minecraft.client.main.Main ") },
            ["libraries"] = new JsonArray(new JsonObject { ["name"] = "net.fabricmc:fabric-loader:" + Fabric, ["url"] = "https://maven.fabricmc.net/", ["sha1"] = Sha1(loader), ["size"] = loader.Length })
        });
        Files[$"/net/fabricmc/fabric-loader/{Fabric}/fabric-loader-{Fabric}.jar"] = loader;
        // The .sha1 file holds the loader's hex hash as ASCII.
        Files[$"/net/fabricmc/fabric-loader/{Fabric}/fabric-loader-{Fabric}.jar.sha1"] = Encoding.ASCII.GetBytes(Sha1(loader));
        // Mojang's Java runtime index and the runtime's manifest; its bin/java is a stand-in script.
        byte[] java = Encoding.UTF8.GetBytes(StandInJava($"{javaMajor}.0.8"));
        byte[] runtime = Json(new JsonObject { ["files"] = new JsonObject
        {
            ["bin"] = new JsonObject { ["type"] = "directory" },
            ["bin/java"] = new JsonObject { ["type"] = "file", ["executable"] = true, ["downloads"] = new JsonObject { ["raw"] = new JsonObject { ["sha1"] = Sha1(java), ["size"] = java.Length, ["url"] = $"https://piston-data.mojang.com/v1/objects/{Sha1(java)}/java" } } }
        } });
        // A local function, so each platform key gets its own JsonArray; a JsonNode can have only
        // one parent, and sharing one instance would throw.
        JsonArray Runtime() => new(new JsonObject { ["manifest"] = new JsonObject { ["sha1"] = Sha1(runtime), ["size"] = runtime.Length, ["url"] = $"https://piston-meta.mojang.com/v1/packages/{Sha1(runtime)}/manifest.json" }, ["version"] = new JsonObject { ["name"] = $"{javaMajor}.0.8" } });
        // Listed under both linux and windows-x64 so the same index works on either test host.
        Files["/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json"] = Json(new JsonObject
        { ["linux"] = new JsonObject { ["java-runtime-gamma"] = Runtime() }, ["windows-x64"] = new JsonObject { ["java-runtime-gamma"] = Runtime() } });
        Files[$"/{Sha1(runtime)}/manifest.json"] = runtime;
        Files[$"/{Sha1(java)}/java"] = java;
        // The ?? falls back to Answer whenever before is unset or returns null.
        Handler = new TestHandler(request => before?.Invoke(request) ?? Answer(request));
        // Requests pass through the mirror before reaching the test handler, and the game service
        // also receives the mirror itself.
        Mirror = new BmclMirrorHandler(Handler);
        Http = new HttpClient(Mirror);
        Game = new MinecraftGameService(Http, NullLogger.Instance, Mirror);
        Directory.CreateDirectory(GameDirectory);
    }

    public TestDesktop Desktop { get; } = new();
    public string DataDirectory => Path.Combine(Root, "data");
    public SettingsViewModel SettingsPage { get; private set; } = null!;
    public LauncherSession Session { get; private set; } = null!;

    /// <summary>The settings page and the session, made from the data directory as AppServices makes them.</summary>
    public async Task<GameWorld> StartAsync()
    {
        var store = new JsonSettingsStore(DataDirectory);
        // The with expression copies the default settings and changes only the theme.
        SettingsPage = new SettingsViewModel(store, Settings() with { Theme = AppTheme.Light }, new ThemeService(), Desktop, NullLogger.Instance, null);
        var stateStore = new LauncherStateStore(store.DataDirectory);
        // Session state lives in the same data directory as the settings file.
        Session = new LauncherSession(stateStore, await stateStore.LoadAsync(), GameDirectory);
        return this;
    }

    /// <summary>
    /// Download concurrency is 2, and java, when given, becomes the explicit Java path.
    /// </summary>
    public LauncherSettings Settings(string java = "") => new() { GameDirectory = GameDirectory, JavaPath = java, DownloadConcurrency = 2 };

    public HttpResponseMessage? Answer(HttpRequestMessage request)
    {
        string path = request.RequestUri!.AbsolutePath;
        // Picks the longest key that ends the request path; for example,
        // /maven/com/example/demo/1.0/demo-1.0.jar ends with the library key and gets its bytes.
        // Only the path is compared, never the host.
        string? key = Files.Keys.Where(path.EndsWith).OrderByDescending(x => x.Length).FirstOrDefault();
        if (key is null) return null;
        var response = TestHandler.Bytes(Files[key]);
        // Setting RequestMessage means code reading response.RequestMessage sees the request this
        // response answers.
        response.RequestMessage = request;
        return response;
    }

    /// <summary>Writes versions/&lt;id&gt;/&lt;id&gt;.json directly, without an install.</summary>
    public void WriteVersion(string id, JsonObject json)
    {
        Directory.CreateDirectory(Path.Combine(GameDirectory, "versions", id));
        File.WriteAllBytes(Path.Combine(GameDirectory, "versions", id, id + ".json"), Json(json));
    }

    /// <summary>
    /// A stand-in "java": answers -version on stderr the way java does, otherwise writes its
    /// arguments one a line to <paramref name="record"/> and exits with <paramref name="exit"/>.
    /// </summary>
    public string WriteJava(string path, string version, string? record = null, int exit = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, StandInJava(version, record, exit));
        // Marks the file user read, write and execute so it can be run; SetUnixFileMode is not
        // supported on Windows.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// With -version as the first argument, the script prints an openjdk version line to stderr and
    /// exits 0. Otherwise it writes each argument on its own line to record, if one is given, and
    /// exits with exit.
    /// </summary>
    private static string StandInJava(string version, string? record = null, int exit = 0) => "#!/bin/sh\n" +
        $"if [ \"$1\" = \"-version\" ]; then echo 'openjdk version \"{version}\" 2021-10-19' >&2; exit 0; fi\n" +
        (record is null ? "" : $"printf '%s\\n' \"$@\" > '{record}'\n") + $"exit {exit}\n";

    public static string Sha1(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();
    public static byte[] Json(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());
    public static HttpResponseMessage Status(HttpStatusCode code) => new(code);

    public void Dispose()
    {
        Http.Dispose();
        // Only IOException is swallowed, and the temp folder is then left in place.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
