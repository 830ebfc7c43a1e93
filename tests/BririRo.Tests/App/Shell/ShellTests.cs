/*
 * Checks the shell and the pages around it: navigation and selection, validation when saving
 * settings, the community server status, the website page's host policy, and the signed update
 * check. Each test runs in a fresh temporary root that Dispose deletes, because xUnit builds a new
 * class instance for each test. Fake HTTP handlers serve the community API and the update
 * manifest, and a key generated in the test signs that manifest.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using BririRo.App.Models;
using BririRo.App.Services;
using BririRo.App.ViewModels;
using BririRo.Core.Config;
using BririRo.Core.Models;
using BririRo.Update;
using Microsoft.Extensions.Logging.Abstractions;
using NSec.Cryptography;
using Xunit;

namespace BririRo.Tests.App.Shell;

public sealed class ShellTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bririro-shell-").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// A minimal page for each PageId, so that navigation can be checked without real pages.
    /// </summary>
    private sealed class TestPage(PageId id) : PageViewModel(id.ToString(), "") { }

    /// <summary>Light is what App.xaml loads, so applying it leaves WPF untouched here.</summary>
    private SettingsViewModel Settings(JsonSettingsStore store) =>
        new(store, new LauncherSettings { Theme = AppTheme.Light, GameDirectory = Path.Combine(_root, "game") }, new ThemeService(), new TestDesktop(), NullLogger.Instance, null);

    [Fact]
    public void EveryPageIsReachableFromTheNavigationListAndTheSelectionFollows()
    {
        var nav = new NavigationService();
        var pages = Enum.GetValues<PageId>().ToDictionary(id => id, id => new TestPage(id));
        // The factory hands back the same instance each time, which lets Assert.Same check the
        // shell's current page.
        foreach (var (id, page) in pages) nav.Register(id, () => page);
        var shell = new ShellViewModel(nav, new ThemeService());
        Assert.Same(pages[PageId.Home], shell.CurrentPage);
        // Sorting both sides checks that every PageId appears, whatever the display order.
        Assert.Equal(Enum.GetValues<PageId>().Order(), shell.NavigationItems.Select(x => x.Id).Order());
        foreach (var item in shell.NavigationItems)
        {
            shell.NavigateCommand.Execute(item);
            Assert.Same(pages[item.Id], shell.CurrentPage);
            // Exactly one navigation item is selected after each navigation.
            Assert.Equal([item.Id], shell.NavigationItems.Where(x => x.IsSelected).Select(x => x.Id));
        }
        // Navigation from elsewhere (a page opening the website) moves the selection too.
        nav.Navigate(PageId.Settings);
        Assert.Equal([PageId.Settings], shell.NavigationItems.Where(x => x.IsSelected).Select(x => x.Id));
    }

    [Fact]
    public async Task SettingsSaveWritesTheFileAndABadValueIsRefusedWithTheFileKept()
    {
        var store = new JsonSettingsStore(Path.Combine(_root, "data"));
        var settings = Settings(store);
        // 6144 MiB is a valid value, so this save succeeds.
        settings.MemoryMiB = 6144;
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Equal("设置已保存。", settings.StatusMessage);
        Assert.Equal(6144, (await store.LoadAsync()).Settings.MemoryMiB);
        // The saved bytes are kept so the test can later prove that a refused save left the file
        // untouched.
        var saved = await File.ReadAllBytesAsync(store.FilePath);
        // 100 MiB is below the minimum, and the status names 512 as that minimum.
        settings.MemoryMiB = 100;
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Contains("512", settings.StatusMessage);
        Assert.Equal(saved, await File.ReadAllBytesAsync(store.FilePath));
    }

    /// <summary>
    /// Serializes an anonymous object into a text response.
    /// </summary>
    private static HttpResponseMessage Json(object value) => TestHandler.Text(JsonSerializer.Serialize(value));

    [Fact]
    public async Task CommunityRefreshShowsTheServersStatusAndAnnouncement()
    {
        // Only the ping and announcement paths are answered; other paths return null.
        var handler = new TestHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/ping" => Json(new { online = true, players = 7, max = 50, version = "1.21.8" }),
            "/api/announcement" => Json(new { announcement = new { text = "周末建筑大赛", updated_at = "2026-12-01" } }),
            _ => null
        });
        var page = new CommunityViewModel(new TorsavexCommunityService(new HttpClient(handler)), new TestDesktop());
        await page.RefreshCommand.ExecuteAsync(null);
        // The status text is built from the online flag and the player count of 7.
        Assert.Equal("在线 · 7 位玩家", page.ServerStatus);
        Assert.Equal("1.21.8", page.ServerVersion);
        Assert.Equal("周末建筑大赛", page.Announcement);
        Assert.Equal("2026-12-01", page.AnnouncementDate);
        // The ping request went to the community host.
        Assert.Contains(handler.Requests, x => x.Host == "www.torsavex.example" && x.AbsolutePath == "/api/ping");
    }

    [Fact]
    public async Task AnUnreachableCommunityServerShowsUnknown()
    {
        // Every request throws, as an unreachable host would.
        var handler = new TestHandler(_ => throw new HttpRequestException("unreachable"));
        // The second constructor argument also yields no data, so no fallback source can fill the
        // page.
        var page = new CommunityViewModel(new TorsavexCommunityService(new HttpClient(handler), _ => Task.FromResult<JsonElement?>(null)), new TestDesktop());
        await page.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("状态未知 · 暂时无法查询", page.ServerStatus);
        Assert.Equal("公告暂不可用，可在官网查看。", page.Announcement);
    }

    [Fact]
    public void EveryCommunityPageOpensInTheWebsitePageAndOtherHostsAreRefused()
    {
        var nav = new NavigationService();
        var website = new WebsiteViewModel(Path.Combine(_root, "webview"), new TestDesktop());
        nav.Register(PageId.Website, () => website);
        Assert.True(WebsiteNavigationPolicy.CanEmbed(website.Address));
        // A null page means the site's home page.
        foreach (var page in new[] { null, "forum", "vip", "events", "announcements", "homes", "shop", "tasks", "profile", "bedrock" })
        {
            nav.OpenWebsite(page);
            Assert.Equal(PageId.Website, nav.CurrentId);
            // Each page's address must equal the one that ResolvePage gives.
            Assert.Equal(TorsavexCommunityService.ResolvePage(page), website.Address);
        }
        // A host outside the policy is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => website.Navigate("https://www.community.example/forum/"));
    }

    [Fact]
    public async Task UpdateCheckRaisesTheOfferOfASignedNewerRelease()
    {
        var now = DateTimeOffset.UtcNow;
        // A fresh Ed25519 key is made with plaintext export allowed, so its raw public key can be
        // exported into the configuration.
        using var key = Key.Create(SignatureAlgorithm.Ed25519, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        // The trusted key is valid from one day before now until one day after.
        var configuration = new UpdateConfiguration
        {
            Enabled = true, Origin = "https://updates.test.example",
            Keys = [new TrustedKey("test-key", Convert.ToBase64String(key.PublicKey.Export(KeyBlobFormat.RawPublicKey)), now.AddDays(-1), now.AddDays(1))]
        };
        // 64 characters is the length of a SHA-256 value written in hex.
        var hash = new string('a', 64);
        // The manifest is serialized with UpdateJson.Options. It was published a minute ago and
        // expires in seven days.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest
        {
            Protocol = 1, Product = "BririRo", Runtime = "win-x64-selfcontained", Channel = "stable", Build = 3000, MinimumUpdater = 1,
            Notes = "修复若干问题", Version = "1.20.0", PublishedAt = now.AddMinutes(-1), ExpiresAt = now.AddDays(7), Size = 1048576, Sha256 = hash,
            Files = [new UpdateFile("BririRo.App.exe", 10, hash), new UpdateFile("BririRo.App.dll", 10, hash), new UpdateFile("BririRo.Updater.exe", 10, hash)],
            Url = "https://updates.test.example/releases/1.20.0.zip"
        }, UpdateJson.Options);
        // The envelope carries the key id, the base64 payload and a signature over those exact
        // payload bytes.
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new SignedManifest("test-key", Convert.ToBase64String(payload),
            Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(key, payload))), UpdateJson.Options);
        // Only the stable channel's manifest URL is served.
        var handler = new TestHandler(request => request.RequestUri!.AbsoluteUri == "https://updates.test.example/stable/manifest.json" ? TestHandler.Bytes(envelope) : null);
        var settings = Settings(new JsonSettingsStore(Path.Combine(_root, "data")));
        var updates = new UpdateViewModel(new UpdateClient(new HttpClient(handler), new ManifestVerifier(configuration), Path.Combine(_root, "updates")),
            settings, () => false, NullLogger.Instance);
        var offered = 0;
        // The handler counts OfferReady events, so the test can assert that exactly one offer was
        // raised.
        updates.OfferReady += (_, _) => offered++;
        await updates.CheckCommand.ExecuteAsync(null);
        Assert.Equal(1, offered);
        Assert.True(updates.HasUpdate && updates.CanInstall);
        Assert.Equal("1.20.0", updates.LatestVersion);
        Assert.Equal("发现新版本 · 更新后继续使用", updates.Status);
    }
}
