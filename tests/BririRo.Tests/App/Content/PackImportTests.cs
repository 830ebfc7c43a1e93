/*
 * Tests .mrpack import. A pack holding one downloadable mod and one overrides file is imported
 * through PackImportViewModel into a new version that inherits from the Fabric profile and runs in
 * its own directory. Inspect must also refuse a file path that climbs out of the pack.
 */
using System.Text.Json.Nodes;
using BririRo.App.Services;
using BririRo.App.ViewModels;
using BririRo.Core.Services;
using Xunit;

namespace BririRo.Tests.App.Content;

public sealed class PackImportTests
{
    private static readonly byte[] PackMod = ContentWorld.Mod("packmod");

    /// <summary>
    /// The path argument becomes the index's one file path, so a test can plant a traversal. The
    /// dependencies name the same Minecraft version and Fabric loader as ContentWorld's profile.
    /// </summary>
    private static string WritePack(ContentWorld world, string path)
    {
        var index = new JsonObject
        {
            ["formatVersion"] = 1, ["game"] = "minecraft", ["versionId"] = "1.0", ["name"] = "Test Pack",
            ["files"] = new JsonArray(new JsonObject
            {
                ["path"] = path, ["fileSize"] = PackMod.Length, ["env"] = new JsonObject { ["client"] = "required", ["server"] = "required" },
                ["hashes"] = new JsonObject { ["sha1"] = ContentWorld.Sha1(PackMod), ["sha512"] = ContentWorld.Sha512(PackMod) },
                ["downloads"] = new JsonArray("https://cdn.modrinth.com/data/pack/versions/1/packmod.jar")
            }),
            ["dependencies"] = new JsonObject { ["minecraft"] = ContentWorld.Minecraft, ["fabric-loader"] = "0.15.0" }
        };
        var file = Path.Combine(world.Root, "test.mrpack");
        File.WriteAllBytes(file, ContentWorld.Zip(("modrinth.index.json", ContentWorld.Text(index.ToJsonString())), ("overrides/config/pack.txt", ContentWorld.Text("hello"))));
        return file;
    }

    [Fact]
    public async Task ImportingAnMrpackCreatesTheIsolatedInstanceAndItsVersionJson()
    {
        using var world = await ContentWorld.CreateAsync();
        world.Cdn["/data/pack/versions/1/packmod.jar"] = PackMod;
        var pack = WritePack(world, "mods/packmod.jar");
        // The last two arguments answer the file choice with this pack and the other prompt with
        // true.
        var import = new PackImportViewModel(new MrpackImportService(world.Http, world.Game), world.Settings, world.Session, world.Desktop, () => pack, () => true);
        await import.ChooseCommand.ExecuteAsync(null);
        // Status is passed as the assert message, so a failure shows why import is not allowed.
        Assert.True(import.CanImport, import.Status);
        await UiThread.Run(() => import.ImportCommand.ExecuteAsync(null));
        Assert.StartsWith("已导入 Test Pack", import.Status);
        var id = world.Session.SelectedVersionId!;
        Assert.StartsWith("BririRo-Pack-", id);
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(world.GameDirectory, "versions", id, id + ".json")))!;
        Assert.Equal(ContentWorld.VersionId, (string?)json["inheritsFrom"]);
        Assert.Equal(ContentWorld.Minecraft, (string?)json["jar"]);
        // Resolve with true names the instance's isolated run directory, where both the downloaded
        // mod and the override land.
        var run = InstanceDirectories.Resolve(world.GameDirectory, id, true);
        Assert.Equal(PackMod, File.ReadAllBytes(Path.Combine(run, "mods", "packmod.jar")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(run, "config", "pack.txt")));
        Assert.True(InstanceDirectories.IsImportedPack(world.GameDirectory, id));
        Assert.Equal(run, world.Session.GetEffectiveSettings(id, world.Settings.Snapshot()).RunDirectory);
    }

    [Fact]
    public async Task AnMrpackPathThatClimbsOutIsRefused()
    {
        using var world = await ContentWorld.CreateAsync();
        var pack = WritePack(world, "mods/../../escape.jar");
        // The two .. segments reach above the pack root, and the static Inspect rejects this from
        // the pack file alone.
        Assert.Throws<InvalidDataException>(() => MrpackImportService.Inspect(pack));
    }
}
