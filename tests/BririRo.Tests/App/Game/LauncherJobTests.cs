/*
 * Drives the launcher's view models and services through account, diagnostics, instance,
 * mod-loader and settings jobs. Each test checks the state on the page and also what reached disk:
 * the state store, the settings file, a zip archive or the version folders. TestDesktop stands in
 * for dialogs. Its Accept value answers confirmations, and its Directory value supplies the chosen
 * folder. Each GameWorld gives a test its own temporary directories, and the world is disposed
 * when the test ends.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using BririRo.App.Services;
using BririRo.App.ViewModels;
using BririRo.Core.Config;
using BririRo.Core.Models;
using Xunit;

namespace BririRo.Tests.App.Game;

public class LauncherJobTests
{
    [Fact]
    public async Task AccountsAreAddedRenamedAndDeletedAndPersisted()
    {
        using var world = new GameWorld();
        // The store is reloaded after each command, so the assertions check what was persisted and
        // not only the view model.
        var store = new LauncherStateStore(world.Root);
        var desktop = new TestDesktop();
        var accounts = new AccountsViewModel(new LauncherSession(store, await store.LoadAsync(), world.GameDirectory), desktop);

        accounts.NewPlayerName = "Steve";
        await accounts.AddOfflineCommand.ExecuteAsync(null);
        Assert.Equal("Steve", Assert.Single((await store.LoadAsync()).Accounts).PlayerName);
        Assert.Equal("Steve", accounts.DefaultAccountName);

        // A space and a "!" break the name rule, so the account list stays at one and the status
        // quotes the 3–16 length rule.
        accounts.NewPlayerName = "no spaces!";
        await accounts.AddOfflineCommand.ExecuteAsync(null);
        Assert.Single(accounts.Accounts);
        Assert.Contains("3–16", accounts.StatusMessage);

        // Renaming also changes the saved Id, because an offline UUID is derived from the player
        // name.
        accounts.EditPlayerName = "Alex_2";
        await accounts.RenameAccountCommand.ExecuteAsync(null);
        var saved = Assert.Single((await store.LoadAsync()).Accounts);
        Assert.Equal(("Alex_2", OfflineAccount.CreateUuid("Alex_2")), (saved.PlayerName, saved.Id));
        Assert.Equal("Alex_2", accounts.SelectedAccount?.PlayerName);

        // A declined confirmation must leave the account in place; only the accepted second
        // attempt deletes it.
        desktop.Accept = false;
        await accounts.DeleteAccountCommand.ExecuteAsync(null);
        Assert.Single((await store.LoadAsync()).Accounts);
        desktop.Accept = true;
        await accounts.DeleteAccountCommand.ExecuteAsync(null);
        Assert.Empty((await store.LoadAsync()).Accounts);
        Assert.True(accounts.HasNoAccount);
    }

    [Fact]
    public async Task DiagnosticsArchiveHoldsItsEntriesWithoutThePlayerName()
    {
        using var world = new GameWorld();
        world.WriteVersion(GameWorld.Version, world.VersionJson);
        string data = Path.Combine(world.Root, "data");
        Directory.CreateDirectory(Path.Combine(data, "logs"));
        // Only this log file matches the name pattern of exported logs. other.log must stay out of
        // the archive.
        File.WriteAllText(Path.Combine(data, "logs", "bririro-2026-12-01.log"), "Minecraft 1.20.1 started with offline player Steve\nplain line\n");
        File.WriteAllText(Path.Combine(data, "logs", "other.log"), "not exported");
        string archive = Path.Combine(world.Root, "diagnostics.zip");
        // The list of player names passed in is what gets redacted from exported logs.
        await new DiagnosticExporter(world.Game).ExportAsync(world.Settings(), GameWorld.Version, data, archive, true, ["Steve"], CancellationToken.None);

        using var zip = ZipFile.OpenRead(archive);
        // Order() sorts the entry names, so the check does not depend on the order in which
        // entries were written.
        Assert.Equal(["logs/bririro-2026-12-01.log", "summary.txt", "version-diagnostics.json"], zip.Entries.Select(e => e.FullName).Order());
        string log = new StreamReader(zip.GetEntry("logs/bririro-2026-12-01.log")!.Open()).ReadToEnd();
        Assert.DoesNotContain("Steve", log);
        // The redaction swaps the name for a placeholder instead of deleting the whole line.
        Assert.Contains("offline player [player]", log);
        using var versions = JsonDocument.Parse(zip.GetEntry("version-diagnostics.json")!.Open());
        // The Java major of 17 is derived from the version JSON written above.
        Assert.Equal(17, versions.RootElement.GetProperty("selectedVersion").GetProperty("javaMajor").GetInt32());
        Assert.Equal(GameWorld.Version, versions.RootElement.GetProperty("installedVersions")[0].GetProperty("id").GetString());
        Assert.Contains("selectedVersion=1.20.1", new StreamReader(zip.GetEntry("summary.txt")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task InstancesPageImportsAFolderWithVersionsAndRefusesOneWithout()
    {
        using var world = await new GameWorld().StartAsync();
        // This is a launcher folder that holds .minecraft with one valid version inside it.
        string other = Path.Combine(world.Root, "PCL", ".minecraft");
        Directory.CreateDirectory(Path.Combine(other, "versions", GameWorld.Version));
        File.WriteAllBytes(Path.Combine(other, "versions", GameWorld.Version, GameWorld.Version + ".json"), GameWorld.Json(world.VersionJson));
        // This folder holds a versions subfolder with no version JSON, so it holds no valid
        // version.
        Directory.CreateDirectory(Path.Combine(world.Root, "empty", "versions", "broken"));
        var instances = new InstancesViewModel(new NavigationService(), world.Game, world.Session, world.SettingsPage, world.Desktop);
        Assert.True(instances.HasNoInstances);

        world.Desktop.Directory = Path.Combine(world.Root, "empty");
        await instances.ImportDirectoryCommand.ExecuteAsync(null);
        Assert.StartsWith("引用失败：未找到有效版本。", instances.StatusMessage);
        // A failed import leaves the configured game directory as it was.
        Assert.Equal(world.GameDirectory, world.SettingsPage.GameDirectory);

        // Choosing the launcher folder that holds .minecraft finds the game inside it; a settings
        // file that can't be read is kept rather than replaced by defaults.
        world.Desktop.Directory = Path.Combine(world.Root, "PCL");
        var store = new JsonSettingsStore(world.DataDirectory);
        Directory.CreateDirectory(world.DataDirectory);
        // A corrupt settings file makes the import fail at the saving step.
        File.WriteAllText(store.FilePath, "{broken");
        await instances.ImportDirectoryCommand.ExecuteAsync(null);
        Assert.StartsWith("引用失败：", instances.StatusMessage);
        Assert.Equal("{broken", File.ReadAllText(store.FilePath));
        // Once the unreadable file is gone, the same import succeeds and writes a new settings
        // file.
        File.Delete(store.FilePath);
        await instances.ImportDirectoryCommand.ExecuteAsync(null);
        Assert.Equal(other, world.SettingsPage.GameDirectory);
        // The new game directory is persisted as well as shown on the page.
        Assert.Equal(other, (await store.LoadAsync()).Settings.GameDirectory);
        Assert.Equal(GameWorld.Version, world.Session.SelectedVersionId);
        Assert.Equal(GameWorld.Version, Assert.Single(instances.Instances).VersionId);
    }

    [Fact]
    public async Task InstancesPageNamesIsolatesAndDeletesAVersion()
    {
        using var world = await new GameWorld().StartAsync();
        world.WriteVersion(GameWorld.Version, world.VersionJson);
        string jar = Path.Combine(world.GameDirectory, "versions", GameWorld.Version, GameWorld.Version + ".jar");
        File.WriteAllText(jar, "client");
        // options.txt sits outside the version folder, so it lets the test check that deletion
        // spares player data.
        File.WriteAllText(Path.Combine(world.GameDirectory, "options.txt"), "kept");
        var instances = new InstancesViewModel(new NavigationService(), world.Game, world.Session, world.SettingsPage, world.Desktop);
        instances.SelectedInstance = Assert.Single(instances.Instances);

        instances.DisplayNameOverride = "生存世界";
        instances.Isolated = true;
        // The display name and the isolation flag are saved together by one command.
        await instances.SaveInstanceSettingsCommand.ExecuteAsync(null);
        Assert.Equal("生存世界", Assert.Single(instances.Instances).DisplayName);
        // Isolation moves the effective run directory off the game directory.
        var effective = world.Session.GetEffectiveSettings(GameWorld.Version, world.SettingsPage.Snapshot());
        Assert.NotEqual(world.GameDirectory, effective.RunDirectory);
        // The trailing separator makes this a true child-folder check, so a sibling folder with a
        // longer name cannot pass.
        Assert.StartsWith(world.GameDirectory + Path.DirectorySeparatorChar, effective.RunDirectory);

        await instances.DeleteSelectedCommand.ExecuteAsync(null);
        // Deletion removes the version's files but keeps saves and options.
        Assert.Equal("1.20.1 的版本文件已删除，存档保留。", instances.StatusMessage);
        Assert.True(instances.HasNoInstances);
        Assert.False(File.Exists(jar));
        Assert.True(File.Exists(Path.Combine(world.GameDirectory, "options.txt")));
    }

    [Fact]
    public async Task LoaderPageInstallsFabricAndSelectsTheVersionReportingFabric()
    {
        using var world = await new GameWorld().StartAsync();
        // MinecraftVersion is set in the initializer because loading versions needs it.
        var loader = new LoaderInstallViewModel(new ModLoaderService(world.Http, world.Game), world.SettingsPage, world.Session, world.Desktop) { MinecraftVersion = GameWorld.Version };
        await loader.LoadVersionsCommand.ExecuteAsync(null);
        // The loader version list defaults to selecting GameWorld.Fabric.
        Assert.Equal(GameWorld.Fabric, loader.SelectedVersion?.Name);

        await UiThread.Run(() => loader.InstallCommand.ExecuteAsync(null));
        // The installed profile id takes the form fabric-loader-{loader}-{game version}.
        string id = $"fabric-loader-{GameWorld.Fabric}-{GameWorld.Version}";
        Assert.Equal("安装完成并选中 " + id + "。可在模组分类安装兼容内容。", loader.Status);
        Assert.Equal(id, world.Session.SelectedVersionId);
        // A new loader version gets its own folder.
        Assert.True(world.Session.GetInstancePreferences(id, world.GameDirectory).Isolated);
        // DetectInstance reads the loader and the game version back from the installed profile.
        var instance = ModrinthService.DetectInstance(world.GameDirectory, id, null);
        Assert.Equal(("fabric", GameWorld.Version), (instance.Loader, instance.MinecraftVersion));
        // Installing the loader also installs the base version's client jar and the loader
        // library.
        Assert.True(File.Exists(Path.Combine(world.GameDirectory, "versions", GameWorld.Version, GameWorld.Version + ".jar")));
        Assert.True(File.Exists(Path.Combine(world.GameDirectory, "libraries", "net", "fabricmc", "fabric-loader", GameWorld.Fabric, $"fabric-loader-{GameWorld.Fabric}.jar")));
    }

    [Fact]
    public async Task LoaderInstallRefusesALoaderOutsideTheOfficialList()
    {
        using var world = new GameWorld();
        var loaders = new ModLoaderService(world.Http, world.Game);
        // A loader version missing from the official list is refused, and so is a game version
        // shaped like a path.
        await Assert.ThrowsAsync<InvalidDataException>(() => loaders.InstallAsync("fabric", GameWorld.Version, "9.9.9", world.Settings(), null, null, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => loaders.GetVersionsAsync("fabric", "../1.20.1", world.GameDirectory, CancellationToken.None));
        // No version directory is created by either refused call.
        Assert.Empty(world.Game.GetInstalledVersionIds(world.Settings()));
    }

    [Fact]
    public async Task SettingsPageReadsMachineResourcesAndSavesOnlyARunnableJava()
    {
        using var world = await new GameWorld().StartAsync();
        await world.SettingsPage.RefreshResourcesCommand.ExecuteAsync(null);
        var resources = world.SettingsPage.SystemResources!;
        Assert.Equal(Environment.ProcessorCount, resources.Processors);
        // The recommended memory must fall between 512 and 65536 MiB.
        Assert.InRange(resources.RecommendedMiB, 512, 65536);
        Assert.StartsWith("游戏磁盘", resources.DiskText);

        // A text file is not a runnable Java, so saving it is refused with a status message.
        string notJava = Path.Combine(world.Root, "notes.txt");
        File.WriteAllText(notJava, "text");
        world.SettingsPage.JavaPath = notJava;
        await world.SettingsPage.SaveJavaCommand.ExecuteAsync(null);
        Assert.Equal("Java 设置未保存：所选文件不是可运行的 Java。请检测或自动安装。", world.SettingsPage.StatusMessage);
        string java = world.WriteJava(Path.Combine(world.Root, "jdk17", "bin", "java"), "17.0.1");
        // Surrounding quotes are stripped before saving, so the stored path is the plain one.
        world.SettingsPage.JavaPath = "\"" + java + "\"";
        await world.SettingsPage.SaveJavaCommand.ExecuteAsync(null);
        Assert.Equal(java, (await new JsonSettingsStore(world.DataDirectory).LoadAsync()).Settings.JavaPath);
    }
}
