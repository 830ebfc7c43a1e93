/*
 * Sets up a throwaway game directory with vanilla 1.20.1 and a Fabric profile on top of it, plus
 * an HttpClient whose handler serves byte bodies from Cdn by path and hands every other request to
 * Api. The private constructor writes the version files synchronously. CreateAsync then builds the
 * settings view model and the launcher session over a data folder and selects the Fabric version,
 * so Settings, Session and Effective are usable only after it. The static helpers build zips, mod
 * jars and lowercase hex hashes for the fake responses, and Dispose deletes the whole folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BririRo.App.Services;
using BririRo.App.ViewModels;
using BririRo.Core.Config;
using BririRo.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace BririRo.Tests.App.Content;

/// <summary>
/// A temp game directory holding Minecraft 1.20.1 (version JSON and a client jar whose version.json
/// gives the data version and data pack format) and a Fabric profile on top of it, selected in a
/// real session. HTTP is answered from <see cref="Cdn"/> (cdn.modrinth.com paths) and <see cref="Api"/>.
/// </summary>
public sealed class ContentWorld : IDisposable
{
    public const string Minecraft = "1.20.1", VersionId = "fabric-loader-0.15.0-1.20.1";
    public string Root { get; } = Directory.CreateTempSubdirectory("bririro-content-").FullName;
    public string GameDirectory => Path.Combine(Root, "game");
    public string Mods => Path.Combine(GameDirectory, "mods");
    /// <summary>
    /// Keyed by absolute path, such as /data/AANobbMI/versions/s1/sodium.jar, and consulted only
    /// when the host is cdn.modrinth.com.
    /// </summary>
    public Dictionary<string, byte[]> Cdn { get; } = [];
    public Func<HttpRequestMessage, HttpResponseMessage?>? Api { get; set; }
    public TestHandler Handler { get; }
    public HttpClient Http { get; }
    public MinecraftGameService Game { get; }
    public TestDesktop Desktop { get; } = new();
    public SettingsViewModel Settings { get; private set; } = null!;
    public LauncherSession Session { get; private set; } = null!;

    private ContentWorld()
    {
        // A CDN path missing from Cdn, or a request to any other host, falls through to Api; with
        // Api unset the lambda yields null.
        Handler = new TestHandler(request => request.RequestUri!.Host == "cdn.modrinth.com" && Cdn.TryGetValue(request.RequestUri.AbsolutePath, out var body)
            ? TestHandler.Bytes(body) : Api?.Invoke(request));
        Http = new HttpClient(Handler);
        Game = new MinecraftGameService(Http, NullLogger.Instance);
        var versions = Path.Combine(GameDirectory, "versions");
        Directory.CreateDirectory(Path.Combine(versions, Minecraft));
        Directory.CreateDirectory(Path.Combine(versions, VersionId));
        File.WriteAllText(Path.Combine(versions, Minecraft, Minecraft + ".json"), new JsonObject { ["id"] = Minecraft, ["type"] = "release" }.ToJsonString());
        // The world_version 3465 and the data pack version 15 are the values the schematic and
        // data pack tests later expect back.
        File.WriteAllBytes(Path.Combine(versions, Minecraft, Minecraft + ".jar"), Zip(("version.json", Text(new JsonObject
        {
            ["id"] = Minecraft, ["world_version"] = 3465, ["pack_version"] = new JsonObject { ["data"] = 15, ["resource"] = 15 }
        }.ToJsonString()))));
        // The profile links to vanilla only through inheritsFrom and to Fabric only through the
        // fabric-loader library entry.
        File.WriteAllText(Path.Combine(versions, VersionId, VersionId + ".json"), new JsonObject
        {
            ["id"] = VersionId, ["inheritsFrom"] = Minecraft, ["type"] = "release", ["mainClass"] = "net.fabricmc.loader.impl.launch.knot.KnotClient",
            ["libraries"] = new JsonArray(new JsonObject { ["name"] = "net.fabricmc:fabric-loader:0.15.0" })
        }.ToJsonString());
    }

    public static async Task<ContentWorld> CreateAsync()
    {
        var world = new ContentWorld();
        var data = Path.Combine(world.Root, "data");
        world.Settings = new SettingsViewModel(new JsonSettingsStore(data), new LauncherSettings { Theme = AppTheme.Light, GameDirectory = world.GameDirectory, DownloadConcurrency = 2 },
            new ThemeService(), world.Desktop, NullLogger.Instance, null);
        var store = new LauncherStateStore(data);
        world.Session = new LauncherSession(store, await store.LoadAsync(), world.GameDirectory);
        // Selecting the version here means any view model built afterwards sees the Fabric
        // instance as the current one.
        await world.Session.SelectVersionAsync(VersionId);
        return world;
    }

    public LauncherSettings Effective => Session.GetEffectiveSettings(VersionId, Settings.Snapshot());

    public static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive first writes the central directory, and without that ToArray would return an
        // incomplete zip.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries) { using var entry = zip.CreateEntry(name).Open(); entry.Write(data); }
        return buffer.ToArray();
    }

    /// <summary>A Fabric mod jar declaring one mod id.</summary>
    public static byte[] Mod(string id) => Zip(("fabric.mod.json", Text(new JsonObject { ["schemaVersion"] = 1, ["id"] = id, ["version"] = "1.0" }.ToJsonString())));

    public static string Sha512(byte[] data) => Convert.ToHexString(SHA512.HashData(data)).ToLowerInvariant();
    public static string Sha1(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();

    /// <summary>Waits for work a view model started without awaiting it.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // Polls at most 500 times, 10 ms apart, which is about five seconds. The final assert
        // turns a timeout into a test failure instead of letting the test carry on.
        for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    public void Dispose()
    {
        Http.Dispose();
        // Only IOException is swallowed, such as a file still held open, and the folder is then
        // left behind; other errors propagate.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
