using Xunit;
using BririRo.Core.Config;
using BririRo.Core.Models;

namespace BririRo.Tests.Core;

public class ConfigStoreTests
{
    [Fact]
    public async Task LauncherStateRoundTripsValidAccounts()
    {
        using var temp = new CoreTempDirectory();
        var store = new LauncherStateStore(temp.Path);
        var steve = OfflineAccount.Create("Steve");
        await store.SaveAsync(new LauncherState([steve, OfflineAccount.Create("Alex")], steve.Id, "1.21.4"));
        var state = await new LauncherStateStore(temp.Path).LoadAsync();
        Assert.Equal(["Steve", "Alex"], state.Accounts.Select(a => a.PlayerName));
        Assert.Equal(steve.Id, state.SelectedAccountId);
    }

    [Fact]
    public async Task LauncherStateRefusesAnEditedAccountId()
    {
        using var temp = new CoreTempDirectory();
        var store = new LauncherStateStore(temp.Path);
        // The stored id no longer matches the one derived from the name, so the load fails.
        await store.SaveAsync(new LauncherState([OfflineAccount.Create("Steve") with { Id = Guid.NewGuid() }], null, null));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync());
    }

    [Fact]
    public async Task LauncherStateRefusesTheSameNameTwice()
    {
        using var temp = new CoreTempDirectory();
        var store = new LauncherStateStore(temp.Path);
        // Names are compared without regard to case, so "Steve" and "steve" clash.
        await store.SaveAsync(new LauncherState([OfflineAccount.Create("Steve"), OfflineAccount.Create("steve")], null, null));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync());
        Assert.Contains("同名", error.Message);
    }

    [Fact]
    public async Task SettingsFallBackToDefaultsOnABadFileAndKeepIt()
    {
        using var temp = new CoreTempDirectory();
        var store = new JsonSettingsStore(temp.Path);
        // An out-of-range value makes the whole file fall back to defaults with a warning, and the
        // file on disk is left untouched.
        File.WriteAllText(store.FilePath, "{ \"MemoryMiB\": 100 }");
        var result = await store.LoadAsync();
        Assert.Equal(new LauncherSettings(), result.Settings);
        Assert.NotNull(result.Warning);
        Assert.Equal("{ \"MemoryMiB\": 100 }", File.ReadAllText(store.FilePath));
    }

    [Fact]
    public async Task SettingsSaveKeepsThePreviousFileAsBak()
    {
        using var temp = new CoreTempDirectory();
        var store = new JsonSettingsStore(temp.Path);
        string game = Path.Combine(temp.Path, "game");
        await store.SaveAsync(new LauncherSettings { GameDirectory = game, MemoryMiB = 3072 });
        await store.SaveAsync(new LauncherSettings { GameDirectory = game, MemoryMiB = 6144, Theme = AppTheme.Dark });
        var loaded = await store.LoadAsync();
        Assert.Null(loaded.Warning);
        Assert.Equal(6144, loaded.Settings.MemoryMiB);
        Assert.Equal(AppTheme.Dark, loaded.Settings.Theme);
        // The second save keeps the previous file as ".bak" and leaves no temporary files behind.
        Assert.Contains("3072", File.ReadAllText(store.FilePath + ".bak"));
        Assert.Empty(Directory.GetFiles(temp.Path, "*.tmp"));
    }
}
