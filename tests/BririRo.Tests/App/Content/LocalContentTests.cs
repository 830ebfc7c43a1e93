/*
 * Checks local mod management on the Fabric instance: disabling, trashing and restoring a jar
 * through InstancesViewModel. It also checks the rule that two jars declaring the same mod id
 * cannot both be enabled, both through LocalContentManager directly and when restoring from the
 * trash.
 */
using BririRo.App.Services;
using BririRo.App.ViewModels;
using Xunit;

namespace BririRo.Tests.App.Content;

public sealed class LocalContentTests
{
    /// <summary>
    /// Assumes exactly one instance carries the Fabric version id, and opens the mod content before
    /// LocalContent is read.
    /// </summary>
    private static InstancesViewModel Instances(ContentWorld world)
    {
        var instances = new InstancesViewModel(new NavigationService(), world.Game, world.Session, world.Settings, world.Desktop);
        instances.SelectedInstance = instances.Instances.Single(x => x.VersionId == ContentWorld.VersionId);
        instances.OpenContentCommand.Execute("mod");
        return instances;
    }

    [Fact]
    public async Task AModIsDisabledRemovedToTheTrashAndRestored()
    {
        using var world = await ContentWorld.CreateAsync();
        Directory.CreateDirectory(world.Mods);
        File.WriteAllBytes(Path.Combine(world.Mods, "sodium.jar"), ContentWorld.Mod("sodium"));
        var instances = Instances(world);
        instances.SelectedContent = Assert.Single(instances.LocalContent);
        await instances.ToggleContentCommand.ExecuteAsync(null);
        // The item is taken again from LocalContent after the toggle rather than reusing the
        // earlier reference.
        instances.SelectedContent = Assert.Single(instances.LocalContent);
        Assert.False(instances.SelectedContent.Enabled);
        await instances.RemoveContentCommand.ExecuteAsync(null);
        Assert.Empty(instances.LocalContent);
        instances.SelectedRemovedContent = Assert.Single(instances.RemovedContent);
        await instances.RestoreContentCommand.ExecuteAsync(null);
        // The restored name keeps the .disabled suffix, so the disabled state survives the trip
        // through the trash.
        Assert.Equal("已恢复 sodium.jar.disabled。", instances.StatusMessage);
        Assert.Equal("sodium.jar.disabled", Assert.Single(instances.LocalContent).Filename);
        Assert.Empty(instances.RemovedContent);
        // The trash folder ends up empty, so restoring moves the file out instead of copying it.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(world.GameDirectory, ".bririro-trash")));
    }

    [Fact]
    public async Task ADuplicateModIdBlocksEnabling()
    {
        using var world = await ContentWorld.CreateAsync();
        Directory.CreateDirectory(world.Mods);
        File.WriteAllBytes(Path.Combine(world.Mods, "sodium-0.5.jar"), ContentWorld.Mod("sodium"));
        // Both jars declare the id sodium, but only the 0.5 file is enabled, so the disabled 0.4
        // file is the single match below.
        File.WriteAllBytes(Path.Combine(world.Mods, "sodium-0.4.jar.disabled"), ContentWorld.Mod("sodium"));
        var manager = new LocalContentManager(world.Game);
        var disabled = manager.List(world.Effective, ContentWorld.VersionId, "mod").Single(x => !x.Enabled);
        Assert.Throws<InvalidOperationException>(() => manager.Toggle(world.Effective, ContentWorld.VersionId, disabled));
        // The refused toggle leaves the disabled file in place under its old name.
        Assert.True(File.Exists(Path.Combine(world.Mods, "sodium-0.4.jar.disabled")));
    }

    [Fact]
    public async Task RestoreKeepsTheTrashEntryWhenTheSameModIdIsEnabledAgain()
    {
        using var world = await ContentWorld.CreateAsync();
        Directory.CreateDirectory(world.Mods);
        File.WriteAllBytes(Path.Combine(world.Mods, "sodium-0.4.jar"), ContentWorld.Mod("sodium"));
        var instances = Instances(world);
        instances.SelectedContent = Assert.Single(instances.LocalContent);
        await instances.RemoveContentCommand.ExecuteAsync(null);
        // An enabled jar with the same mod id arrives while the 0.4 jar sits in the trash.
        File.WriteAllBytes(Path.Combine(world.Mods, "sodium-0.5.jar"), ContentWorld.Mod("sodium"));
        instances.SelectedRemovedContent = Assert.Single(instances.RemovedContent);
        await instances.RestoreContentCommand.ExecuteAsync(null);
        Assert.StartsWith("操作未完成：已有相同模组 ID", instances.StatusMessage);
        Assert.Single(instances.RemovedContent);
        // The failed restore keeps the trash entry and leaves only the newer jar in mods.
        Assert.Equal(["sodium-0.5.jar"], Directory.GetFiles(world.Mods).Select(Path.GetFileName));
    }
}
