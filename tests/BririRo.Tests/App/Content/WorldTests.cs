/*
 * Tests WorldManagerViewModel on a closed save. A backup zip must leave out session.lock. A data
 * pack whose pack_format differs from the instance's is refused, while one matching it is copied
 * into datapacks after an automatic backup. OpenAsync lays out World1 and waits for the manager to
 * finish listing.
 */
using System.IO.Compression;
using BririRo.App.Services;
using BririRo.App.ViewModels;
using Xunit;

namespace BririRo.Tests.App.Content;

public sealed class WorldTests
{
    /// <summary>A closed world (level.dat, one region file, session.lock) and its manager, listed.</summary>
    private static async Task<(string World, WorldManagerViewModel Manager)> OpenAsync(ContentWorld world, string backup, Func<string?> chooseDataPack)
    {
        var save = Path.Combine(world.GameDirectory, "saves", "World1");
        Directory.CreateDirectory(Path.Combine(save, "region"));
        File.WriteAllBytes(Path.Combine(save, "level.dat"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(save, "region", "r.0.0.mca"), [4, 5, 6]);
        File.WriteAllBytes(Path.Combine(save, "session.lock"), [0]);
        // The arguments, in order, are a backup path chooser that ignores its input, a prompt
        // answering true, the data pack chooser, and the folder for automatic backups.
        var manager = new WorldManagerViewModel(new WorldSaveService(world.Game), world.Settings, world.Session, world.Desktop, _ => backup, () => true, chooseDataPack, Path.Combine(world.Root, "auto"));
        manager.SetInstance(ContentWorld.VersionId);
        // SetInstance loads the world list without being awaited, hence the poll.
        await ContentWorld.Until(() => !manager.IsBusy && manager.SelectedWorld is not null);
        return (save, manager);
    }

    /// <summary>
    /// Format 15 equals ContentWorld's data pack version and is accepted; format 10 is refused.
    /// </summary>
    private static byte[] DataPack(int format) => ContentWorld.Zip(
        ("pack.mcmeta", ContentWorld.Text($"{{\"pack\":{{\"pack_format\":{format},\"description\":\"demo\"}}}}")),
        ("data/demo/function/hello.mcfunction", ContentWorld.Text("say hello")));

    [Fact]
    public async Task ABackupZipHoldsTheWorldWithoutSessionLock()
    {
        using var world = await ContentWorld.CreateAsync();
        var backup = Path.Combine(world.Root, "World1.zip");
        var (_, manager) = await OpenAsync(world, backup, () => null);
        await UiThread.Run(() => manager.BackupCommand.ExecuteAsync(null));
        Assert.StartsWith("备份完成", manager.Status);
        using var zip = ZipFile.OpenRead(backup);
        // The names are sorted so entry order in the zip does not matter; entry names use forward
        // slashes.
        Assert.Equal(["level.dat", "region/r.0.0.mca"], zip.Entries.Select(x => x.FullName).Order());
    }

    [Fact]
    public async Task ADataPackWithTheWrongFormatIsRefusedAndAGoodOneIsAddedAfterABackup()
    {
        using var world = await ContentWorld.CreateAsync();
        // The chooser lambda captures chosen, so reassigning it later changes what the next choose
        // returns.
        string old = Path.Combine(world.Root, "old.zip"), good = Path.Combine(world.Root, "good.zip"), chosen = old;
        File.WriteAllBytes(old, DataPack(10));
        File.WriteAllBytes(good, DataPack(15));
        var (save, manager) = await OpenAsync(world, "", () => chosen);
        await manager.ChooseDataPackCommand.ExecuteAsync(null);
        Assert.StartsWith("不能添加此数据包：不兼容", manager.Status);
        Assert.Null(manager.SelectedDataPack);
        chosen = good;
        await manager.ChooseDataPackCommand.ExecuteAsync(null);
        Assert.NotNull(manager.SelectedDataPack);
        await UiThread.Run(() => manager.InstallDataPackCommand.ExecuteAsync(null));
        Assert.StartsWith("数据包已添加", manager.Status);
        Assert.Equal(File.ReadAllBytes(good), File.ReadAllBytes(Path.Combine(save, "datapacks", "good.zip")));
        // Exactly one automatic backup exists, made by the install, and it also lacks
        // session.lock.
        using var backup = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(Path.Combine(world.Root, "auto"))));
        Assert.Equal(["level.dat", "region/r.0.0.mca"], backup.Entries.Select(x => x.FullName).Order());
    }
}
