// Stands in for CmlLib.Core.Installer.Forge and CmlLib.Core.Installer.NeoForge: version lists from the official Maven metadata and
// installs through the official installer jar (fetched as one GameFile through the launcher's GameInstaller). Own code written from BririRo's callers.
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using CmlLib.Core.Files;
using CmlLib.Core.Installer.Forge.Versions;
using CmlLib.Core.Installer.NeoForge.Installers;
using CmlLib.Core.Installer.NeoForge.Versions;

namespace CmlLib.Core.Installer.Forge.Versions
{
    public sealed record ForgeVersionFile(string DirectUrl, string? SHA1);

    public sealed class ForgeVersion(string minecraftVersion, string forgeVersionName, string mavenVersion)
    {
        internal string MinecraftVersion { get; } = minecraftVersion;
        public string ForgeVersionName { get; } = forgeVersionName;
        public bool IsRecommendedVersion { get; init; }
        public bool IsLatestVersion { get; init; }
        internal string MavenVersion { get; } = mavenVersion;
        /// <summary>
        /// This stub always gives a null SHA-1, so the installer jar is passed to GameInstaller
        /// with no checksum. CmlLib's Forge version list is read from the Forge files site and
        /// carries the installer's checksums.
        /// </summary>
        public ForgeVersionFile? GetInstallerFile() =>
            new($"https://maven.minecraftforge.net/net/minecraftforge/forge/{MavenVersion}/forge-{MavenVersion}-installer.jar", null);
    }
}

namespace CmlLib.Core.Installer.Forge
{
    public sealed class ForgeInstallOptions
    {
        public string? JavaPath { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public bool SkipIfAlreadyInstalled { get; set; } = true;
        public IProgress<string>? InstallerOutput { get; set; }
    }

    public sealed class ForgeInstaller(MinecraftLauncher launcher, HttpClient http)
    {
        private const string Maven = "https://maven.minecraftforge.net/net/minecraftforge/forge/maven-metadata.xml";
        private const string Promotions = "https://files.minecraftforge.net/net/minecraftforge/forge/promotions_slim.json";

        /// <summary>Forge builds for this Minecraft version, newest first, with the recommended/latest promotions marked.</summary>
        public async Task<IEnumerable<ForgeVersion>> GetForgeVersions(string minecraftVersion, CancellationToken cancellationToken = default)
        {
            var versions = await MavenMetadata.VersionsAsync(http, Maven, cancellationToken);
            var promos = JsonNode.Parse(await http.GetStringAsync(Promotions, cancellationToken))?["promos"];
            string? recommended = (string?)promos?[minecraftVersion + "-recommended"], latest = (string?)promos?[minecraftVersion + "-latest"];
            static bool Is(string name, string? promo) => promo is not null && (name == promo || name.StartsWith(promo + "-", StringComparison.Ordinal));
            return versions.Where(v => v.StartsWith(minecraftVersion + "-", StringComparison.Ordinal)).Reverse().Select(v =>
            {
                string name = v[(minecraftVersion.Length + 1)..];
                return new ForgeVersion(minecraftVersion, name, v) { IsRecommendedVersion = Is(name, recommended), IsLatestVersion = Is(name, latest) };
            }).ToList();
        }

        public Task<string> Install(ForgeVersion version, ForgeInstallOptions options) =>
            InstallerJar.RunAsync(launcher, version.GetInstallerFile()!, $"{version.MinecraftVersion}-forge-{version.ForgeVersionName}",
                options.JavaPath, options.InstallerOutput, options.SkipIfAlreadyInstalled, options.CancellationToken);
    }

    internal static class MavenMetadata
    {
        public static async Task<string[]> VersionsAsync(HttpClient http, string url, CancellationToken token) =>
            XDocument.Parse(await http.GetStringAsync(url, token)).Descendants("version").Select(x => x.Value.Trim()).Order(VersionOrder.Instance).ToArray();
    }

    // Oldest first by numeric parts ("47.10.0" after "47.9.2"); a text part ("beta") sorts before a number.
    internal sealed class VersionOrder : IComparer<string>
    {
        public static readonly VersionOrder Instance = new();
        public int Compare(string? x, string? y)
        {
            var a = (x ?? "").Split('.', '-'); var b = (y ?? "").Split('.', '-');
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                bool na = long.TryParse(a[i], out long la), nb = long.TryParse(b[i], out long lb);
                int c = na && nb ? la.CompareTo(lb) : na != nb ? (na ? 1 : -1) : string.CompareOrdinal(a[i], b[i]);
                if (c != 0) return c;
            }
            return a.Length.CompareTo(b.Length);
        }
    }

    /// <summary>Runs an official Forge/NeoForge installer jar with --installClient and returns the version id it installed.</summary>
    internal static class InstallerJar
    {
        public static async Task<string> RunAsync(MinecraftLauncher launcher, ForgeVersionFile installer, string expectedId, string? javaPath,
            IProgress<string>? output, bool skipIfInstalled, CancellationToken token)
        {
            var path = launcher.MinecraftPath;
            if (skipIfInstalled && File.Exists(path.VersionJson(expectedId))) return expectedId;
            string jar = Path.Combine(Path.GetTempPath(), "cmllib-" + Guid.NewGuid().ToString("N") + "-installer.jar");
            try
            {
                await launcher.GameInstaller.Install([new GameFile(Path.GetFileName(jar)) { Url = installer.DirectUrl, Path = jar, Sha1 = installer.SHA1 }], null, null, token);
                string id = ReadVersionId(jar) ?? expectedId;
                string profiles = Path.Combine(path.BasePath, "launcher_profiles.json");
                if (!File.Exists(profiles)) { Directory.CreateDirectory(path.BasePath); await File.WriteAllTextAsync(profiles, "{\"profiles\":{}}", token); }
                var start = new ProcessStartInfo(string.IsNullOrEmpty(javaPath) ? "java" : javaPath)
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = path.BasePath,
                    ArgumentList = { "-jar", jar, "--installClient", path.BasePath },
                };
                using var process = Process.Start(start) ?? throw new InvalidOperationException("无法启动加载器安装器。");
                async Task Pump(StreamReader reader) { for (string? line; (line = await reader.ReadLineAsync()) is not null;) output?.Report(line); }
                var pumps = Task.WhenAll(Pump(process.StandardOutput), Pump(process.StandardError));
                try { await process.WaitForExitAsync(token); }
                catch (OperationCanceledException) { process.Kill(entireProcessTree: true); await process.WaitForExitAsync(CancellationToken.None); throw; }
                finally { await pumps; }
                if (process.ExitCode != 0) throw new InvalidOperationException($"加载器安装器失败，退出代码 {process.ExitCode}。");
                if (!File.Exists(path.VersionJson(id))) throw new InvalidDataException("加载器安装器没有写入版本文件：" + id);
                return id;
            }
            finally { if (File.Exists(jar)) File.Delete(jar); }
        }

        // version.json inside the jar (installer v2) or install_profile.json ("version", or "versionInfo.id" in old installers).
        private static string? ReadVersionId(string jar)
        {
            using var zip = ZipFile.OpenRead(jar);
            JsonNode? Read(string name) { var e = zip.GetEntry(name); if (e is null) return null; using var s = e.Open(); return JsonNode.Parse(s); }
            var profile = Read("install_profile.json");
            return (string?)Read("version.json")?["id"] ?? (string?)profile?["version"] ?? (string?)profile?["versionInfo"]?["id"];
        }
    }
}

namespace CmlLib.Core.Installer.NeoForge.Versions
{
    public sealed record NeoForgeInstallerFile(string DirectUrl);

    public sealed class NeoForgeVersion(string minecraftVersion, string versionName, string artifact, string mavenVersion)
    {
        public string MinecraftVersion { get; } = minecraftVersion;
        public string VersionName { get; } = versionName;
        internal string Artifact { get; } = artifact;
        internal string MavenVersion { get; } = mavenVersion;
        public NeoForgeInstallerFile? GetInstallerFile() =>
            new($"https://maven.neoforged.net/releases/net/neoforged/{Artifact}/{MavenVersion}/{Artifact}-{MavenVersion}-installer.jar");
    }

    public sealed class NeoForgeVersionLoader(HttpClient http)
    {
        private const string Maven = "https://maven.neoforged.net/releases/net/neoforged/";

        /// <summary>NeoForge builds for this Minecraft version, newest first (1.20.1 from the early "forge" artifact).</summary>
        public async Task<IEnumerable<NeoForgeVersion>> GetNeoForgeVersions(string minecraftVersion, CancellationToken cancellationToken = default)
        {
            if (minecraftVersion == "1.20.1")
                return (await Forge.MavenMetadata.VersionsAsync(http, Maven + "forge/maven-metadata.xml", cancellationToken))
                    .Where(v => v.StartsWith("1.20.1-", StringComparison.Ordinal)).Reverse()
                    .Select(v => new NeoForgeVersion("1.20.1", v["1.20.1-".Length..], "forge", v)).ToList();
            return (await Forge.MavenMetadata.VersionsAsync(http, Maven + "neoforge/maven-metadata.xml", cancellationToken))
                .Where(v => MinecraftOf(v) == minecraftVersion).Reverse().Select(v => new NeoForgeVersion(minecraftVersion, v, "neoforge", v)).ToList();
        }

        // 20.4.237 -> 1.20.4, 21.0.1-beta -> 1.21; year-based builds 26.1.0.5 -> 26.1, 26.1.2.3 -> 26.1.2.
        internal static string? MinecraftOf(string version)
        {
            var parts = version.Split('-')[0].Split('.');
            if (parts.Length < 3 || !int.TryParse(parts[0], out int major)) return null;
            if (major >= 25 && parts.Length >= 4) return parts[2] == "0" ? $"{parts[0]}.{parts[1]}" : $"{parts[0]}.{parts[1]}.{parts[2]}";
            return parts[1] == "0" ? $"1.{parts[0]}" : $"1.{parts[0]}.{parts[1]}";
        }
    }
}

namespace CmlLib.Core.Installer.NeoForge.Installers
{
    public sealed class NeoForgeInstallOptions
    {
        public string? JavaPath { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public bool SkipIfAlreadyInstalled { get; set; } = true;
        public IProgress<string>? InstallerOutput { get; set; }
    }
}

namespace CmlLib.Core.Installer.NeoForge
{
    public sealed class NeoForgeInstaller(MinecraftLauncher launcher)
    {
        public Task<string> Install(NeoForgeVersion version, NeoForgeInstallOptions options)
        {
            var file = version.GetInstallerFile()!;
            string expected = version.Artifact == "forge" ? $"{version.MinecraftVersion}-forge-{version.VersionName}" : "neoforge-" + version.VersionName;
            return Forge.InstallerJar.RunAsync(launcher, new(file.DirectUrl, null), expected, options.JavaPath, options.InstallerOutput,
                options.SkipIfAlreadyInstalled, options.CancellationToken);
        }
    }
}
