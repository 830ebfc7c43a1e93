/*
 * Exercises downloading and installing game versions: the download-page flow, a cancel that races
 * a finished install, version id checks, mirror fallback and URL mapping, and installer hash
 * checks. GameWorld answers requests with fake responses. Its before hook can delay or replace a
 * response, and returning null lets the normal answer through. The handler records every requested
 * URI, so tests can check which hosts were asked and whether anything was fetched at all.
 */
using System.Net;
using System.Text;
using BririRo.App.Services;
using BririRo.App.ViewModels;
using BririRo.Core.Models;
using CmlLib.Core.Files;
using Xunit;

namespace BririRo.Tests.App.Game;

public class VersionInstallTests
{
    [Fact]
    public async Task DownloadPageInstallsAVersionThenShowsItInstalledAndSelected()
    {
        using var world = await new GameWorld().StartAsync();
        var download = new DownloadViewModel(world.Game, world.Session, world.SettingsPage, world.Desktop, new NavigationService());
        // The manifest holds two usable versions, and the release filter below narrows the list to
        // one.
        await download.LoadVersionsCommand.ExecuteAsync(null);
        // The manifest entry of an unknown type is skipped; the release filter shows the one release.
        Assert.Equal("已获取 2 个版本。下载源：BMCLAPI / Mojang 官方。", download.StatusMessage);
        download.SelectedVersion = Assert.Single(download.Versions);
        Assert.False(download.SelectedVersion.IsInstalled);

        await UiThread.Run(() => download.InstallCommand.ExecuteAsync(null));
        Assert.Equal("1.20.1 已安装并选中。未添加社区服务器（可在下载页主动选择）。", download.StatusMessage);
        Assert.True(Assert.Single(download.Versions).IsInstalled);
        Assert.Equal(GameWorld.Version, world.Session.SelectedVersionId);
        Assert.Equal([GameWorld.Version], world.Game.GetInstalledVersionIds(world.Settings()));
        // The jar's content comes from the fake server, which proves that the file was really
        // downloaded.
        Assert.Equal("client jar " + GameWorld.Version, File.ReadAllText(Path.Combine(world.GameDirectory, "versions", GameWorld.Version, GameWorld.Version + ".jar")));
        Assert.True(File.Exists(Path.Combine(world.GameDirectory, "libraries", "com", "example", "demo", "1.0", "demo-1.0.jar")));
        // Every request was answered by the mirror; none had to fall back.
        Assert.All(world.Handler.Requests, uri => Assert.Equal(BmclMirrorHandler.MirrorHost, uri.Host));
    }

    [Fact]
    public async Task CancelConfirmedAfterTheInstallEndedLeavesItsResult()
    {
        // The gate holds the client.jar request so that the install stays in progress while cancel
        // is requested.
        using var gate = new ManualResetEventSlim();
        using var world = await new GameWorld(before: r => { if (r.RequestUri!.AbsolutePath.EndsWith("client.jar")) gate.Wait(); return null; }).StartAsync();
        var download = new DownloadViewModel(world.Game, world.Session, world.SettingsPage, world.Desktop, new NavigationService());
        await download.LoadVersionsCommand.ExecuteAsync(null);
        download.SelectedVersion = Assert.Single(download.Versions);
        // The install is started but not awaited, so it is still running when the cancel command
        // fires.
        var install = download.InstallCommand.ExecuteAsync(null);
        // The install finishes while the cancel dialog is still open.
        world.Desktop.DuringConfirm = () => { gate.Set(); install.Wait(); };
        download.CancelInstallCommand.Execute(null);
        // The late cancel must not overwrite the success status.
        Assert.StartsWith("1.20.1 已安装并选中。", download.StatusMessage);
    }

    [Fact]
    public async Task RefusesAnUnsafeVersionIdBeforeAnyDownload()
    {
        using var world = new GameWorld();
        // Both the install and the delete refuse ids that could climb out of the versions folder.
        await Assert.ThrowsAsync<ArgumentException>(() => world.Game.InstallAsync("../escape", world.Settings(), null, CancellationToken.None));
        Assert.Throws<ArgumentException>(() => world.Game.DeleteVersionFiles(world.Settings(), ".."));
        // The check happens before any request, so the handler saw nothing.
        Assert.Empty(world.Handler.Requests);
    }

    [Fact]
    public async Task MirrorFailureFallsBackToTheOfficialHost()
    {
        var failed = new List<Uri>();
        // Every mirror request is answered with 502, which forces each fetch onto the official
        // host.
        using var world = new GameWorld(before: r => r.RequestUri!.Host == BmclMirrorHandler.MirrorHost ? GameWorld.Status(HttpStatusCode.BadGateway) : null);
        // The lock guards the list because completion callbacks may come from different threads.
        world.Mirror.RequestCompleted = (uri, ok) => { if (!ok) lock (failed) failed.Add(uri); };
        var versions = await world.Game.GetVersionsAsync();
        Assert.NotEmpty(versions);
        // The mirror is tried first, and then the official host.
        Assert.Equal(["https://bmclapi2.bangbang93.com/mc/game/version_manifest_v2.json", "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json"],
            world.Handler.Requests.Select(u => u.AbsoluteUri));
        // Only the mirror request is counted as failed; the fallback succeeded.
        Assert.Equal([new Uri("https://bmclapi2.bangbang93.com/mc/game/version_manifest_v2.json")], failed);
        // Library and asset hosts map under /maven and /assets; other hosts are left alone.
        Assert.Equal("https://bmclapi2.bangbang93.com/maven/a/b.jar", BmclMirrorHandler.Map(new Uri("https://libraries.minecraft.net/a/b.jar"))!.AbsoluteUri);
        Assert.Equal("https://bmclapi2.bangbang93.com/assets/ab/abcd", BmclMirrorHandler.Map(new Uri("https://resources.download.minecraft.net/ab/abcd"))!.AbsoluteUri);
        // Hosts other than the library and asset hosts map to null, which means their requests are
        // left unchanged.
        Assert.Null(BmclMirrorHandler.Map(new Uri("https://meta.fabricmc.net/v2/versions")));
    }

    [Fact]
    public async Task InstallerWithAWrongHashIsRefusedAndNotKept()
    {
        var source = new Uri("https://maven.minecraftforge.net/net/minecraftforge/forge/1.20.1-47.2.0/forge-1.20.1-47.2.0-installer.jar");
        // Every request returns bytes that differ from the expected installer.
        using var http = new HttpClient(new TestHandler(r => TestHandler.Bytes(Encoding.UTF8.GetBytes("tampered installer"))));
        string root = Directory.CreateTempSubdirectory("bririro-game-").FullName;
        // The target sits in its own temp folder, so the test can check that nothing is left in
        // it.
        string target = Path.Combine(Path.GetTempPath(), "bririro-installer-" + Guid.NewGuid().ToString("N"), "installer.jar");
        try
        {
            // The expected SHA-1 comes from different bytes, so verification has to fail.
            var guard = new VerifiedLoaderInstaller(new CountingInstaller(), http, source, GameWorld.Sha1(Encoding.UTF8.GetBytes("official installer")), root);
            // AsTask converts the ValueTask so that ThrowsAsync can await it.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => guard.Install([new GameFile("installer") { Url = source.AbsoluteUri, Path = target }], null, null, CancellationToken.None).AsTask());
            Assert.Contains("SHA-1 不匹配", error.Message);
            Assert.False(guard.Verified);
            // The mismatching download is not kept on disk.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));
        }
        finally
        {
            // Both temp folders are removed even when an assertion fails.
            Directory.Delete(root, true);
            if (Directory.Exists(Path.GetDirectoryName(target))) Directory.Delete(Path.GetDirectoryName(target)!, true);
        }
    }

    private sealed class CountingInstaller : CmlLib.Core.Installers.IGameInstaller
    {
        public int Files;
        /// <summary>
        /// The Install method adds the number of files to Files and completes at once, without
        /// downloading anything.
        /// </summary>
        public ValueTask Install(IEnumerable<GameFile> files, IProgress<CmlLib.Core.Installers.InstallerProgressChangedEventArgs>? fileProgress,
            IProgress<CmlLib.Core.ByteProgress>? byteProgress, CancellationToken cancellationToken)
        { Files += files.Count(); return ValueTask.CompletedTask; }
    }
}
