/*
 * Drives ContentBrowserViewModel against a faked Modrinth API and CDN. The tests cover the search
 * query facets, installing a mod together with its required dependency, refusing the whole install
 * when the dependency's declared hash is wrong, and the rule for download URLs. OpenAsync plants
 * both jars on the CDN, answers the search and the two version lists, and runs one search. Its
 * fabricApiHash argument decides whether Fabric API's declared sha512 matches its bytes.
 */
using System.Text.Json.Nodes;
using BririRo.App.Services;
using BririRo.App.ViewModels;
using Xunit;

namespace BririRo.Tests.App.Content;

public sealed class ModrinthContentTests
{
    /// <summary>
    /// Built once and shared; the tests compare the written files against these exact bytes.
    /// </summary>
    private static readonly byte[] Sodium = ContentWorld.Mod("sodium"), FabricApi = ContentWorld.Mod("fabric-api");

    /// <summary>
    /// Each version has one game version, the fabric loader and one primary file whose URL is the
    /// CDN path the world serves. Its sha1 always matches the data, while its sha512 is whatever
    /// the caller passes.
    /// </summary>
    private static JsonObject Version(string id, string project, string name, string number, string file, byte[] data, string sha512, params JsonObject[] dependencies) => new()
    {
        ["id"] = id, ["project_id"] = project, ["name"] = name, ["version_number"] = number,
        ["game_versions"] = new JsonArray(ContentWorld.Minecraft), ["loaders"] = new JsonArray("fabric"),
        ["files"] = new JsonArray(new JsonObject
        {
            ["filename"] = file, ["url"] = $"https://cdn.modrinth.com/data/{project}/versions/{id}/{file}", ["size"] = data.Length, ["primary"] = true,
            ["hashes"] = new JsonObject { ["sha512"] = sha512, ["sha1"] = ContentWorld.Sha1(data) }
        }),
        ["dependencies"] = new JsonArray([.. dependencies])
    };

    /// <summary>Sodium needs Fabric API (required) and names an optional project that is never fetched.</summary>
    private static async Task<(ContentWorld World, ContentBrowserViewModel Browser)> OpenAsync(string fabricApiHash)
    {
        var world = await ContentWorld.CreateAsync();
        // These keys must equal the /data/{project}/versions/{id}/{file} paths that Version puts
        // into the file URLs.
        world.Cdn["/data/AANobbMI/versions/s1/sodium.jar"] = Sodium;
        world.Cdn["/data/P7dR8mSH/versions/f1/fabric-api.jar"] = FabricApi;
        // Only api.modrinth.com is answered. Sodium's version lists P7dR8mSH as required and
        // Optional1 as optional; Optional1 has no route here, so a request for it would get null.
        world.Api = request => request.RequestUri!.Host != "api.modrinth.com" ? null : request.RequestUri.AbsolutePath switch
        {
            "/v2/search" => TestHandler.Text(new JsonObject
            {
                ["hits"] = new JsonArray(new JsonObject { ["project_id"] = "AANobbMI", ["title"] = "Sodium", ["author"] = "jellysquid3", ["description"] = "Fast rendering", ["downloads"] = 1000, ["icon_url"] = null }),
                ["offset"] = 0, ["limit"] = 30, ["total_hits"] = 1
            }.ToJsonString()),
            "/v2/project/AANobbMI/version" => TestHandler.Text(new JsonArray(Version("s1", "AANobbMI", "Sodium 0.5", "0.5.0", "sodium.jar", Sodium, ContentWorld.Sha512(Sodium),
                new JsonObject { ["project_id"] = "P7dR8mSH", ["dependency_type"] = "required" }, new JsonObject { ["project_id"] = "Optional1", ["dependency_type"] = "optional" })).ToJsonString()),
            "/v2/project/P7dR8mSH/version" => TestHandler.Text(new JsonArray(Version("f1", "P7dR8mSH", "Fabric API 0.92", "0.92.0", "fabric-api.jar", FabricApi, fabricApiHash)).ToJsonString()),
            _ => null
        };
        var browser = new ContentBrowserViewModel(new ModrinthService(world.Http), world.Settings, world.Session, world.Desktop, world.Game);
        await browser.SearchCommand.ExecuteAsync(null);
        return (world, browser);
    }

    [Fact]
    public async Task SearchShowsThePageOfProjectsForTheInstanceVersionAndLoader()
    {
        var (world, browser) = await OpenAsync(ContentWorld.Sha512(FabricApi));
        using var _ = world;
        Assert.Equal(["Sodium"], browser.Projects.Select(x => x.Title));
        // The query is decoded so the JSON facet strings can be matched as plain text; Last takes
        // the most recent search request.
        var query = Uri.UnescapeDataString(world.Handler.Requests.Last(x => x.AbsolutePath == "/v2/search").Query);
        Assert.Contains("\"project_type:mod\"", query);
        Assert.Contains("\"versions:1.20.1\"", query);
        Assert.Contains("\"categories:fabric\"", query);
        Assert.Contains("index=downloads", query);
    }

    [Fact]
    public async Task InstallWritesTheModItsRequiredDependencyAndTheIndex()
    {
        var (world, browser) = await OpenAsync(ContentWorld.Sha512(FabricApi));
        using var _ = world;
        // The version list loads without the search awaiting it, so the test polls until a version
        // is selected.
        await ContentWorld.Until(() => browser.SelectedVersion is not null);
        await UiThread.Run(() => browser.InstallCommand.ExecuteAsync(null));
        Assert.Equal("安装完成，下次启动游戏时加载。", browser.Status);
        Assert.Equal(Sodium, File.ReadAllBytes(Path.Combine(world.Mods, "sodium.jar")));
        Assert.Equal(FabricApi, File.ReadAllBytes(Path.Combine(world.Mods, "fabric-api.jar")));
        var listed = new LocalContentManager(world.Game).List(world.Effective, ContentWorld.VersionId, "mod");
        // Fabric API, which is absent from the search hits, is described by its version name.
        // Sodium is described by its search title, Sodium, rather than by its version name, Sodium
        // 0.5.
        Assert.Equal(["Fabric API 0.92 · 0.92.0 · Modrinth", "Sodium · 0.5.0 · Modrinth"], listed.Select(x => x.Description));
        Assert.DoesNotContain(world.Handler.Requests, x => x.AbsolutePath.Contains("Optional1"));
    }

    [Fact]
    public async Task AWrongHashOnTheDependencyWritesNothing()
    {
        // Passing Sodium's hash as Fabric API's sha512 makes only the dependency fail
        // verification.
        var (world, browser) = await OpenAsync(ContentWorld.Sha512(Sodium));
        using var _ = world;
        await ContentWorld.Until(() => browser.SelectedVersion is not null);
        await UiThread.Run(() => browser.InstallCommand.ExecuteAsync(null));
        Assert.StartsWith("安装未完成：文件完整性校验失败", browser.Status);
        // Not even Sodium, whose hash is right, is left behind, and the index file and the
        // download folder are absent too.
        Assert.False(Directory.Exists(world.Mods) && Directory.EnumerateFileSystemEntries(world.Mods).Any());
        Assert.False(File.Exists(Path.Combine(world.GameDirectory, ".bririro-content.json")));
        Assert.False(Directory.Exists(Path.Combine(world.GameDirectory, ".bririro-downloads")));
    }

    [Fact]
    public void OnlyModrinthsCdnOverHttpsIsTrusted()
    {
        Assert.Equal("cdn.modrinth.com", ModrinthService.TrustedFile("https://cdn.modrinth.com/data/x/a.jar").Host);
        // Each of these is refused: plain http, a host that only begins with the CDN name, another
        // host, an explicit non-default port, and null.
        foreach (var url in new[] { "http://cdn.modrinth.com/data/x/a.jar", "https://cdn.modrinth.com.evil.example/a.jar", "https://evil.example/a.jar", "https://cdn.modrinth.com:8443/a.jar", null })
            Assert.Throws<InvalidDataException>(() => ModrinthService.TrustedFile(url));
    }
}
