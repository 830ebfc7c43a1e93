/*
 * Covers resolving a Java runtime for a game version, installing a missing runtime, launching the
 * game, and turning exceptions into player messages. Each test builds its own disposable GameWorld
 * and writes version JSON into it. It also writes fake java executables that report a given
 * version string and can record their arguments and exit with a chosen code. The tests then call
 * the game service or the home view model directly. They check the returned (path, major) pair,
 * the status lines captured by SyncProgress, the request count of the fake HTTP handler, and the
 * recorded argument file.
 */
using System.Text.Json.Nodes;
using BririRo.App.Helpers;
using BririRo.App.Services;
using BririRo.App.ViewModels;
using BririRo.Core.Models;
using Xunit;

namespace BririRo.Tests.App.Game;

public class JavaAndLaunchTests
{
    [Fact]
    public async Task ConfiguredJavaOfTheRightMajorIsUsedAndAWrongOneRefused()
    {
        using var world = new GameWorld();
        // The version JSON goes in first because resolution reads the required Java major from it;
        // the error below shows that 1.20.1 needs 17.
        world.WriteVersion(GameWorld.Version, world.VersionJson);
        // "17.0.1" parses to major 17, which is the major that the returned pair must carry.
        string java17 = world.WriteJava(Path.Combine(world.Root, "jdk17", "bin", "java"), "17.0.1");
        var status = new List<string>();
        // The false argument forbids installing. SyncProgress records each report synchronously,
        // so status[0] already exists when the await returns.
        var found = await world.Game.ResolveJavaAsync(GameWorld.Version, world.Settings(java17), CancellationToken.None, false, new SyncProgress(status));
        Assert.Equal((java17, 17), found);
        Assert.StartsWith("检测", status[0]);
        // A scan without a game directory still finds the configured runtime.
        Assert.Contains(await JavaCatalog.ScanAsync(null, java17, CancellationToken.None), x => (x.Path, x.Major) == (java17, 17));

        // The legacy "1.8.0_392" version scheme has to parse to major 8, as the exact error text
        // below shows.
        string java8 = world.WriteJava(Path.Combine(world.Root, "jdk8", "bin", "java"), "1.8.0_392");
        // A configured runtime of the wrong major is refused with an exception rather than
        // replaced, and progress may be null.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => world.Game.ResolveJavaAsync(GameWorld.Version, world.Settings(java8), CancellationToken.None, false, null));
        Assert.Equal("所设 Java 为 8，而 1.20.1 需要 Java 17。请检测或自动安装适配的 Java。", error.Message);
    }

    [Fact]
    public async Task MissingJavaIsInstalledFromTheMojangRuntimeOfTheProfilesBase()
    {
        // The world is built for Java 21, and the runtime installed below is expected to report
        // that major.
        using var world = new GameWorld(javaMajor: 21);
        // This profile only inherits from the base version, and the base version's JSON is not
        // written locally.
        world.WriteVersion("fabric-demo", new JsonObject { ["id"] = "fabric-demo", ["inheritsFrom"] = GameWorld.Version, ["mainClass"] = "Knot" });
        // Without install, a profile whose base is missing is refused.
        await Assert.ThrowsAsync<FileNotFoundException>(() => world.Game.ResolveJavaAsync("fabric-demo", world.Settings(), CancellationToken.None, false, null));
        var status = new List<string>();
        // With install set to true, the base version JSON is fetched and saved, and the runtime is
        // installed under runtime/java-runtime-gamma in the game directory.
        var installed = await world.Game.ResolveJavaAsync("fabric-demo", world.Settings(), CancellationToken.None, true, new SyncProgress(status));
        string runtime = Path.Combine(world.GameDirectory, "runtime", "java-runtime-gamma", "bin", "java");
        Assert.Equal((runtime, 21), installed);
        Assert.Contains(status, s => s.StartsWith("安装 Java"));
        Assert.True(File.Exists(Path.Combine(world.GameDirectory, "versions", GameWorld.Version, GameWorld.Version + ".json")));
        // The runtime now under the game directory is found without installing again.
        int requests = world.Handler.Requests.Count;
        Assert.Equal((runtime, 21), await world.Game.ResolveJavaAsync("fabric-demo", world.Settings(), CancellationToken.None, false, null));
        Assert.Equal(requests, world.Handler.Requests.Count);
    }

    [Fact]
    public async Task HomeLaunchRunsTheBuiltProcessAsTheOfflinePlayerAndShowsItsExitCode()
    {
        using var world = await new GameWorld().StartAsync();
        await world.Game.InstallAsync(GameWorld.Version, world.Settings(), null, CancellationToken.None);
        await world.Session.AddOfflineAccountAsync("Steve");
        await world.Session.SelectVersionAsync(GameWorld.Version);
        string record = Path.Combine(world.Root, "args.txt");
        // The fake java writes its arguments one per line into the record file and exits with code
        // 3, which the home page must report.
        world.SettingsPage.JavaPath = world.WriteJava(Path.Combine(world.Root, "jdk17", "bin", "java"), "17.0.1", record, exit: 3);
        var home = new HomeViewModel(new NavigationService(), world.Session, world.SettingsPage, world.Game, world.Desktop, new TorsavexCommunityService(world.Http));
        Assert.True(home.CanLaunch);

        // The command runs through UiThread.Run so that the view model's UI-bound code has a UI
        // thread.
        await UiThread.Run(() => home.LaunchCommand.ExecuteAsync(null));
        Assert.Equal("游戏退出，代码 3。请查看启动器日志。", home.LaunchStatus);
        Assert.False(home.IsRunning);
        Assert.False(world.Game.IsGameRunning);
        string[] args = File.ReadAllLines(record);
        // Each option is looked up by its flag, and its value is the next argument.
        Assert.Equal("Steve", args[Array.IndexOf(args, "--username") + 1]);
        // The offline UUID is derived from the player name alone and passed in "N" form, as 32 hex
        // digits with no hyphens.
        Assert.Equal(OfflineAccount.CreateUuid("Steve").ToString("N"), args[Array.IndexOf(args, "--uuid") + 1]);
        Assert.Equal(world.GameDirectory, args[Array.IndexOf(args, "--gameDir") + 1]);
        Assert.Contains("net.minecraft.client.main.Main", args);
        Assert.Contains("-Xmx4096M", args);
        // "Join the community server" is on by default.
        Assert.Equal(TorsavexCommunityService.Address, args[Array.IndexOf(args, "--server") + 1]);
    }

    [Fact]
    public async Task LaunchWithAnEmptyRunDirectoryRunsInTheGameDirectory()
    {
        using var world = new GameWorld();
        await world.Game.InstallAsync(GameWorld.Version, world.Settings(), null, CancellationToken.None);
        string record = Path.Combine(world.Root, "args.txt");
        string java = world.WriteJava(Path.Combine(world.Root, "jdk17", "bin", "java"), "17.0.1", record);
        // The with expression blanks only RunDirectory, and the launch returns the process exit
        // code, which is 0 here.
        Assert.Equal(0, await world.Game.LaunchAsync(GameWorld.Version, OfflineAccount.Create("Steve"), world.Settings(java) with { RunDirectory = "" }, null, CancellationToken.None));
        string[] args = File.ReadAllLines(record);
        Assert.Equal(world.GameDirectory, args[Array.IndexOf(args, "--gameDir") + 1]);
    }

    [Fact]
    public async Task LaunchRefusesAnAccountThatIsNotOffline()
    {
        using var world = new GameWorld();
        var account = new PlayerAccount(Guid.NewGuid(), "Steve", AccountKind.Microsoft);
        // A Microsoft-kind account is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => world.Game.LaunchAsync(GameWorld.Version, account, world.Settings(), null, CancellationToken.None));
        // The refusal comes before the game is marked as running, so no running state is left
        // behind.
        Assert.False(world.Game.IsGameRunning);
    }

    [Fact]
    public void PlayerErrorsAreShortChineseLines()
    {
        Assert.Equal("已取消。", PlayerError.Describe(new OperationCanceledException()));
        // A TaskCanceledException whose inner exception is a TimeoutException maps to the timeout
        // message rather than the plain cancel message.
        Assert.Equal("网络连接超时，请检查网络后重试。", PlayerError.Describe(new TaskCanceledException("x", new TimeoutException())));
        Assert.Equal("下载服务器返回错误 503，请稍后重试。", PlayerError.Describe(new HttpRequestException("x", null, System.Net.HttpStatusCode.ServiceUnavailable)));
        // The message of an InvalidDataException is passed through unchanged.
        Assert.Equal("游戏版本编号无效。", PlayerError.Describe(new InvalidDataException("游戏版本编号无效。")));
        Assert.Equal("文件读写失败，请确认文件未被其他程序占用且磁盘空间充足。", PlayerError.Describe(new IOException("The process cannot access the file")));
    }

    /// <summary>Records reports at once, on the reporting thread.</summary>
    private sealed class SyncProgress(List<string> lines) : IProgress<string>
    {
        /// <summary>
        /// The lock guards the list because reports may arrive from more than one thread.
        /// </summary>
        public void Report(string value) { lock (lines) lines.Add(value); }
    }
}
