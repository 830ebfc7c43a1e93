/*
 * Tests schematic import on an instance carrying litematica and malilib jars. A GZip NBT
 * Litematica file written with fNbt must be previewed with its format, data version and size, then
 * copied byte for byte into the game folder's schematics. The same file cut in half must be
 * refused with no preview.
 */
using BririRo.App.Services;
using BririRo.App.ViewModels;
using fNbt;
using Xunit;

namespace BririRo.Tests.App.Content;

public sealed class SchematicTests
{
    /// <summary>A Litematica v6 file: one 2×1×1 region, air then stone, packed two bits an entry.</summary>
    private static void WriteLitematic(string path)
    {
        // Positions and sizes are stored as compounds of three named ints.
        NbtCompound Vector(string name, int x, int y, int z) => new(name) { new NbtInt("x", x), new NbtInt("y", y), new NbtInt("z", z) };
        var palette = new NbtList("BlockStatePalette", NbtTagType.Compound) { new NbtCompound { new NbtString("Name", "minecraft:air") }, new NbtCompound { new NbtString("Name", "minecraft:stone") } };
        // The one long is 4, binary 0100: entry 0 in bits 0–1 is 0, which is air, and entry 1 in
        // bits 2–3 is 1, which is stone.
        var region = new NbtCompound("Main") { Vector("Position", 0, 0, 0), Vector("Size", 2, 1, 1), palette, new NbtLongArray("BlockStates", [1L << 2]) };
        var root = new NbtCompound("")
        {
            new NbtInt("Version", 6), new NbtInt("MinecraftDataVersion", 3465),
            new NbtCompound("Metadata") { new NbtString("Name", "house") }, new NbtCompound("Regions") { region }
        };
        new NbtFile(root).SaveToFile(path, NbtCompression.GZip);
    }

    private static async Task<InstancesViewModel> OpenAsync(ContentWorld world, string schematic)
    {
        Directory.CreateDirectory(world.Mods);
        File.WriteAllBytes(Path.Combine(world.Mods, "litematica.jar"), ContentWorld.Mod("litematica"));
        File.WriteAllBytes(Path.Combine(world.Mods, "malilib.jar"), ContentWorld.Mod("malilib"));
        // ChooseSchematicFile is replaced so the command receives this path without a dialog.
        var instances = new InstancesViewModel(new NavigationService(), world.Game, world.Session, world.Settings, world.Desktop) { ChooseSchematicFile = () => schematic };
        instances.SelectedInstance = instances.Instances.Single(x => x.VersionId == ContentWorld.VersionId);
        await instances.ChooseSchematicCommand.ExecuteAsync(null);
        return instances;
    }

    [Fact]
    public async Task ALitematicIsInspectedAndImportedIntoTheSchematicsFolder()
    {
        using var world = await ContentWorld.CreateAsync();
        var path = Path.Combine(world.Root, "house.litematic");
        WriteLitematic(path);
        var instances = await OpenAsync(world, path);
        var plan = Assert.IsType<SchematicPlan>(instances.SchematicPreview);
        // Width, height and length come from the Size vector 2, 1, 1.
        Assert.Equal(("litematica", 3465, 2, 1, 1), (plan.Format, plan.DataVersion, plan.Width, plan.Height, plan.Length));
        await instances.ImportSchematicCommand.ExecuteAsync(null);
        Assert.StartsWith("已导入 house.litematic", instances.SchematicStatus);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(world.GameDirectory, "schematics", "house.litematic")));
        Assert.Equal(["house.litematic"], instances.SchematicFiles);
    }

    [Fact]
    public async Task ACorruptLitematicIsRefused()
    {
        using var world = await ContentWorld.CreateAsync();
        var path = Path.Combine(world.Root, "broken.litematic");
        WriteLitematic(path);
        var bytes = File.ReadAllBytes(path);
        // Keeping only the first half cuts the GZip stream short.
        File.WriteAllBytes(path, bytes[..(bytes.Length / 2)]);
        var instances = await OpenAsync(world, path);
        Assert.StartsWith("蓝图操作未完成：蓝图不是有效的 GZip NBT 文件", instances.SchematicStatus);
        Assert.Null(instances.SchematicPreview);
    }
}
